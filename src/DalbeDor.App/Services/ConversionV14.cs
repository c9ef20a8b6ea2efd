using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;

namespace DalbeDor.App.Services;

/// <summary>
/// Reprise des données d'une ancienne version (v1.4, base SQLite locale) dans une v2.
///
/// Principes (retours utilisateurs en clinique, mars 2026) :
///  • on ne modifie JAMAIS l'ancienne base — elle est copiée, et seule la copie est lue et
///    mise à niveau ;
///  • les colonnes ajoutées depuis la v1.4 sont complétées sur la copie avant de lire ;
///  • tout passe en UNE transaction : un échec laisse la base cible intacte.
/// </summary>
public static class ConversionV14
{
    private static readonly string DossierLocal = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalbeDor");

    // Tables qui appartiennent désormais au serveur : on n'y recopie rien, la base fraîchement
    // initialisée garde ses seules valeurs.
    private static readonly Type[] TablesServeur = { typeof(Cabinet), typeof(PosteCabinet) };

    /// <summary>Là où se trouve l'ancienne base : le dossier mémorisé dans les paramètres, sinon le local.</summary>
    public static string? TrouverSource()
    {
        try
        {
            string chemin = Path.Combine(DossierLocal, "parametres.json");
            if (File.Exists(chemin))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(chemin));
                if (doc.RootElement.TryGetProperty("DossierDonnees", out var d)
                    && d.ValueKind == System.Text.Json.JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(d.GetString())
                    && File.Exists(Path.Combine(d.GetString()!, "dalbedor.db")))
                {
                    return Path.Combine(d.GetString()!, "dalbedor.db");
                }
            }
        }
        catch { /* paramètres illisibles : on ira voir au local */ }

        string local = Path.Combine(DossierLocal, "dalbedor.db");
        return File.Exists(local) ? local : null;
    }

    public static (int Patients, int RendezVous) Apercu(string source)
    {
        // Read-only mode without pooling, so the preview writes nothing and keeps no handle on the
        // file.
        using var db = ServiceCollectionExtensions.OuvrirBaseSqlite(source + ";Mode=ReadOnly;Pooling=False");
        return (db.Patients.Count(), db.RendezVous.Count());
    }

    /// <summary>
    /// Copie l'ancienne base, la met au niveau, la lit, puis importe tout dans la base du cabinet
    /// (serveur) en UNE transaction. Retour = rapport. Rien dans la cible si ça échoue.
    /// <paramref name="aNeutraliser"/> : l'ancienne base, dont le chemin peut différer quand il
    /// vient de la copie locale (archivée seulement une fois la reprise réussie).
    /// </summary>
    public static RapportConversion Convertir(
        string source, IDbContextFactory<DalbeDorDbContext> cible, IProgress<string>? progression = null,
        string aNeutraliser = "")
    {
        var rapport = new RapportConversion();
        void Etape(string s) { rapport.Details.Add(s); progression?.Report(s); }
        // An empty argument means the base to archive is the source itself.
        aNeutraliser = aNeutraliser == "" ? source : aNeutraliser;

        // 1) Copie de l'ancienne base — jamais on ne travaille sur l'original : si la reprise
        //    se passe mal, il reste intact.
        string travail = Path.Combine(Path.GetTempPath(), "dalbedor-reprise-" + Guid.NewGuid().ToString("N"));
        try
        {
            Etape("Copie de l'ancienne base…");
            Directory.CreateDirectory(travail);
            var copie = Path.Combine(travail, "dalbedor.db");
            try
            {
                // FileShare.None makes the open fail with IOException while any other process
                // holds the file. That failure is reported as the old base still being open
                // elsewhere.
                using (var entree = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var sortie = File.Create(copie))
                    entree.CopyTo(sortie);
            }
            catch (IOException)
            {
                rapport.Message =
                    "L'ancienne base est encore ouverte sur un autre poste. Fermez DalbeDor sur TOUS " +
                    "les postes, puis relancez-le sur le PC principal.";
                return rapport;
            }
            // The WAL and shared-memory files are copied too, so the copy sees committed pages not
            // yet checkpointed into the main file.
            foreach (var annexe in new[] { "-wal", "-shm" })
                if (File.Exists(source + annexe))
                    File.Copy(source + annexe, copie + annexe, overwrite: true);

            // Contrôle + mise à niveau de la copie de travail.
            Etape("Contrôle de l'ancienne base…");
            List<Microsoft.EntityFrameworkCore.Metadata.IEntityType> ordre;
            Dictionary<Type, List<object>> donnees;
            // Pooling=False lets the connection release the copied file on dispose, so the
            // temporary folder can be deleted in finally.
            using (var ancienne = ServiceCollectionExtensions.OuvrirBaseSqlite(copie + ";Pooling=False"))
            {
                // Ancienne base moribonde : on ne pousse PAS plus loin — on le dit clairement
                // (avant, l'erreur de migration finissait en charabia SQL).
                // Souvent les INDEX seuls sont cassés : on tente une reconstruction (sans danger
                // sur la copie de travail), puis on vérifie à nouveau.
                string sante = VerifierSante(ancienne);
                // integrity_check returns "ok" for a sound base and error text otherwise. That
                // text is what the report shows.
                if (!string.Equals(sante, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    try { Scalaire(ancienne, "REINDEX"); } catch { /* index non reconstructible : on conclura plus bas */ }
                    sante = VerifierSante(ancienne);
                    if (string.Equals(sante, "ok", StringComparison.OrdinalIgnoreCase))
                        Etape("Index de l'ancienne base reconstruits (sur la copie de travail).");
                }
                if (!string.Equals(sante, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    // The backup is only looked up when the base stays damaged after the reindex
                    // attempt.
                    rapport.SauvegardeSaine = SauvegardeSaine(source);
                    rapport.Message =
                        $"L'ancienne base est endommagée ({sante}). Rien n'a été modifié." +
                        (rapport.SauvegardeSaine is not null
                            ? " Une sauvegarde automatique saine existe : elle peut être reprise à la place."
                            : " Contactez le support : vos données peuvent souvent être récupérées.");
                    return rapport;
                }

                // Missing columns are added before any read, because EF queries select every
                // mapped column and would fail on a table that lacks one.
                DbInitializer.AjouterColonnesManquantesSqlite(ancienne);   // étapes sans migration dédiée
                // Rows are read untracked because they are only handed to another context for
                // insertion.
                ancienne.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

                // 2) Lecture par métadonnées, table par table, parents d'abord.
                ordre = OrdreDInsertion(ancienne.Model);
                donnees = new Dictionary<Type, List<object>>();
                foreach (var type in ordre)
                {
                    var clr = type.ClrType;
                    // A table absent from the old base still gets an empty list, so lookups by
                    // type in later steps never miss.
                    if (!TableExiste(ancienne, type.GetTableName()!))
                    { donnees[clr] = new List<object>(); continue; }     // table v14 absente
                    donnees[clr] = Lire(ancienne, clr);
                }
            }

            // 3) Nettoyage des données orphelines (v14 n'imposait pas toujours les clés étrangères)
            //    et des doublons sur les index uniques.
            Etape("Préparation des données…");
            // This context is used only for the target model, which supplies the unique indexes
            // and foreign keys for cleaning.
            using (var ctx = cible.CreateDbContext())
                Nettoyer(ctx.Model, ordre, donnees, rapport);

            // Counts are taken after cleaning, so discarded duplicates and orphans are not
            // expected in the target.
            var attendus = donnees.ToDictionary(k => k.Key, v => v.Value.Count);
            decimal paiements = donnees[typeof(Paiement)].Cast<Paiement>().Sum(p => p.Montant);
            decimal lignes = donnees[typeof(LigneDevis)].Cast<LigneDevis>().Sum(l => l.Quantite * l.PrixUnitaire);
            decimal stock = donnees[typeof(Article)].Cast<Article>().Sum(a => a.QuantiteStock);

            // 4) Import en UNE transaction dans la cible.
            Etape("Import dans la base du cabinet…");
            using (var ctx = cible.CreateDbContext())
            {
                // La stratégie d'exécution (base distante) enveloppe la transaction : le contenu va
                // donc AVEC elle — seulement en cas d'échec de l'envoi, elle rejoue tout.
                ctx.Database.CreateExecutionStrategy().Execute(() =>
                {
                using var tx = ctx.Database.BeginTransaction();
                // Les identifiants sont repris tels quels : on recale ensuite les séquences.
                void FixerSequences()
                {
                    if (!ctx.Database.IsNpgsql()) return;
                    foreach (var t in ordre)
                    {
                        var tab = t.GetTableName()!;
                        // Finds a single-column primary key whose default draws from a sequence
                        // (nextval). Tables with a composite or non-sequence key give null and are
                        // skipped.
                        string? ident = ScalaireNpgsql(ctx, @"
SELECT a.attname
FROM pg_constraint c
JOIN pg_class cl ON cl.oid = c.conrelid
JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = ANY(c.conkey)
WHERE c.contype = 'p' AND cl.relname = '" + tab + @"' AND array_length(c.conkey,1) = 1
  AND EXISTS (SELECT 1 FROM pg_attrdef d WHERE d.adrelid = c.conrelid AND d.adnum = a.attnum
              AND pg_get_expr(d.adbin, d.adrelid) LIKE 'nextval%')") as string;
                        object? max = ident is null ? null
                            : ScalaireNpgsql(ctx, $"SELECT MAX(\"{ident}\") FROM \"{tab}\"");
                        if (ident is not null && max is not null && max is not DBNull)
                            ScalaireNpgsql(ctx, $"SELECT setval(pg_get_serial_sequence('\"{tab}\"', '{ident}'), {max}, true)");
                    }
                }

                // Cabinet « demo » : ses lignes d'amorçage (actes, modèles, premier gérant…) cèdent la
                // place aux données reprises, table par table, enfants d'abord. Des saisies faites depuis
                // en version 2 ne sont jamais effacées : s'il y en a, la reprise s'arrête là.
                if (ctx.RendezVous.Any() || ctx.Soins.Any() || ctx.EtatsDent.Any() || ctx.MesuresParo.Any() || ctx.Ordonnances.Any()
                    || ctx.Devis.Any() || ctx.Paiements.Any() || ctx.TravauxLabo.Any() || ctx.MouvementsStock.Any())
                    throw new InvalidOperationException("la base du cabinet contient déjà des saisies de la nouvelle version, elles ne seront pas effacées.");
                // Tables are emptied children first, so deleting a parent never breaks a foreign
                // key from a row still present. Only tables that receive data are emptied, and the
                // others keep their seed rows.
                foreach (var type in Enumerable.Reverse(ordre))
                    if (attendus[type.ClrType] > 0)
                        ScalaireNpgsql(ctx, $"DELETE FROM \"{type.GetTableName()}\"");

                foreach (var type in ordre)
                {
                    var clr = type.ClrType;
                    var liste = donnees[clr];
                    if (!attendus.ContainsKey(clr) || attendus[clr] == 0) continue;
                    // One SaveChanges per table keeps the parents-first order, and the ids from
                    // the old base are inserted as they are.
                    ctx.AddRange(liste);
                    ctx.SaveChanges();
                    ctx.ChangeTracker.Clear();           // libère la mémoire entre deux tables
                }

                // Vérification avant de livrer : tous les patients et tous les montants doivent
                // être là. Sinon on n'enregistre rien.
                int totalPatients = ctx.Patients.AsNoTracking().Count();
                if (totalPatients != attendus[typeof(Patient)])
                    throw new InvalidOperationException(
                        $"Contrôle d'intégrité échoué : {totalPatients} patients trouvés, {attendus[typeof(Patient)]} attendus.");
                // The cast to decimal? makes an empty table sum to null, read as 0, instead of
                // failing.
                decimal recusPaiements = ctx.Paiements.AsNoTracking().Sum(p => (decimal?)p.Montant) ?? 0m;
                if (recusPaiements != paiements)
                    throw new InvalidOperationException("Contrôle d'intégrité échoué (encaissements).");

                ctx.Cabinet.ExecuteUpdate(s => s.SetProperty(c => c.Origine, "v1.4"));   // plus « demo » : la reprise ne se refera pas
                // Sequences are realigned after every insert but before commit, inside the same
                // transaction.
                FixerSequences();
                tx.Commit();
                });
            }

            rapport.Details.Add(
                $"{attendus[typeof(Patient)]} patients, {attendus[typeof(RendezVous)]} rendez-vous, " +
                $"{attendus[typeof(Devis)]} devis, {paiements:N0} DA de paiements repris.");

            // 5) L'ancienne base est archivée (les clients des autres postes y cherchent
            //    dalbedor.db).
            if (!string.IsNullOrEmpty(aNeutraliser) && File.Exists(aNeutraliser))
                rapport.Archive = Neutraliser(aNeutraliser, rapport);

            rapport.Reussie = true;
            rapport.Message = "Les données de votre ancienne version ont été reprises.";
            return rapport;
        }
        catch (Exception ex)
        {
            while (ex.InnerException is not null) ex = ex.InnerException;   // message utile, pas "(See inner exception)"
            rapport.Message =
                "La reprise n'a pas abouti : rien n'a été modifié, ni dans l'ancienne base ni dans la " +
                "nouvelle. Détail pour le support : " + ex.Message;
            return rapport;
        }
        finally
        {
            // Cleanup failures are ignored so they cannot replace the report already built.
            try { Directory.Delete(travail, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Reprise depuis la sauvegarde automatique saine quand l'ancienne base est endommagée : la
    /// sauvegarde est lue à sa place, et c'est l'ancienne base abîmée qui est archivée.
    /// </summary>
    public static RapportConversion ConvertirDepuisSauvegarde(string sauvegarde, IDbContextFactory<DalbeDorDbContext> cible, string baseEndommagee)
        => Convertir(sauvegarde, cible, null, baseEndommagee);

    /// <summary>Dernière sauvegarde automatique saine de l'ancienne installation, si elle existe.</summary>
    public static string? SauvegardeSaine(string source)
    {
        try
        {
            string dossier = SanteBase.DossierSauvegardes(source);
            if (!Directory.Exists(dossier)) return null;
            // Backups are tried newest first, empty files are skipped, and the first one that
            // passes integrity_check is returned.
            foreach (var fichier in new DirectoryInfo(dossier).GetFiles("dalbedor-*.db")
                         .Where(f => f.Length > 0)
                         .OrderByDescending(f => f.LastWriteTimeUtc))
            {
                try
                {
                    using var test = ServiceCollectionExtensions.OuvrirBaseSqlite(fichier.FullName + ";Mode=ReadOnly;Pooling=False");
                    if (string.Equals(Scalaire(test, "PRAGMA integrity_check"), "ok", StringComparison.OrdinalIgnoreCase))
                        return fichier.FullName;
                }
                catch { /* illisible : on passe à la suivante */ }
            }
        }
        catch { }
        return null;
    }

    // ─────────────────────────────────────────────────────────────────────

    private static List<object> Lire(DalbeDorDbContext db, Type clr)
    {
        // Set<T>() is called by reflection because the entity type is only known at run time.
        var set = typeof(DbContext).GetMethod("Set", Type.EmptyTypes)!.MakeGenericMethod(clr).Invoke(db, null)!;
        return ((IEnumerable<object>)set).ToList();
    }

    private static bool TableExiste(DalbeDorDbContext db, string table)
        => Scalaire(db, $"SELECT name FROM sqlite_master WHERE type='table' AND name='{table.Replace("'", "''")}'") is not null;

    private static string? Scalaire(DalbeDorDbContext db, string sql)
    {
        var conn = db.Database.GetDbConnection();
        // Opens the connection when needed and leaves it open for later calls on the same context.
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar()?.ToString();
    }

    private static object? ScalaireNpgsql(DalbeDorDbContext db, string sql)
    {
        using var cmd = db.Database.GetDbConnection().CreateCommand();
        cmd.CommandText = sql;
        // Attached to the import transaction, so these statements commit or roll back with it.
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();   // dans la transaction de l'import
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Tables à reprendre (ni tables serveur, ni types possédés), parents d'abord —
    /// l'ordre des clés étrangères, pas l'ordre alphabétique.
    /// </summary>
    private static List<Microsoft.EntityFrameworkCore.Metadata.IEntityType> OrdreDInsertion(Microsoft.EntityFrameworkCore.Metadata.IModel modele)
    {
        var tables = modele.GetEntityTypes()
            .Where(t => !TablesServeur.Contains(t.ClrType) && t.GetTableName() is not null && !t.IsOwned())
            .ToList();
        var ordre = new List<Microsoft.EntityFrameworkCore.Metadata.IEntityType>();
        var places = new HashSet<Microsoft.EntityFrameworkCore.Metadata.IEntityType>();

        void Placer(Microsoft.EntityFrameworkCore.Metadata.IEntityType t, HashSet<Microsoft.EntityFrameworkCore.Metadata.IEntityType> enCours)
        {
            // enCours holds the types on the current path, so a foreign-key cycle returns instead
            // of recursing forever. Self-references are skipped below.
            if (places.Contains(t) || !enCours.Add(t)) return;
            foreach (var fk in t.GetForeignKeys())
                if (fk.PrincipalEntityType != t && tables.Contains(fk.PrincipalEntityType))
                    Placer(fk.PrincipalEntityType, enCours);
            places.Add(t);
            ordre.Add(t);
        }
        // Each root starts a fresh path set, while places stays shared so no type is listed twice.
        foreach (var t in tables) Placer(t, new HashSet<Microsoft.EntityFrameworkCore.Metadata.IEntityType>());
        return ordre;
    }

    /// <summary>Retire caractères parasites, doublons d'index unique et lignes orphelines avant import.</summary>
    private static void Nettoyer(
        Microsoft.EntityFrameworkCore.Metadata.IModel modele,
        List<Microsoft.EntityFrameworkCore.Metadata.IEntityType> ordre,
        Dictionary<Type, List<object>> donnees,
        RapportConversion rapport)
    {
        foreach (var type in ordre)
        {
            var entite = modele.FindEntityType(type.ClrType)!;
            var liste = donnees[entite.ClrType];

            // Octets nuls (\0) parasites dans des textes v14 : PostgreSQL les interdit dans TOUT
            // type de texte. On retire le caractère — aucun contenu clinique ne doit en contenir.
            foreach (var prop in entite.GetProperties()
                         .Where(p => p.ClrType == typeof(string) && p.PropertyInfo is not null))
            {
                foreach (var e in liste)
                    if (prop.PropertyInfo!.GetValue(e) is string s && s.Contains('\0'))
                        prop.PropertyInfo!.SetValue(e, s.Replace("\0", ""));
            }

            // doublons sur index uniques (ex. caisses journalières v14 sans contrainte)
            foreach (var index in entite.GetIndexes().Where(i => i.IsUnique))
            {
                int avant = liste.Count;
                // Rows sharing the values of a unique index collapse to the one with the highest
                // Id: of Ids 4 and 9, 9 is kept.
                liste = liste
                    .GroupBy(e => string.Join("|", index.Properties.Select(p => p.PropertyInfo?.GetValue(e))))
                    .Select(g => g.OrderByDescending(Id).First())
                    .ToList();
                if (liste.Count < avant)
                    rapport.Details.Add($"{entite.GetTableName()} : {avant - liste.Count} doublon(s) écarté(s).");
            }

            // clés étrangères non imposées dans v14 : ligne dont le parent n'existe plus
            foreach (var fk in entite.GetForeignKeys().Where(f => f.Properties.Count == 1 && donnees.ContainsKey(f.PrincipalEntityType.ClrType)))
            {
                var prop = fk.Properties[0].PropertyInfo;
                if (prop is null) continue;
                // The principal's list has already been cleaned, because ordre puts parents first.
                // Rows whose parent was just discarded are therefore caught too.
                var existants = donnees[fk.PrincipalEntityType.ClrType].Select(Id).ToHashSet();
                int ecartees = 0;
                liste = liste.Where(e =>
                {
                    object? val = prop.GetValue(e);
                    // Key values are converted to int for the lookup. A null key is kept as it is.
                    if (val is null || existants.Contains(Convert.ToInt32(val))) return true;
                    // An optional key pointing at a missing parent is cleared and the row kept. A
                    // required one drops the row.
                    if (fk.Properties[0].IsNullable) { prop.SetValue(e, null); return true; }
                    ecartees++;
                    return false;
                }).ToList();
                if (ecartees > 0) rapport.Details.Add($"{entite.GetTableName()} : {ecartees} ligne(s) orpheline(s) écartée(s).");
            }

            // Règles de sécurité (pas des données) : jamais de PIN ni de demande en attente
            // qui traînerait depuis l'ancienne version.
            if (entite.ClrType == typeof(DemandeAcces))
                foreach (DemandeAcces d in liste)
                {
                    d.PinProvisoire = null;
                    if (d.Statut == Domain.Enums.StatutDemandeAcces.EnAttente)
                    { d.Statut = Domain.Enums.StatutDemandeAcces.Annulee; d.Motif = "Demande faite avec l'ancienne version : refaites-la depuis le poste."; }
                }

            donnees[entite.ClrType] = liste;
        }
    }

    /// <summary>
    /// A type without an Id property yields 0.
    /// </summary>
    private static int Id(object e) => (int)(e.GetType().GetProperty("Id")?.GetValue(e) ?? 0);

    /// <summary>
    /// L'ancienne base quitte DalbeDor définitivement, d'un seul geste :
    /// renommée, ses annexes avec, remplacée par un dossier contenant un fichier
    /// LISEZ-MOI, et le paramètre « dossier de données » remis à vide.
    /// </summary>
    private static string? Neutraliser(string source, RapportConversion rapport)
    {
        // The archive name is the source path followed by .converti-v2-yyyyMMdd-HHmmss.
        string archive = source + ".converti-v2-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        try
        {
            File.Move(source, archive);                      // ne peut plus être relue par erreur
            foreach (var annexe in new[] { "-wal", "-shm" })
                if (File.Exists(source + annexe)) File.Move(source + annexe, archive + annexe);

            // A folder takes the file's exact name, so anything opening that path finds a
            // directory and its note instead of a database.
            Directory.CreateDirectory(source);               // le dossier reste, avec une fiche
            File.WriteAllText(Path.Combine(source, "LISEZ-MOI.txt"),
                "DalbeDor v2 : les données du cabinet sont désormais sur le PC principal.\r\n" +
                "Mettez à jour DalbeDor sur ce poste avec le nouvel installateur.\r\n" +
                "Ancienne base conservée : " + Path.GetFileName(archive) + "\r\n");
            rapport.Details.Add("Ancienne base archivée : " + archive);

            // La reprise est faite : on vide le pointeur vers l'ancien dossier. Le logo, lui,
            // est repris s'il n'existe pas encore en local.
            string chemin = Path.Combine(DossierLocal, "parametres.json");
            if (File.Exists(chemin))
            {
                string dossier = Path.GetDirectoryName(source)!;
                string logo = Path.Combine(dossier, "logo-cabinet.png");
                string logoLocal = Path.Combine(DossierLocal, "logo-cabinet.png");
                // The logo is copied only from a folder other than the local one, and never over
                // an existing local logo.
                if (!dossier.Equals(DossierLocal, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(logo) && !File.Exists(logoLocal))
                {
                    File.Copy(logo, logoLocal);
                }
                var parametres = System.Text.Json.JsonSerializer.Deserialize<Parametres>(File.ReadAllText(chemin));
                // The settings file is rewritten only when the folder setting is not already
                // empty.
                if (parametres is not null && !string.IsNullOrEmpty(parametres.DossierDonnees))
                {
                    parametres.DossierDonnees = "";
                    File.WriteAllText(chemin, System.Text.Json.JsonSerializer.Serialize(
                        parametres, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                }
            }
            return archive;
        }
        catch (Exception ex) when (File.Exists(archive))
        {
            rapport.Details.Add($"⚠ Ancienne base archivée : {archive}, mais la fin de sa mise à l'écart a échoué ({ex.Message}).");
            return archive;
        }
        catch (Exception ex)
        {
            rapport.Details.Add($"⚠ Ancienne base non archivée ({ex.Message}) : mettez à jour tous les postes au plus vite.");
            return null;
        }
    }

    private static string VerifierSante(DalbeDorDbContext ancienne)
    {
        // A SqliteException, such as a file that is not a database, becomes the health text shown
        // in the report.
        try { return Scalaire(ancienne, "PRAGMA integrity_check")!; }
        catch (SqliteException ex) { return ex.Message; }
    }
}
