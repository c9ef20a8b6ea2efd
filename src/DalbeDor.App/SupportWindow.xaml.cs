/*
 * Collects a support request and sends it with diagnostic material. The click handler checks the
 * cabinet name and phone number, then gathers files on a background thread and posts them through
 * SiteService.EnvoyerSupportAsync, along with the machine identifier and the app version.
 * Rassembler builds the file set from two sources: a report written by the server executable run
 * in diagnostic mode, and the tail of up to four log files. The send button stays disabled from
 * the start of a send and is re-enabled only after a failure.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows;
using DalbeDor.App.Services;
using DalbeDor.Commun;
using Microsoft.Extensions.DependencyInjection;

namespace DalbeDor.App;

public partial class SupportWindow : Window
{
    public SupportWindow()
    {
        InitializeComponent();
        // Prefills the cabinet name from the saved settings, falling back to an empty string when
        // the service container or the settings service is missing.
        TxtCabinet.Text = App.Services?.GetService<ParametresService>()?.Courant.NomCabinet ?? "";
    }

    private async void Envoyer_Click(object sender, RoutedEventArgs e)
    {
        var cabinet = TxtCabinet.Text.Trim();
        var telephone = TxtTelephone.Text.Trim();
        if (cabinet.Length < 2) { TxtEtat.Text = "⚠ Indiquez le nom du cabinet."; return; }
        // Accepts 6 to 30 characters made only of digits, spaces, plus signs, parentheses, dots
        // and hyphens, so "+33 (0)1 23 45" passes and "12345" is too short.
        if (!System.Text.RegularExpressions.Regex.IsMatch(telephone, @"^[0-9 +().-]{6,30}$"))
        { TxtEtat.Text = "⚠ Indiquez un numéro de téléphone valide."; return; }

        // Disabling here blocks a second send while this one is in progress; after a success the
        // button stays disabled.
        BtnEnvoyer.IsEnabled = false;
        TxtEtat.Text = "Préparation du diagnostic (quelques secondes)…";
        try
        {
            // The text box is read on the UI thread, before control moves to the background task.
            var message = TxtMessage.Text;

            // Diagnostic + journaux : lus en arrière-plan
            var fichiers = await Task.Run(Rassembler);
            TxtEtat.Text = "Envoi…";

            // Keeps three version parts, for example 2.4.1; an assembly without a version yields
            // an empty string.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
            await SiteService.EnvoyerSupportAsync(cabinet, telephone, EmpreinteMateriel.MachineId, version, message, fichiers);
            TxtEtat.Text = "✓ Envoyé. Le support vous rappelle au " + telephone + ".";
        }
        catch (Exception ex)
        {
            BtnEnvoyer.IsEnabled = true;
            // Connection failures and timeouts get a fixed explanation; any other exception shows
            // its own message.
            TxtEtat.Text = "⚠ Envoi impossible : " + (ex is HttpRequestException or TaskCanceledException
                ? "pas de connexion à Internet, ou site injoignable."
                : ex.Message);
        }
    }

    /// <summary>Lance le diagnostic du serveur et rassemble les journaux utiles.</summary>
    private static Dictionary<string, string> Rassembler()
    {
        // Keys are the names the files are sent under, and values are their text contents.
        var fichiers = new Dictionary<string, string>();

        var diag = Diagnostic();
        // No diagnostic entry is added when the server executable is absent.
        if (diag is not null) fichiers["diagnostic.txt"] = diag;

        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalbeDor");
        foreach (var (nom, chemin) in new[]
        {
            ("erreurs.log",      Path.Combine(appData, "erreurs.log")),
            ("installation.log", Path.Combine(Chemins.Racine, "installation.log")),
            ("serveur.log",      Chemins.Journal),
            ("demarrage.txt",    Path.Combine(Chemins.Data, "demarrage.log"))
        })
        {
            // Each log contributes at most its last 250,000 bytes; missing or unreadable logs are
            // simply left out.
            var texte = Fin(chemin, 250_000);
            if (texte is not null) fichiers[nom] = texte;
        }
        return fichiers;
    }

    /// <summary>Exécute le serveur en mode diagnostic (aucun serveur n'est démarré).</summary>
    private static string? Diagnostic()
    {
        var serveur = Path.Combine(AppContext.BaseDirectory, "DalbeDor.Serveur.exe");
        if (!File.Exists(serveur)) return null;

        // A random GUID in the name keeps concurrent or repeated runs from sharing a report file.
        var sortie = Path.Combine(Path.GetTempPath(), "dalbedor-diagnostic-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            using var p = Process.Start(new ProcessStartInfo(serveur)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                ArgumentList = { "--diagnostic", "--rapport", sortie }
            });
            if (p is null) return null;

            // Drains standard output in the background so the child cannot block on a full pipe
            // while this thread waits for it to exit.
            _ = p.StandardOutput.ReadToEndAsync();
            // After 40 seconds the child is killed, and a short notice is returned in place of the
            // report.
            if (!p.WaitForExit(40_000))
            {
                try { p.Kill(); } catch { }
                return "Diagnostic interrompu (plus de 40 s).";
            }
            // Returns null when the child exited without writing the report file.
            return File.Exists(sortie) ? File.ReadAllText(sortie, Encoding.UTF8) : null;
        }
        catch (Exception ex)
        {
            return "Diagnostic impossible : " + ex.Message;
        }
        finally
        {
            // Runs on every path, including the timeout return, so the temporary report is always
            // removed; deletion errors are ignored.
            try { File.Delete(sortie); } catch { }
        }
    }

    /// <summary>
    /// Returns up to the last octets bytes of a file as UTF-8 text, or null when the file is
    /// missing or any error occurs.
    /// </summary>
    private static string? Fin(string chemin, int octets)
    {
        try
        {
            if (!File.Exists(chemin)) return null;
            // The share flags let the file be read while another process still has it open for
            // writing or deletion.
            using var flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Seeking to a byte offset can split a multi-byte character, so the first decoded
            // character may come out as a replacement character.
            if (flux.Length > octets) flux.Seek(-octets, SeekOrigin.End);
            using var lecteur = new StreamReader(flux, Encoding.UTF8);
            return lecteur.ReadToEnd();
        }
        catch { return null; }
    }

    private void Fermer_Click(object sender, RoutedEventArgs e) => Close();
}
