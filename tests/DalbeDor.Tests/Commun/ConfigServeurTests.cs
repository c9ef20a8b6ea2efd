/*
 * Saves a ConfigServeur to a temporary JSON file and reloads it through the "--config" argument.
 * The password must not appear in the file, yet after loading it must still be readable and
 * present in the connection string. A file with broken JSON makes Charger return null and leaves
 * no file at that path.
 */
using DalbeDor.Commun;
using Xunit;

namespace DalbeDor.Tests.Commun;

public class ConfigServeurTests
{
    [Fact]
    public void Configuration_enregistree_puis_chargee_garde_un_mot_de_passe_lisible_et_protege()
    {
        // A GUID in the name keeps concurrent runs from sharing a file. The finally block also
        // deletes any file whose name starts with this one.
        var chemin = Path.Combine(Path.GetTempPath(), "df-config-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var neuve = new ConfigServeur { Hote = "pc-principal", Utilisateur = "poste_a", MotDePasse = "s3cret-Pg" };
            Assert.True(neuve.MotDePasseLisible());
            Assert.Contains("Password=s3cret-Pg", neuve.Chaine()); // pas encore enregistrée
            neuve.Enregistrer(chemin);
            Assert.DoesNotContain("s3cret-Pg", File.ReadAllText(chemin));

            var lue = ConfigServeur.Charger(new[] { "--config", chemin });
            Assert.NotNull(lue);
            Assert.True(lue!.MotDePasseLisible());
            Assert.Contains("Password=s3cret-Pg", lue.Chaine());
            Assert.Equal("pc-principal", lue.Hote);

            // After unreadable JSON, Charger returns null and the file is gone from its path.
            File.WriteAllText(chemin, "{ abîmé");
            Assert.Null(ConfigServeur.Charger(new[] { "--config", chemin }));
            Assert.False(File.Exists(chemin));
        }
        finally
        {
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(chemin) + "*")) File.Delete(f);
        }
    }
}
