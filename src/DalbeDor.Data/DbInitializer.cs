using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace DalbeDor.Data;

/// <summary>Préparation de la base du cabinet sur le PC principal.</summary>
public static class DbInitializer
{
    /// <summary>PIN du premier gérant ; il doit le changer à sa première connexion.</summary>
    public const string PinInitial = "0000";

    /// <summary>
    /// Applique les migrations puis, sur un cabinet neuf, inscrit le cabinet (origine « demo »),
    /// le catalogue des actes, des modèles d'ordonnance et un premier gérant.
    /// <paramref name="exemples"/> ajoute quelques patients de démonstration ;
    /// <paramref name="reinitialiser"/> repart d'une base vide.
    /// </summary>
    public static void InitialiserServeur(DalbeDorDbContext db, bool exemples, bool reinitialiser)
    {
        // Drops the whole database, not just its rows, before Migrate rebuilds it.
        if (reinitialiser) db.Database.EnsureDeleted();
        db.Database.Migrate();

        // Each seed is guarded by its own table. A rerun adds nothing twice and fills only the
        // tables still empty.
        if (!db.Cabinet.Any())
            db.Cabinet.Add(new Cabinet { NomCabinet = "Cabinet dentaire", NomPc = Environment.MachineName, Origine = "demo" });
        if (!db.Actes.Any())
            db.Actes.AddRange(
                new Acte { Libelle = "Consultation", Tarif = 1000 },
                new Acte { Libelle = "Détartrage", Tarif = 3000 },
                new Acte { Libelle = "Extraction simple", Tarif = 2000 },
                new Acte { Libelle = "Soin de carie (composite)", Tarif = 3500 },
                new Acte { Libelle = "Traitement de canal", Tarif = 8000 },
                new Acte { Libelle = "Couronne céramo-métallique", Tarif = 25000 },
                new Acte { Libelle = "Prothèse amovible partielle", Tarif = 30000 },
                new Acte { Libelle = "Implant", Tarif = 90000 });
        if (!db.ModelesRx.Any())
            db.ModelesRx.AddRange(
                new ModeleRx { Medicament = "Amoxicilline 1 g", Posologie = "1 comprimé matin et soir", Duree = "7 jours" },
                new ModeleRx { Medicament = "Paracétamol 1 g", Posologie = "1 comprimé toutes les 6 heures si douleur", Duree = "3 jours" },
                new ModeleRx { Medicament = "Chlorhexidine 0,12 % bain de bouche", Posologie = "3 fois par jour après les repas", Duree = "10 jours" });
        // Only when no user exists at all; the unique index on Nom would reject a second "Gérant".
        if (!db.Utilisateurs.Any())
            db.Utilisateurs.Add(new Utilisateur
            {
                Nom = "Gérant", Role = RoleUtilisateur.Gerant, Actif = true, DoitChangerPin = true,
                CodePinHash = Securite.HashPin(PinInitial),
                Permissions = Securite.PermissionsParDefaut(RoleUtilisateur.Gerant),
                DateCreation = DateTime.Now,
            });
        // Sample patients go in only when the table is empty, so they never mix into existing
        // records.
        if (exemples && !db.Patients.Any())
        {
            var durand = new Patient { Nom = "Durand", Prenom = "Amina", Telephone = "0550 12 34 56", Allergies = "Pénicilline" };
            var benali = new Patient { Nom = "Benali", Prenom = "Karim", Telephone = "0661 98 76 54", Diabete = true };
            db.Patients.AddRange(durand, benali);
        }
        // One save for all the seeds above, so they are written together or not at all.
        db.SaveChanges();
    }

    /// <summary>
    /// Sur une base SQLite v1.4, ajoute les colonnes que le modèle actuel connaît et que
    /// l'ancienne version n'avait pas encore, avec une valeur par défaut neutre.
    /// </summary>
    public static void AjouterColonnesManquantesSqlite(DalbeDorDbContext db)
    {
        // The connection is opened if needed and is not closed here.
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        foreach (var type in db.Model.GetEntityTypes())
        {
            var table = type.GetTableName();
            if (table is null) continue;
            // Case-insensitive because SQLite column names are.
            var existantes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
                using var r = cmd.ExecuteReader();
                while (r.Read()) existantes.Add(r.GetString(1));
            }
            if (existantes.Count == 0) continue;   // table absente de la v1.4
            var id = StoreObjectIdentifier.Table(table, null);
            foreach (var p in type.GetProperties())
            {
                var colonne = p.GetColumnName(id);
                if (colonne is null || existantes.Contains(colonne)) continue;
                // Nullable value types are reduced to their underlying type before choosing a
                // default.
                var clr = Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType;
                // SQLite refuses to add a NOT NULL column without a non-null default, and existing
                // rows take that default. A DateTime gets DateTime.MinValue as text; booleans,
                // integers and decimals get 0.
                var defaut = p.IsNullable ? "NULL"
                    : clr == typeof(string) ? "''"
                    : clr == typeof(DateTime) ? "'0001-01-01 00:00:00'"
                    : "0";
                using var alter = conn.CreateCommand();
                // The column type comes from the model's provider mapping. Nullable columns get no
                // default, so existing rows read NULL there.
                alter.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{colonne}\" {p.GetColumnType()}"
                    + (p.IsNullable ? "" : $" NOT NULL DEFAULT {defaut}");
                alter.ExecuteNonQuery();
            }
        }
    }
}
