// Doublure du site de l'éditeur que SiteService interroge (version, demande, etat, support) :
// un petit serveur HTTP local. Il publie la version qu'on lui donne, refuse toute demande
// d'activation (aucune clé éditeur n'existe ici) et range chaque demande de support reçue.
using System.Net;
using System.Text;
using System.Text.Json;

namespace DalbeDor.Editeur;

public static class SiteEditeur
{
    /// <summary>Arguments : --port N (défaut 8765), --version X.Y.Z (défaut 2.0.0), --dossier DIR (demandes de support).</summary>
    public static async Task Executer(string[] args, CancellationToken arret)
    {
        string Arg(string nom, string defaut) { int i = Array.IndexOf(args, nom); return i >= 0 && i + 1 < args.Length ? args[i + 1] : defaut; }
        var version = Arg("--version", "2.0.0");
        var dossier = Directory.CreateDirectory(Arg("--dossier", Path.Combine(Path.GetTempPath(), "dalbedor-site-support"))).FullName;
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{Arg("--port", "8765")}/");
        http.Start();
        using var fin = arret.Register(http.Stop);
        Console.WriteLine("Site éditeur prêt : " + http.Prefixes.First() + " — support dans " + dossier);
        while (!arret.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); } catch when (arret.IsCancellationRequested) { break; }
            var (statut, reponse) = Repondre(ctx.Request, version, dossier);
            var octets = JsonSerializer.SerializeToUtf8Bytes(reponse);
            ctx.Response.StatusCode = statut;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(octets);
            ctx.Response.Close();
        }
    }

    static (int, object) Repondre(HttpListenerRequest requete, string version, string dossier)
    {
        switch (requete.Url!.AbsolutePath)
        {
            case "/api/version.php":
                return (200, new { version, url = "", sha256 = "", taille = 0L, notes = "" });
            case "/api/demande.php":
                return (403, new { erreur = "L'activation en ligne n'est pas disponible : contactez le vendeur avec l'identifiant du PC principal." });
            case "/api/etat.php":
                return (404, new { erreur = "Demande inconnue." });
            case "/api/support.php":
                using (var lecteur = new StreamReader(requete.InputStream, Encoding.UTF8))
                {
                    var corps = lecteur.ReadToEnd();
                    try { JsonDocument.Parse(corps).Dispose(); }
                    catch (JsonException) { return (400, new { erreur = "Demande illisible." }); }
                    var fichier = Path.Combine(dossier, $"support-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
                    File.WriteAllText(fichier, corps);
                    return (200, new { ok = true, fichier = Path.GetFileName(fichier) });
                }
            default:
                return (404, new { erreur = "Page inconnue." });
        }
    }

    static async Task Main(string[] args)
    {
        using var arret = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; arret.Cancel(); };
        await Executer(args, arret.Token);
    }
}
