// Doublure du service « DalbeDor Serveur » du PC principal (un autre programme, absent de ces fichiers).
// Réseau : réponses à la découverte (UDP) et canal d'appairage (TCP, trames Canal), une requête
// par connexion : appairer, reveler, etat, recu, restaurer, activer.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.PcPrincipal;

sealed partial class ServiceCabinet
{
    /// <summary>Au-delà de ce nombre de demandes successives sans révélation, un poste est refusé.</summary>
    const int DemandesMax = 5;
    readonly Dictionary<string, int> _demandesSuccessives = new();
    /// <summary>Une requête à la fois : l'état d'une demande ne change pas sous une autre.</summary>
    readonly SemaphoreSlim _verrou = new(1, 1);

    public async Task Ecouter(CancellationToken arret)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, Ports.Decouverte));
        var tcp = new TcpListener(IPAddress.Any, Ports.Appairage);
        tcp.Start();
        Journal($"Découverte sur le port {Ports.Decouverte}, appairage sur le port {Ports.Appairage}");
        Journal("Prêt");
        try { await Task.WhenAll(Annoncer(udp, arret), Accueillir(tcp, arret), Renouveler(arret), Kiosque(arret)); }
        catch (OperationCanceledException) when (arret.IsCancellationRequested) { }
        finally { tcp.Stop(); Journal("Arrêt du serveur"); }
    }

    /// <summary>La licence est republiée toutes les heures (les postes tolèrent 72 h sans renouvellement).</summary>
    async Task Renouveler(CancellationToken arret)
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromHours(1), arret);
            await _verrou.WaitAsync(arret);
            try { Publier(); }
            catch (Exception ex) { Journal("Licence non republiée : " + ex.Message); }
            finally { _verrou.Release(); }
        }
    }

    async Task Annoncer(UdpClient udp, CancellationToken arret)
    {
        var version = typeof(ServiceCabinet).Assembly.GetName().Version?.ToString(3) ?? "";
        while (true)
        {
            UdpReceiveResult recu;
            try { recu = await udp.ReceiveAsync(arret); } catch (SocketException) { continue; }
            if (recu.Buffer.Length > 64 || Encoding.UTF8.GetString(recu.Buffer) != Decouverte.Appel) continue;
            string nomCabinet = "";
            try { using var db = Contexte(); nomCabinet = db.Cabinet.OrderBy(c => c.Id).Select(c => c.NomCabinet).FirstOrDefault() ?? ""; } catch { }
            var annonce = new AnnonceCabinet { Cabinet = _cabinetId, NomCabinet = nomCabinet, Pc = Environment.MachineName,
                PortBase = _port, PortAppairage = Ports.Appairage, Cle = _clePublique, Version = version };
            try { await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(annonce, Json.Options), recu.RemoteEndPoint, arret); } catch (SocketException) { }
        }
    }

    async Task Accueillir(TcpListener tcp, CancellationToken arret)
    {
        while (true) _ = Servir(await tcp.AcceptTcpClientAsync(arret), arret);
    }

    async Task Servir(TcpClient client, CancellationToken arret)
    {
        using var _ = client;
        try
        {
            var flux = client.GetStream();
            RequeteServeur? requete;
            using (var lecture = CancellationTokenSource.CreateLinkedTokenSource(arret))
            {
                lecture.CancelAfter(TimeSpan.FromSeconds(15));
                requete = await Canal.LireAsync<RequeteServeur>(flux, lecture.Token);
            }
            var distant = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            ReponseServeur reponse;
            await _verrou.WaitAsync(arret);
            try { reponse = requete is null ? Erreur("Requête vide.") : await Task.Run(() => Traiter(requete, distant)); }
            catch (Exception ex) { Journal($"Requête « {requete?.Type} » en échec : {ex.Message}"); reponse = Erreur("Le PC principal n'a pas pu traiter la demande : " + ex.Message); }
            finally { _verrou.Release(); }
            await Canal.EcrireAsync(flux, reponse, arret);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or JsonException or InvalidDataException) { }
    }

    static ReponseServeur Erreur(string motif) => new() { Etat = "erreur", Motif = motif };

    ReponseServeur Traiter(RequeteServeur r, IPAddress distant) => r.Type switch
    {
        "appairer" => Appairer(r, distant), "reveler" => Reveler(r), "etat" => Etat(r), "recu" => Recu(r),
        "restaurer" => Restaurer(r, distant), "activer" => Activer(r),
        _ => Erreur("Requête inconnue : « " + r.Type + " »."),
    };

    /// <summary>Dernière demande du poste pour cette clé (et ce statut, si donné).</summary>
    static DemandeAcces? Derniere(DalbeDorDbContext db, RequeteServeur r, StatutDemandeAcces? statut)
        => db.DemandesAcces.Where(d => d.IdPoste == r.MachineId && d.ClePoste == r.ClePoste && (statut == null || d.Statut == statut))
            .OrderByDescending(d => d.Id).FirstOrDefault();

    /// <summary>1er temps : la demande arrive avec l'engagement du poste sur son alea ; le serveur rend le sien.</summary>
    ReponseServeur Appairer(RequeteServeur r, IPAddress distant)
    {
        var n = _demandesSuccessives[r.MachineId] = _demandesSuccessives.GetValueOrDefault(r.MachineId) + 1;
        if (n > DemandesMax) return Erreur("Demandes répétées depuis ce poste : attendez que le gérant traite la demande en cours.");
        try { using var cle = ECDiffieHellman.Create(); cle.ImportSubjectPublicKeyInfo(Convert.FromBase64String(r.ClePoste), out _); }
        catch { return Erreur("Clé du poste invalide."); }
        if (r.MachineId.Length == 0 || r.Engagement.Length == 0) return Erreur("Demande incomplète.");

        using var db = Contexte();
        db.DemandesAcces.Where(d => d.IdPoste == r.MachineId && d.Statut == StatutDemandeAcces.EnAttente)
            .ExecuteUpdate(s => s.SetProperty(d => d.Statut, StatutDemandeAcces.Annulee)
                .SetProperty(d => d.Motif, "Demande remplacée par une nouvelle demande de ce poste."));
        var demande = new DemandeAcces
        {
            IdPoste = r.MachineId, NomPoste = r.NomPc, NomDemandeur = r.Demandeur, AdresseReseau = distant.ToString(),
            RoleSouhaite = Enum.IsDefined((RoleUtilisateur)r.Role) ? (RoleUtilisateur)r.Role : RoleUtilisateur.Assistante,
            ClePoste = r.ClePoste, Engagement = r.Engagement, AleaServeur = Appairage.NouvelAlea(),
            Statut = StatutDemandeAcces.EnAttente, DateDemande = DateTime.Now,
        };
        db.DemandesAcces.Add(demande); db.SaveChanges();
        Journal($"Demande d'accès de « {r.Demandeur} » (poste {r.NomPc}, {distant})");
        return new() { Etat = "engage", AleaServeur = demande.AleaServeur!, Cabinet = _cabinetId };
    }

    /// <summary>2e temps : l'alea révélé doit tenir l'engagement ; le code de vérification est alors fixé.</summary>
    ReponseServeur Reveler(RequeteServeur r)
    {
        using var db = Contexte();
        var demande = Derniere(db, r, StatutDemandeAcces.EnAttente);
        if (demande is null) return Erreur("Aucune demande en attente pour ce poste.");
        if (demande.Engagement != Appairage.Engagement(r.ClePoste, r.Alea)) return Erreur("L'alea révélé ne correspond pas à l'engagement du poste.");
        demande.CodeVerification = Appairage.CodeVerification(_clePublique, r.ClePoste, r.Alea, demande.AleaServeur!);
        db.SaveChanges();
        _demandesSuccessives.Remove(r.MachineId);
        return new() { Etat = "attente" };
    }

    ReponseServeur Etat(RequeteServeur r)
    {
        using var db = Contexte();
        var demande = Derniere(db, r, null);
        if (demande is null)
            return new() { Etat = "inconnue", Motif = "Le PC principal ne connaît aucune demande de ce poste : refaites la demande." };
        switch (demande.Statut)
        {
            case StatutDemandeAcces.EnAttente: return new() { Etat = "attente" };
            case StatutDemandeAcces.Confirmee: return new() { Etat = "ok" };
            case StatutDemandeAcces.Refusee or StatutDemandeAcces.Annulee:
                return new() { Etat = "refusee", Motif = demande.Motif ?? "Le gérant n'a pas accordé l'accès à ce poste." };
        }
        // Acceptée : accès scellés une fois pour la clé du poste, la même réponse à chaque lecture.
        if (string.IsNullOrEmpty(demande.AccesChiffre))
        {
            var (compte, motDePasse) = OuvrirCompte(demande.IdPoste, demande.NomPoste, null);
            // Hote vide : le poste joint le PC principal à l'adresse où il l'a découvert.
            var acces = new AccesPoste { CabinetId = _cabinetId, NomPcServeur = Environment.MachineName, Hote = "", PortBase = _port,
                Base = _base, Utilisateur = compte, MotDePasse = motDePasse, EmpreinteTls = "", CleServeur = _clePublique,
                Identifiant = demande.Identifiant ?? "", Pin = demande.PinProvisoire ?? "",
                ClePilote = _clePilotePublique, PiloteId = EmpreinteMateriel.MachineId };
            var (nonce, chiffre, tag) = Appairage.Chiffrer(_cleService, demande.ClePoste!, JsonSerializer.SerializeToUtf8Bytes(acces, Json.Options), demande.IdPoste);
            demande.AccesChiffre = $"{nonce}|{chiffre}|{tag}";
            db.SaveChanges();
            Journal($"Accès scellés pour le poste {demande.NomPoste} (compte {compte})");
        }
        var parties = demande.AccesChiffre!.Split('|');
        return new() { Etat = "accordee", Nonce = parties[0], Chiffre = parties[1], Tag = parties[2], Cabinet = _cabinetId };
    }

    /// <summary>Accusé de réception : seule la clé du poste sait le prouver ; sinon la demande est refusée.</summary>
    ReponseServeur Recu(RequeteServeur r)
    {
        using var db = Contexte();
        var demande = Derniere(db, r, StatutDemandeAcces.Acceptee);
        if (demande is null) return Erreur("Aucun accès à confirmer pour ce poste.");
        bool preuve = Appairage.PreuveValide(_cleService, r.ClePoste, $"recu|{r.MachineId}|{r.Horodatage}", r.Preuve);
        demande.Statut = preuve ? StatutDemandeAcces.Confirmee : StatutDemandeAcces.Refusee;
        if (!preuve) demande.Motif = "Accusé de réception sans preuve valide : demande refusée, refaites la demande.";
        (demande.PinProvisoire, demande.AccesChiffre) = (null, null);
        db.SaveChanges();
        Journal($"Accusé de réception du poste {demande.NomPoste} : {(preuve ? "confirmé" : "refusé")}");
        return preuve ? new() { Etat = "ok" } : Erreur(demande.Motif!);
    }

    ReponseServeur Restaurer(RequeteServeur r, IPAddress distant)
    {
        if (!IPAddress.IsLoopback(distant)) return Erreur("La restauration se demande sur le PC principal lui-même.");
        using (var db = Contexte())
            if (!db.Utilisateurs.Where(u => u.Nom == r.Identifiant && u.Actif && u.Role == RoleUtilisateur.Gerant).AsEnumerable()
                    .Any(u => Securite.VerifierPin(r.Pin, u.CodePinHash)))
                return Erreur("Identifiant ou code PIN de gérant incorrect.");
        if (!File.Exists(r.Code)) return Erreur("Sauvegarde introuvable : " + r.Code);
        Journal("Restauration de " + r.Code);
        var echec = RestaurerFichier(r.Code);
        Journal(echec is null ? "Restauration terminée" : "Restauration en échec : " + echec);
        return echec is null ? new() { Etat = "ok", Motif = "Restauration terminée." } : Erreur("La restauration a échoué : " + echec);
    }

    /// <summary>Un code n'est retenu que s'il porte la signature de l'éditeur pour ce PC.</summary>
    ReponseServeur Activer(RequeteServeur r)
    {
        if (!Licence.VerifierCodePourCePc(r.Code, EmpreinteMateriel.Octets, DateTime.UtcNow).valide)
            return Erreur("Code refusé : la signature de l'éditeur ne correspond pas à ce code ou à ce PC principal.");
        Cles.EcrireNeuf(Chemins.CodeLicence, Encoding.UTF8.GetBytes(r.Code.Trim())); Publier();
        return new() { Etat = "ok", Motif = "Licence activée." };
    }
}
