using DalbeDor.App.Services;
using Xunit;

namespace DalbeDor.Tests.Stations;

/// <summary>Le site de l'éditeur (sa doublure sur la boucle locale) : mise à jour, activation en ligne, support.</summary>
public class SiteEditeurTests
{
    [Fact]
    public async Task Mise_a_jour_activation_en_ligne_refusee_et_support_recu()
    {
        var dossier = Directory.CreateTempSubdirectory("df-site-").FullName;
        using var arret = new CancellationTokenSource();
        var site = DalbeDor.Editeur.SiteEditeur.Executer(new[] { "--port", "18765", "--dossier", dossier }, arret.Token);
        // Adresse is static, so it must be set before any SiteService call, and it still points
        // here after the test.
        SiteService.Adresse = "http://127.0.0.1:18765";
        try
        {
            var version = await SiteService.DerniereVersionAsync();
            var courante = typeof(SiteService).Assembly.GetName().Version!;
            Assert.True(Version.Parse(version!.Version) <= courante);   // rien de plus récent : pas de proposition

            var refus = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                SiteService.DemanderActivationAsync("DF-AAAA", "", "Cabinet Test", "0550 00 00 00", "", 3));
            Assert.Contains("activation", refus.Message);

            await SiteService.EnvoyerSupportAsync("Cabinet Test", "0550 00 00 00", null, "2.0.0", "L'agenda ne s'ouvre plus",
                new Dictionary<string, string> { ["erreurs.log"] = "trace" });
            // Single also asserts that the support call wrote exactly one file.
            var recu = File.ReadAllText(Directory.GetFiles(dossier).Single());
            Assert.Contains("L'agenda ne s'ouvre plus", System.Text.Json.JsonDocument.Parse(recu).RootElement.GetProperty("message").GetString());
            Assert.Contains("erreurs.log", recu);
        }
        finally
        {
            arret.Cancel();
            await site;
            Directory.Delete(dossier, true);
        }
    }
}
