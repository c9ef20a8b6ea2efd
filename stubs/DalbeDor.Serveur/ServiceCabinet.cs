// Doublure du service « DalbeDor Serveur » du PC principal (un autre programme, absent de ces fichiers).
// Base du cabinet, comptes PostgreSQL des postes, clés et licence du cabinet, restauration.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace DalbeDor.PcPrincipal;

sealed partial class ServiceCabinet
{
    /// <summary>Relève de présence des postes : met à jour le dernier contact du compte appelant
    /// et rend son rang (0 = premier poste inscrit).</summary>
    const string FonctionPresence = """
        CREATE OR REPLACE FUNCTION dalbedor_presence() RETURNS TABLE(present boolean, rang integer)
        LANGUAGE plpgsql AS $$
        BEGIN
            UPDATE "Postes" SET "DernierContactTicks" =
                (extract(epoch FROM clock_timestamp()) * 10000000)::bigint + 621355968000000000
            WHERE "Compte" = current_user;
            RETURN QUERY SELECT true, (p.n - 1)::integer FROM (SELECT "Compte",
                row_number() OVER (ORDER BY "PremierTicks", "Id") AS n FROM "Postes" WHERE NOT "Retire") p
            WHERE p."Compte" = current_user;
            IF NOT FOUND THEN RETURN QUERY SELECT false, -1; END IF;
        END $$;
        """;

    /// <summary>Essai illisible ou falsifié : compté comme commencé depuis longtemps, jamais relancé.</summary>
    static readonly long EssaiEcoule = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

    readonly string _hote, _utilisateur, _base;
    readonly int _port;
    readonly string? _motDePasse;
    ConfigServeur _admin = null!;
    ECDiffieHellman _cleService = null!;
    ECDsa _clePilote = null!;
    string _clePublique = "", _clePilotePublique = "", _cabinetId = "";
    long _debutEssai;

    public ServiceCabinet(string hote, int port, string utilisateur, string? motDePasse, string nomBase)
        => (_hote, _port, _utilisateur, _motDePasse, _base) = (hote, port, utilisateur, motDePasse, nomBase);

    /// <summary>Une ligne par étape, à l'écran et dans le journal que le support récupère.</summary>
    static void Journal(string ligne)
    {
        Console.WriteLine(ligne);
        try { File.AppendAllText(Chemins.Journal, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ligne}{Environment.NewLine}"); } catch { }
    }

    public void Demarrer()
    {
        Directory.CreateDirectory(Chemins.Racine);
        var ancien = ConfigServeur.Charger(new[] { "--config", Chemins.ConfigAdmin });
        // Le cabinet garde le même identifiant d'un démarrage à l'autre : il est noté dans la configuration d'administration.
        _admin = new ConfigServeur { Hote = _hote, Port = _port, Base = _base, Utilisateur = _utilisateur,
            MotDePasseProtege = ConfigServeur.Proteger(_motDePasse ?? MotDePasseDe(ancien) ?? ""),
            DossierOutils = ancien?.DossierOutils, DossierDonneesPg = ancien?.DossierDonneesPg, NomPcServeur = Environment.MachineName,
            CabinetId = ancien?.CabinetId is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N") };
        _cabinetId = _admin.CabinetId!;
        var nouvelle = Scalaire("postgres", "SELECT 1 FROM pg_database WHERE datname = $1", _base) is null;
        if (nouvelle) Sql("postgres", $"CREATE DATABASE {Nom(_base)} TEMPLATE template0 ENCODING 'UTF8'");
        Journal($"Base « {_base} » {(nouvelle ? "créée" : "trouvée")} sur {_hote}:{_port} (cabinet {_cabinetId})");
        Initialiser();
        _admin.Enregistrer(Chemins.ConfigAdmin);
        Journal("Configuration d'administration : " + Chemins.ConfigAdmin);

        _cleService = Cles.ChargerOuCreerEchange(Chemins.CleService);
        _clePublique = Appairage.ClePublique(_cleService);
        _clePilote = Cles.ChargerOuCreerClePilote(Chemins.ClePilote, EmpreinteMateriel.Octets);
        _clePilotePublique = Convert.ToBase64String(_clePilote.ExportSubjectPublicKeyInfo());
        Journal("Clés du service et du pilote chargées");

        PreparerComptePrincipal();
        _debutEssai = DebutEssai();
        Publier();
    }

    /// <summary>Migrations, données de départ et fonction de présence (rejouables).</summary>
    void Initialiser()
    {
        using (var db = Contexte()) DbInitializer.InitialiserServeur(db, false, false);
        Sql(null, FonctionPresence);
        Journal("Base migrée");
    }

    DalbeDorDbContext Contexte()
        => new(new DbContextOptionsBuilder<DalbeDorDbContext>().UseNpgsql(_admin.Chaine()).Options);

    static string Nom(string identifiant) => "\"" + identifiant.Replace("\"", "\"\"") + "\"";

    static string? MotDePasseDe(ConfigServeur? c)
    {
        try { return new NpgsqlConnectionStringBuilder(c?.Chaine()).Password is { Length: > 0 } m ? m : null; } catch { return null; }
    }

    void Sql(string? baseForcee, string sql) => Scalaire(baseForcee, sql);
    bool RoleExiste(string compte) => Scalaire("postgres", "SELECT 1 FROM pg_roles WHERE rolname = $1", compte) is not null;

    object? Scalaire(string? baseForcee, string sql, params object[] valeurs)
    {
        using var connexion = new NpgsqlConnection(_admin.Chaine(baseForcee));
        connexion.Open();
        using var commande = new NpgsqlCommand(sql, connexion);
        foreach (var v in valeurs) commande.Parameters.Add(new NpgsqlParameter { Value = v });
        return commande.ExecuteScalar();
    }

    /// <summary>Un compte PostgreSQL par machine : « poste_ » suivi de son identifiant épuré.</summary>
    static string NomCompte(string machineId)
    {
        var nu = new string(machineId.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (nu.StartsWith("df")) nu = nu[2..];
        return "poste_" + (nu.Length > 40 ? nu[..40] : nu.Length == 0 ? "inconnu" : nu);
    }

    /// <summary>Crée (ou remet au mot de passe donné) le compte du poste, lui ouvre les tables et
    /// inscrit le poste. Rend le compte et son mot de passe.</summary>
    (string compte, string motDePasse) OuvrirCompte(string machineId, string nomPc, string? motDePasse)
    {
        var compte = NomCompte(machineId);
        motDePasse ??= Cles.MotDePasseAleatoire();   // alphabet sans guillemet : se place tel quel
        Sql("postgres", $"{(RoleExiste(compte) ? "ALTER" : "CREATE")} ROLE {Nom(compte)} LOGIN PASSWORD '{motDePasse}'");
        Accorder(compte);
        using var db = Contexte();
        var maintenant = DateTime.UtcNow.Ticks;
        var poste = db.Postes.FirstOrDefault(p => p.MachineId == machineId);
        if (poste is null) db.Postes.Add(poste = new PosteCabinet { MachineId = machineId, PremierTicks = maintenant });
        poste.NomPc = nomPc; poste.Compte = compte; poste.DernierContactTicks = maintenant; poste.Retire = false;
        db.SaveChanges();
        return (compte, motDePasse);
    }

    /// <summary>Droits simples sur toutes les tables (pas de durcissement des rôles dans cette doublure).</summary>
    void Accorder(string compte) => Sql(null, string.Join("; ", new[] { $"CONNECT ON DATABASE {Nom(_base)}", "USAGE ON SCHEMA public",
        "ALL ON ALL TABLES IN SCHEMA public", "ALL ON ALL SEQUENCES IN SCHEMA public", "EXECUTE ON FUNCTION dalbedor_presence()" }
        .Select(droit => $"GRANT {droit} TO {Nom(compte)}")));

    /// <summary>Compte du PC principal lui-même et sa configuration de poste, que l'App charge.</summary>
    void PreparerComptePrincipal()
    {
        var id = EmpreinteMateriel.MachineId;
        var ancienne = ConfigServeur.Charger(new[] { "--config", Chemins.ConfigPoste });
        var (compte, motDePasse) = OuvrirCompte(id, Environment.MachineName,
            ancienne?.Utilisateur == NomCompte(id) ? MotDePasseDe(ancienne) : null);
        new ConfigServeur { Hote = "127.0.0.1", Port = _port, Base = _base, Utilisateur = compte, MotDePasse = motDePasse,
            CabinetId = _cabinetId, NomPcServeur = Environment.MachineName, PortAppairage = Ports.Appairage,
            CleServeur = _clePublique, ClePilote = _clePilotePublique, PiloteId = id }.Enregistrer(Chemins.ConfigPoste);
        Journal($"Compte du PC principal « {compte} » ; configuration du poste : {Chemins.ConfigPoste}");
    }

    /// <summary>Début de l'essai, scellé au premier démarrage et jamais réécrit ensuite. Scellé disparu :
    /// l'essai reste celui que porte la licence déjà publiée ; seul un cabinet qui n'en a jamais eu en commence un.</summary>
    long DebutEssai()
    {
        var id = EmpreinteMateriel.MachineId;
        if (!File.Exists(Chemins.Essai))
        {
            var debut = DebutPublie() ?? DateTime.UtcNow.Ticks;
            Cles.EcrireNeuf(Chemins.Essai, Encoding.UTF8.GetBytes(Licence.Sceller(id, debut.ToString(CultureInfo.InvariantCulture))));
            return debut;
        }
        try { if (long.TryParse(Licence.Desceller(id, File.ReadAllText(Chemins.Essai)), NumberStyles.None, CultureInfo.InvariantCulture, out var t)) return t; }
        catch { }
        Journal("Scellé d'essai illisible : essai considéré comme terminé");
        return EssaiEcoule;
    }

    /// <summary>Début d'essai de la licence publiée dans la base ; null sans licence publiée. Une licence
    /// que la clé du pilote ne reconnaît pas compte comme un essai terminé.</summary>
    long? DebutPublie()
    {
        string? licence;
        using (var db = Contexte()) licence = db.Cabinet.OrderBy(c => c.Id).Select(c => c.LicenceSignee).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(licence)) return null;
        var debut = licence.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("debut=", StringComparison.Ordinal));
        Journal("Scellé d'essai absent : l'essai reste celui de la licence déjà publiée");
        return Licence.Verifier(licence, DateTime.UtcNow, _clePilotePublique).Pilote.Length > 0
            && long.TryParse(debut?["debut=".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var t) ? t : EssaiEcoule;
    }

    /// <summary>Signe la licence du cabinet (code éditeur vérifié, sinon essai) et la publie dans la base.</summary>
    void Publier()
    {
        string? code = null;
        try { code = File.Exists(Chemins.CodeLicence) ? File.ReadAllText(Chemins.CodeLicence).Trim() : null; } catch { }
        if (code is not null && !Licence.VerifierCodePourCePc(code, EmpreinteMateriel.Octets, DateTime.UtcNow).valide) code = null;
        var mode = code is null ? "essai" : "code";
        var licence = Licence.Composer(mode, code, EmpreinteMateriel.MachineId, _cabinetId, "127.0.0.1",
            _debutEssai, DateTime.UtcNow.Ticks, _clePilote);
        using var db = Contexte();
        var cabinet = db.Cabinet.OrderBy(c => c.Id).First();
        (cabinet.LicenceSignee, cabinet.NomPc, cabinet.AdresseIp) = (licence, Environment.MachineName, Reseau.Adresses.FirstOrDefault() ?? "127.0.0.1");
        db.SaveChanges();
        Journal($"Licence du cabinet publiée (mode {mode})");
    }

    /// <summary>Lance pg_restore ou pg_dump avec le compte d'administration ; rend null, ou ses erreurs.</summary>
    string? Outil(string nom, params string[] arguments)
    {
        var outil = string.IsNullOrWhiteSpace(_admin.DossierOutils) ? nom
            : Path.Combine(_admin.DossierOutils, OperatingSystem.IsWindows() ? nom + ".exe" : nom);
        var info = new ProcessStartInfo(outil) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var a in new[] { "--no-password", "-h", _hote, "-p", _port.ToString(CultureInfo.InvariantCulture), "-U", _utilisateur }.Concat(arguments))
            info.ArgumentList.Add(a);
        if (MotDePasseDe(_admin) is { } mdp) info.Environment["PGPASSWORD"] = mdp;
        string erreurs; int sortie;
        try { using var p = Process.Start(info)!; erreurs = p.StandardError.ReadToEnd(); p.WaitForExit(); sortie = p.ExitCode; }
        catch (Exception ex) { erreurs = $"{nom} est introuvable ({outil}) : {ex.Message}"; sortie = -1; }
        return sortie == 0 ? null : string.IsNullOrWhiteSpace(erreurs) ? $"{nom} a rendu le code {sortie}." : erreurs.Trim();
    }

    /// <summary>Restaure une sauvegarde pg_dump -Fc : dans une base provisoire d'abord, qui ne
    /// remplace la base du cabinet qu'une fois la restauration réussie (nouvel OID), et après une
    /// copie de sécurité de l'état actuel dans Chemins.Sauvegardes.</summary>
    string? RestaurerFichier(string fichier)
    {
        var provisoire = _base + "_restauration";
        Sql("postgres", $"DROP DATABASE IF EXISTS {Nom(provisoire)} WITH (FORCE)");
        Sql("postgres", $"CREATE DATABASE {Nom(provisoire)} TEMPLATE template0 ENCODING 'UTF8'");
        var copie = Path.Combine(Directory.CreateDirectory(Chemins.Sauvegardes).FullName, $"avant-restauration-{DateTime.Now:yyyyMMdd-HHmmss}.dfsauv");
        var echec = Outil("pg_restore", "--no-owner", "--no-privileges", "--exit-on-error", "-d", provisoire, fichier)
            ?? (Outil("pg_dump", "-Fc", "-f", copie, _base) is { } refus ? "copie de sécurité impossible : " + refus : null);
        if (echec is not null)
        {
            Sql("postgres", $"DROP DATABASE IF EXISTS {Nom(provisoire)} WITH (FORCE)");
            return echec;
        }
        Journal("Copie de sécurité de l'état actuel : " + copie);
        // Réussie : la base provisoire prend la place de celle du cabinet, puis tout est remis en état.
        NpgsqlConnection.ClearAllPools();
        Sql("postgres", $"DROP DATABASE {Nom(_base)} WITH (FORCE)");
        Sql("postgres", $"ALTER DATABASE {Nom(provisoire)} RENAME TO {Nom(_base)}");
        Initialiser();
        using (var db = Contexte())
            foreach (var compte in db.Postes.Select(p => p.Compte).Distinct().ToList().Where(RoleExiste)) Accorder(compte);
        PreparerComptePrincipal();
        Publier();
        return null;
    }
}
