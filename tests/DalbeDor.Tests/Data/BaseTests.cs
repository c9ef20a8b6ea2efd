/*
 * Checks a fresh disposable database: no pending migrations, and seed data created once (one
 * manager who must change the initial PIN, a "demo" cabinet, acts). Running InitialiserServeur a
 * second time adds no rows. Migrating to "0" then runs every Down until no migration remains
 * applied.
 */
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace DalbeDor.Tests.Data;

public class BaseTests
{
    [Fact]
    public void Base_neuve_migree_amorcee_une_seule_fois_puis_annulee_par_Down()
    {
        using var b = new BaseDeTest("migration");
        // The summed row count of five seeded tables serves as a fingerprint, so any row the
        // second initialisation added to them would show.
        int Compte(DalbeDorDbContext db) => db.Utilisateurs.Count() + db.Actes.Count() + db.Cabinet.Count() + db.ModelesRx.Count() + db.Patients.Count();

        int avant;
        using (var db = b.Db())
        {
            Assert.Empty(db.Database.GetPendingMigrations());
            var gerant = db.Utilisateurs.Single();
            Assert.Equal(RoleUtilisateur.Gerant, gerant.Role);
            Assert.True(gerant.DoitChangerPin);
            Assert.True(Securite.VerifierPin(DbInitializer.PinInitial, gerant.CodePinHash));
            Assert.Equal("demo", db.Cabinet.Single().Origine);
            Assert.NotEmpty(db.Actes);
            avant = Compte(db);
        }
        // The same call BaseDeTest made in its constructor, now on an already seeded database.
        using (var db = b.Db())
            DbInitializer.InitialiserServeur(db, true, false);
        using (var db = b.Db())
        {
            Assert.Equal(avant, Compte(db));
            // The target "0" reverts every applied migration, which exercises every Down method.
            db.GetService<IMigrator>().Migrate("0");
            Assert.Empty(db.Database.GetAppliedMigrations());
        }
    }
}
