/*
 * Tests ConversionV14, which imports a SQLite v1.4 file into the fresh PostgreSQL test database.
 * BaseV14 writes a source file with deliberate flaws, Abimer corrupts a page of it, and Contenu
 * takes a snapshot of the target to prove nothing changed. The scenarios are: a clean import with
 * cleanup, archiving and sequence realignment; a damaged source refused and then imported from the
 * newest healthy backup; damage limited to an index, repaired on a working copy; and a PostgreSQL
 * error or existing v2 entries leaving both databases as they were.
 */
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DalbeDor.Tests.Data;

/// <summary>Reprise d'une base SQLite v1.4 dans la base PostgreSQL d'un cabinet neuf (« demo »).</summary>
public sealed class RepriseV14Tests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _dossier = Directory.CreateTempSubdirectory("dalbedor-v14-").FullName;
    /// <summary>
    /// Pools are cleared first so that no pooled SQLite connection keeps a file open while the
    /// folder is deleted.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(_dossier, true); }

    /// <summary>
    /// Base au format v1.4 : le schéma actuel moins ce que la v2 a ajouté (colonnes, table DemandesRdv,
    /// index unique des utilisateurs), clés étrangères non imposées ; avec un rendez-vous orphelin,
    /// un utilisateur en double, un paiement sur un devis disparu et un octet nul dans une note.
    /// </summary>
    private string BaseV14(string chemin)
    {
        // Backup paths point into a subfolder that does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        // The options are appended to the path. Disabling foreign keys is what allows the orphan
        // rows inserted below.
        using var db = ServiceCollectionExtensions.OuvrirBaseSqlite(chemin + ";Pooling=False;Foreign Keys=False");
        // EnsureCreated builds the current schema, and the SQL then removes the v2 additions.
        db.Database.EnsureCreated();
        // Flaws planted: patient 1's note contains char(0), appointment 3 points to patient 99,
        // payment 3 points to quote 7, and two users share the name Nadia, with the later-created
        // one hashed 'recent'. Amounts are stored as text.
        db.Database.ExecuteSqlRaw("""
            ALTER TABLE Patients DROP COLUMN Enceinte;
            ALTER TABLE Devis DROP COLUMN ValiditeJours;
            ALTER TABLE Devis DROP COLUMN StockConsomme;
            DROP INDEX IX_Utilisateurs_Nom;
            DROP TABLE DemandesRdv;
            INSERT INTO Praticiens (Id, Nom, Prenom, CouleurHex, Actif) VALUES (1, 'Amrani', 'Nadia', '#2E86DE', 1);
            INSERT INTO Patients (Id, Nom, Prenom, Notes, Diabete, Cardiaque, Anticoagulant) VALUES
              (1, 'Haddad', 'Yacine', 'Suivi' || char(0) || ' ortho', 0, 0, 0),
              (2, 'Mansouri', 'Lina', NULL, 1, 0, 0),
              (3, 'Kaci', 'Omar', NULL, 0, 1, 0);
            INSERT INTO Actes (Id, Libelle, Tarif) VALUES (1, 'Consultation', '1500'), (2, 'Couronne zircone', '28000');
            INSERT INTO RendezVous (Id, PatientId, PraticienId, Debut, Fin, Statut) VALUES
              (1, 1, 1, '2026-03-02 09:00:00', '2026-03-02 09:30:00', 0),
              (2, 2, 1, '2026-03-02 10:00:00', '2026-03-02 10:30:00', 0),
              (3, 99, 1, '2026-03-02 11:00:00', '2026-03-02 11:30:00', 0);
            INSERT INTO Devis (Id, PatientId, DateCreation, Statut) VALUES (1, 1, '2026-02-01 10:00:00', 0);
            INSERT INTO LignesDevis (Id, DevisId, ActeId, Libelle, Quantite, PrixUnitaire) VALUES
              (1, 1, 1, 'Consultation', 1, '1500'), (2, 1, 2, 'Couronne zircone', 2, '28000');
            INSERT INTO Paiements (Id, PatientId, DevisId, Montant, Moyen, Date) VALUES
              (1, 1, 1, '20000', 'Espèces', '2026-02-02 10:00:00'),
              (2, 2, NULL, '3500.5', 'Chèque', '2026-02-03 10:00:00'),
              (3, 3, 7, '1000', 'Espèces', '2026-02-04 10:00:00');
            INSERT INTO Utilisateurs (Id, Nom, Role, CodePinHash, Actif, DoitChangerPin, DateCreation) VALUES
              (1, 'Nadia', 2, 'ancien', 1, 0, '2025-01-01 00:00:00'), (2, 'Nadia', 2, 'recent', 1, 0, '2025-06-01 00:00:00');
            """);
        return chemin;
    }

    /// <summary>Écrase la page racine de la table Patients : integrity_check échoue, REINDEX n'y peut rien.</summary>
    private static void Abimer(string chemin)
    {
        long page, taille;
        using (var c = new SqliteConnection($"Data Source={chemin};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT rootpage FROM sqlite_master WHERE name = 'Patients'";
            page = (long)cmd.ExecuteScalar()!;
            cmd.CommandText = "PRAGMA page_size";
            taille = (long)cmd.ExecuteScalar()!;
        }
        using var f = new FileStream(chemin, FileMode.Open, FileAccess.Write);
        // Pages are numbered from 1, so rootpage 3 with a 4096-byte page starts at byte 8192.
        f.Position = (page - 1) * taille;
        // The whole root page is overwritten with one constant byte, which breaks the table's
        // b-tree itself, not just an index.
        f.Write(Enumerable.Repeat((byte)0x5A, (int)taille).ToArray());
    }

    /// <summary>Ce que contient la cible : patients, utilisateurs et actes, dans l'ordre des identifiants.</summary>
    private static string Contenu(BaseDeTest b)
    {
        // Names only, ordered by Id, so two snapshots compare equal exactly when these three
        // tables are unchanged.
        using var db = b.Db();
        return string.Join(",", db.Patients.OrderBy(p => p.Id).Select(p => p.Nom)) + " | "
            + string.Join(",", db.Utilisateurs.OrderBy(u => u.Id).Select(u => u.Nom)) + " | "
            + string.Join(",", db.Actes.OrderBy(a => a.Id).Select(a => a.Libelle));
    }

    [Fact]
    public void Cabinet_demo_reprend_la_base_v14_nettoyee_puis_l_archive()
    {
        using var b = new BaseDeTest("reprise");
        var source = BaseV14(Path.Combine(_dossier, "dalbedor.db"));
        // The preview reads the source and reports (3, 3) before anything is imported.
        Assert.Equal((3, 3), ConversionV14.Apercu(source));

        var rapport = ConversionV14.Convertir(source, b.Factory);

        Assert.True(rapport.Reussie, rapport.Message);
        // Dropped rows are reported in Details: the appointment for patient 99 and the duplicate
        // Nadia.
        Assert.Contains(rapport.Details, d => d.StartsWith("RendezVous : 1 ligne(s) orpheline(s)"));
        Assert.Contains(rapport.Details, d => d.StartsWith("Utilisateurs : 1 doublon(s)"));
        using (var db = b.Db())
        {
            // les patients de démonstration et l'amorçage cèdent la place aux données reprises
            Assert.Equal(new[] { "Haddad", "Mansouri", "Kaci" }, db.Patients.OrderBy(p => p.Id).Select(p => p.Nom));
            // The null byte is removed: "Suivi", char(0), " ortho" becomes "Suivi ortho".
            Assert.Equal("Suivi ortho", db.Patients.Single(p => p.Id == 1).Notes);
            // Enceinte does not exist in the source, so the imported patient gets false.
            Assert.False(db.Patients.Single(p => p.Id == 2).Enceinte);               // colonne ajoutée
            Assert.Equal(new[] { 1, 2 }, db.RendezVous.OrderBy(r => r.Id).Select(r => r.Id));
            // 1 × 1500 + 2 × 28000 = 57500, so the decimal prices stored as text are read exactly.
            Assert.Equal(57500m, db.LignesDevis.Sum(l => l.Quantite * l.PrixUnitaire));
            // 20000 + 3500.5 + 1000 = 24500.5, so payment 3 is kept even though its quote is
            // missing.
            Assert.Equal(24500.5m, db.Paiements.Sum(p => p.Montant));
            Assert.Null(db.Paiements.Single(p => p.Id == 3).DevisId);                // devis disparu, argent gardé
            Assert.Equal("recent", db.Utilisateurs.Single().CodePinHash);           // le doublon le plus récent
            Assert.Equal(new[] { "Consultation", "Couronne zircone" }, db.Actes.OrderBy(a => a.Id).Select(a => a.Libelle));
            Assert.NotEqual("demo", db.Cabinet.Single().Origine);                    // la reprise ne sera plus proposée
        }

        // l'ancienne base est archivée, son nom remplacé par un dossier LISEZ-MOI
        Assert.True(File.Exists(rapport.Archive));
        // The source path itself has become a folder holding LISEZ-MOI.txt, while the archived
        // file lives at rapport.Archive.
        Assert.True(File.Exists(Path.Combine(source, "LISEZ-MOI.txt")));

        // séquences recalées : la saisie reprend après les identifiants repris
        using (var db = b.Db())
        {
            // The new patient must get Id 4, after the imported 1 to 3. The appointment reuses
            // praticien 1 from the import.
            var nouveau = new Patient { Nom = "Zerrouki", Prenom = "Sami" };
            db.Patients.Add(nouveau);
            db.RendezVous.Add(new RendezVous { Patient = nouveau, PraticienId = 1, Debut = DateTime.Today, Fin = DateTime.Today.AddHours(1) });
            db.SaveChanges();
            Assert.Equal(4, nouveau.Id);
        }
    }

    [Fact]
    public void Base_endommagee_refusee_sans_rien_ecrire_puis_reprise_depuis_la_sauvegarde_saine()
    {
        using var b = new BaseDeTest("reprise-abimee");
        var source = BaseV14(Path.Combine(_dossier, "dalbedor.db"));
        // Three backups with file times in the same order as their names. The newest is damaged,
        // so the middle one is the newest healthy backup.
        string sauvegardes = SanteBase.DossierSauvegardes(source);
        var ancienne = BaseV14(Path.Combine(sauvegardes, "dalbedor-20251201.db"));
        var saine = BaseV14(Path.Combine(sauvegardes, "dalbedor-20260101.db"));
        var abimee = BaseV14(Path.Combine(sauvegardes, "dalbedor-20260201.db"));
        Abimer(source);
        Abimer(abimee);
        File.SetLastWriteTimeUtc(ancienne, new DateTime(2025, 12, 1));
        File.SetLastWriteTimeUtc(saine, new DateTime(2026, 1, 1));
        File.SetLastWriteTimeUtc(abimee, new DateTime(2026, 2, 1));
        // The source bytes and a target snapshot are captured to prove the refused attempt wrote
        // nothing anywhere.
        var octets = File.ReadAllBytes(source);
        var avant = Contenu(b);

        var rapport = ConversionV14.Convertir(source, b.Factory);

        Assert.False(rapport.Reussie);
        Assert.Contains("endommagée", rapport.Message);
        Assert.Equal(saine, rapport.SauvegardeSaine);                 // la plus récente des saines
        Assert.Equal(avant, Contenu(b));
        Assert.Equal(octets, File.ReadAllBytes(source));

        // The import is rerun from the suggested backup, with the damaged source passed as the
        // original location to archive.
        rapport = ConversionV14.ConvertirDepuisSauvegarde(rapport.SauvegardeSaine!, b.Factory, source);

        Assert.True(rapport.Reussie, rapport.Message);
        Assert.StartsWith("Haddad,Mansouri,Kaci | Nadia | Consultation,Couronne zircone", Contenu(b));
        // What gets archived is the damaged source, byte for byte, not the backup.
        Assert.Equal(octets, File.ReadAllBytes(rapport.Archive!));    // c'est la base abîmée qui est archivée
        // The healthy backup used for the import stays where it was.
        Assert.True(File.Exists(saine));
    }

    [Fact]
    public void Index_seuls_abimes_reconstruits_sur_la_copie_et_l_original_archive_intact()
    {
        using var b = new BaseDeTest("reprise-index");
        var source = BaseV14(Path.Combine(_dossier, "dalbedor.db"));
        // Editing sqlite_master points the index at PraticienId, so the index entries no longer
        // match the table rows while the table data stays intact.
        using (var c = new SqliteConnection($"Data Source={source};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();   // l'index ne correspond plus aux lignes de sa table
            cmd.CommandText = """
                PRAGMA writable_schema = ON;
                UPDATE sqlite_master SET sql = replace(sql, '"PatientId"', '"PraticienId"') WHERE name = 'IX_RendezVous_PatientId';
                """;
            cmd.ExecuteNonQuery();
        }
        var octets = File.ReadAllBytes(source);

        var rapport = ConversionV14.Convertir(source, b.Factory);

        Assert.True(rapport.Reussie, rapport.Message);
        Assert.Contains("Index de l'ancienne base reconstruits (sur la copie de travail).", rapport.Details);
        // The archive keeps the original bytes, which shows the rebuild was done only on a copy.
        Assert.Equal(octets, File.ReadAllBytes(rapport.Archive!));
    }

    [Fact]
    public void Un_refus_de_PostgreSQL_en_cours_d_import_ou_des_saisies_faites_en_v2_ne_laissent_rien_et_gardent_l_ancienne_base()
    {
        using var b = new BaseDeTest("reprise-echec");
        // A trigger raises an error on every insert into Paiements, so the import fails partway
        // through, after earlier tables have been written.
        using (var db = b.Db())
            db.Database.ExecuteSqlRaw("""
                CREATE FUNCTION refus() RETURNS trigger AS $$ BEGIN RAISE EXCEPTION 'disque plein'; END $$ LANGUAGE plpgsql;
                CREATE TRIGGER refus BEFORE INSERT ON "Paiements" FOR EACH ROW EXECUTE FUNCTION refus();
                """);
        var source = BaseV14(Path.Combine(_dossier, "dalbedor.db"));
        var avant = Contenu(b);

        var rapport = ConversionV14.Convertir(source, b.Factory);

        // The PostgreSQL error text reaches the message, the target matches its snapshot, the
        // source stays in place and nothing is archived.
        Assert.False(rapport.Reussie);
        Assert.Contains("disque plein", rapport.Message);
        Assert.Equal(avant, Contenu(b));
        Assert.True(File.Exists(source));
        Assert.Null(rapport.Archive);

        using (var db = b.Db())
        {
            // With the trigger removed, an appointment and a new praticien are added as if entered
            // in v2.
            db.Database.ExecuteSqlRaw("""DROP TRIGGER refus ON "Paiements";""");
            db.RendezVous.Add(new RendezVous { PatientId = db.Patients.First().Id, Praticien = new Praticien { Nom = "Benali" }, Debut = DateTime.Today, Fin = DateTime.Today.AddHours(1) });
            db.SaveChanges();
        }
        // The second import is refused because the target already holds v2 entries. The v2
        // appointment and the rest of the target are kept unchanged.
        rapport = ConversionV14.Convertir(source, b.Factory);
        Assert.Contains("déjà des saisies de la nouvelle version", rapport.Message);
        using (var db = b.Db()) Assert.Equal(("Benali", avant), (db.RendezVous.Select(r => r.Praticien!.Nom).Single(), Contenu(b)));
        Assert.True(File.Exists(source));
    }
}
