using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DalbeDor.App.Services;
using DalbeDor.Commun;
using DalbeDor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DalbeDor.App;

public partial class App : Application
{
    /// <summary>
    /// Obtient la configuration du poste : sur le PC principal on attend que le
    /// service du cabinet réponde, sur les autres postes on demande le code d'accès.
    /// </summary>
    private static async Task<ConfigServeur?> ObtenirConfigurationAsync(SplashWindow? attente)
    {
        // PC principal : on attend que le serveur du cabinet soit prêt
        // avant d'afficher quoi que ce soit.
        if (File.Exists(Chemins.ConfigAdmin))
        {
            attente?.Etape("Préparation du serveur du cabinet…");
            // Polls up to 90 times with a one-second pause, so the principal PC waits about a
            // minute and a half for its service to write the station configuration before giving
            // up.
            for (int i = 0; i < 90; i++)
            {
                // Reads the station file, not the admin file; null means it has not been written
                // yet, so the loop keeps waiting.
                var configPrincipal = ConfigServeur.Charger(new[] { "--config", Chemins.ConfigPoste });
                if (configPrincipal != null) return configPrincipal;
                await Task.Delay(1000);
            }
            try { attente?.Hide(); } catch { }

            MessageBox.Show("Le service « DalbeDor Serveur » ne répond pas sur ce PC principal.\n\n" +
                            "Redémarrez l'ordinateur. Si le problème persiste, envoyez au support le fichier :\n" + Chemins.Journal,
                "DalbeDor — PC principal", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A null result makes the caller shut down with exit code 0.
            return null;
        }

        // Premier poste ou tout autre poste du cabinet : il faut le code d'accès.
        try { attente?.Hide(); } catch { }
        var demande = new DemandeAccesWindow();
        // Cancelling or closing the dialog gives null. The splash screen comes back only when an
        // access was obtained.
        var acces = demande.ShowDialog() == true ? demande.Acces : null;
        try { if (acces != null) attente?.Show(); } catch { }

        return acces;
    }

    /// <summary>
    /// Première ouverture de la version propre sur un cabinet qui tournait en
    /// version 1.4 : on reprend ses données.
    /// </summary>
    private async Task ReprendreDonneesV14Async(SplashWindow? attente, IDbContextFactory<DalbeDorDbContext> factory)
    {
        // Si un cabinet a déjà été ouvert en version propre, on ne recopie plus rien.
        string? origine;
        try
        {
            using (var db = factory.CreateDbContext())
            {
                // Any failure to read the cabinet skips the import entirely instead of blocking
                // startup.
                origine = db.Cabinet.Select(c => c.Origine).FirstOrDefault();
            }
        }
        catch { return; }
        // Only a cabinet whose origin is still "demo" receives the import. Any other value,
        // including null, means real data is already there.
        if (origine != "demo") return;

        var source = ConversionV14.TrouverSource();
        if (source == null) return;

        int nbPat = 0, nbRdv = 0;
        // If the preview fails, both counts stay at 0 and the question is still asked.
        try { (nbPat, nbRdv) = ConversionV14.Apercu(source); } catch { }

        string message =
            $"DalbeDor a trouvé les données de votre ancienne version :\n" +
            $"{nbPat} patient(s), {nbRdv} rendez-vous.\n\n" +
            $"Les reprendre maintenant dans la nouvelle version ? (recommandé)\n\n" +
            $"Avant de continuer, fermez DalbeDor sur tous les autres postes du cabinet.";

        try { attente?.Hide(); } catch { }
        var reponse = MessageBox.Show(message, "DalbeDor — reprise de vos données",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        try { attente?.Show(); } catch { }
        if (!reponse) return;

        attente?.Etape("Reprise de vos données…");
        var progres = new Progress<string>(t => { try { attente?.Etape(t); } catch { } });
        var rapport = await Task.Run(() => ConversionV14.Convertir(source, factory, progres));

        try { attente?.Hide(); } catch { }

        // The backup is offered only when the conversion failed and a usable backup path was
        // reported.
        if (!rapport.Reussie && rapport.SauvegardeSaine != null)
        {
            var date = File.GetLastWriteTime(rapport.SauvegardeSaine);
            var proposer = MessageBox.Show(
                rapport.Message + "\n\n" +
                $"Reprendre la sauvegarde automatique du {date:dddd d MMMM yyyy 'à' HH:mm} ?\n" +
                "Ce qui a été saisi après cette heure sera à ressaisir. L'ancienne base abîmée est conservée.",
                "DalbeDor — reprise de vos données", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (proposer == MessageBoxResult.Yes)
            {
                try { attente?.Show(); } catch { }
                // The local keeps the backup path apart from rapport, which the next line
                // reassigns.
                var sauvegarde = rapport.SauvegardeSaine;
                rapport = await Task.Run(() => ConversionV14.ConvertirDepuisSauvegarde(sauvegarde, factory, source));
                try { attente?.Hide(); } catch { }
            }
        }

        MessageBox.Show(rapport.Message + "\n\n" + string.Join("\n", rapport.Details),
            "DalbeDor — reprise de vos données", MessageBoxButton.OK,
            rapport.Reussie ? MessageBoxImage.Information : MessageBoxImage.Warning);
        try { attente?.Show(); } catch { }

        // The action is logged only on success, with the archive path when there is one and the
        // source folder otherwise.
        if (rapport.Reussie)
            _services!.GetRequiredService<AuditService>().Log("Reprise des données v1.4", rapport.Archive ?? source);
    }
}
