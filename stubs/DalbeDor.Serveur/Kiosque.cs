// Doublure du service « DalbeDor Serveur » du PC principal (un autre programme, absent de ces fichiers).
// Kiosque patient : une page servie par le PC principal (port Ports.Kiosque) où le patient laisse une
// demande de rendez-vous ; l'accueil la retrouve dans l'onglet « Kiosque patient ».
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using DalbeDor.Commun;
using DalbeDor.Domain.Entities;

namespace DalbeDor.PcPrincipal;

sealed partial class ServiceCabinet
{
    const string PageKiosque = """
        <!DOCTYPE html>
        <html lang="fr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
        <title>Demande de rendez-vous</title></head>
        <body><h1>Demande de rendez-vous</h1>{0}
        <form method="post">
        <p><label>Nom et prénom <input name="nom" required></label></p>
        <p><label>Téléphone <input name="telephone" type="tel" required></label></p>
        <p><label>Date souhaitée <input name="date" type="date"></label></p>
        <p><label>Motif <input name="motif"></label></p>
        <p><button>Envoyer la demande</button></p>
        </form></body></html>
        """;

    async Task Kiosque(CancellationToken arret)
    {
        using var http = new HttpListener();
        http.Prefixes.Add($"http://+:{Ports.Kiosque}/");
        try { http.Start(); }
        catch (HttpListenerException ex) { Journal($"Kiosque patient indisponible sur le port {Ports.Kiosque} : {ex.Message}"); return; }
        using var fin = arret.Register(http.Stop);
        Journal($"Kiosque patient sur le port {Ports.Kiosque}");
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); } catch when (arret.IsCancellationRequested) { return; }
            var (statut, message) = (200, "");
            try { if (ctx.Request.HttpMethod == "POST") (statut, message) = Demander(ctx.Request); }
            catch (Exception ex)
            {
                Journal("Demande du kiosque non enregistrée : " + ex.Message);
                (statut, message) = (500, "<p>⚠ Votre demande n'a pas pu être enregistrée : adressez-vous à l'accueil.</p>");
            }
            var octets = Encoding.UTF8.GetBytes(string.Format(PageKiosque, message));
            ctx.Response.StatusCode = statut;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            try { await ctx.Response.OutputStream.WriteAsync(octets, arret); ctx.Response.Close(); } catch (HttpListenerException) { }
        }
    }

    /// <summary>Enregistre la demande du formulaire ; le nom et le téléphone sont exigés.</summary>
    (int statut, string message) Demander(HttpListenerRequest requete)
    {
        using var lecteur = new StreamReader(requete.InputStream, Encoding.UTF8);
        var champs = HttpUtility.ParseQueryString(lecteur.ReadToEnd());
        string Champ(string nom) => (champs[nom] ?? "").Trim();
        if (Champ("nom").Length == 0 || Champ("telephone").Length == 0)
            return (400, "<p>⚠ Indiquez votre nom et votre numéro de téléphone.</p>");
        var demande = new DemandeRdv
        {
            NomPatient = Champ("nom"), Telephone = Champ("telephone"), Motif = Champ("motif") is { Length: > 0 } motif ? motif : null,
            DateSouhaitee = DateTime.TryParseExact(Champ("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            DateDemande = DateTime.Now, Traitee = false,
        };
        using (var db = Contexte()) { db.DemandesRdv.Add(demande); db.SaveChanges(); }
        Journal($"Demande de rendez-vous du kiosque : {demande.NomPatient}");
        return (200, $"<p>✓ Merci {WebUtility.HtmlEncode(demande.NomPatient)}, votre demande est transmise à l'accueil, qui vous rappellera.</p>");
    }
}
