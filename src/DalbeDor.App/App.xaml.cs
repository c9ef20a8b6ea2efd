/*
 * Runs the desktop client's whole startup and session life. A named mutex keeps one instance per
 * machine, and a splash screen stays up while the code loads or obtains the server configuration.
 * It then reaches the main PC, retrying or asking for a new address while that PC is unreachable,
 * builds the service container, prepares the database, checks the license and opens the login
 * before showing the main window. After startup it polls pending access requests, offers updates
 * and reacts when the license turns invalid. A dispatcher-wide handler logs errors and turns
 * network and concurrency failures into readable messages. Arguments starting with "--test"
 * instead run an automation controller on a disposable database; the file also holds screenshot,
 * logo and self-test helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DalbeDor.Commun;
using DalbeDor.Data;
using Microsoft.EntityFrameworkCore;
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace DalbeDor.App;

/// <summary>Application DalbeDor — services, thème, démarrage.</summary>
public partial class App : Application
{
    /// <summary>
    /// Container built in OnStartup once a connection succeeded, or in PreparerBaseJetable in test
    /// mode; it stays null before that, so Services returns null during early startup.
    /// </summary>
    private ServiceProvider? _services;
    private MainWindow? _window;

    /// <summary>
    /// Static entry point for code that has no App reference; yields null when the current
    /// Application is not this class or before the container is built.
    /// </summary>
    public static IServiceProvider? Services => (Application.Current as App)?._services;

    /// <summary>
    /// Redémarre l'application.
    /// </summary>
    public static void Redemarrer()
    {
        // The flag turns every later call into a no-op, so several license events arriving
        // together start only one new process; it is never reset because the process is shutting
        // down anyway.
        if (_redemarrageDemande) return;
        _redemarrageDemande = true;
        // The mutex is released and disposed before the new process starts, so the fresh instance
        // gets createdNew = true in OnStartup instead of activating this one and quitting; any
        // failure here is ignored.
        try { _instanceUnique?.ReleaseMutex(); } catch { /* déjà libéré */ }
        try { _instanceUnique?.Dispose(); } catch { /* déjà libéré */ }
        _instanceUnique = null;
        try
        {
            // Relance l'exécutable lui-même.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                // The new process starts while this one is still alive; the overlap is harmless
                // only because the mutex was freed just above.
                System.Diagnostics.Process.Start(exe);
            }
        }
        catch
        {
            // Sinon le programme se ferme simplement.
        }
        // Reached whether or not the relaunch worked, so a missing process path still closes the
        // application cleanly.
        Current.Shutdown();
    }

    // --- Instance unique (mutex nommé) ---
    // Le mutex est gardé pendant toute la session et libéré au redémarrage.
    private static System.Threading.Mutex? _instanceUnique;
    /// <summary>
    /// Static because Redemarrer is static and must refuse a second restart from any caller.
    /// </summary>
    private static bool _redemarrageDemande; // vrai dès qu'un redémarrage est demandé

    private SplashWindow? _attente;          // écran d'attente
    /// <summary>
    /// Set only after the main window is shown; the unhandled-exception handler reads it to choose
    /// between exiting with code 5 and letting the user continue.
    /// </summary>
    private bool _demarrageTermine;          // vrai dès que le démarrage a abouti

    /// <summary>Ferme l'écran d'attente, trace l'erreur, l'affiche hors démarrage automatique, puis quitte.</summary>
    private void ArreterSurErreur(bool automatique, string titre, string message, int code, SplashWindow? attente)
    {
        // Closing the splash may fail if it is already closed, which is ignored so the trace and
        // exit still happen.
        try { attente?.Close(); }
        catch { /* déjà fermé */ }
        // Trace dans le dossier temporaire : qu'un « rien ne s'affiche » explique pourquoi sans rebrancher de débogueur.
        try
        {
            // Overwrites the same file in the temp folder on every failure, so it always holds
            // only the latest startup error (title on the first line, message after).
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "dalbedor_demarrage.txt"), titre + Environment.NewLine + message);
        }
        catch { /* trace impossible */ }
        // With automatique true no dialog is shown, so an unattended run ends without waiting for
        // a click; the trace file and the exit code still carry the reason.
        if (!automatique)
        {
            System.Windows.MessageBox.Show(message, "DalbeDor — " + titre, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The code becomes the process exit code, letting a caller tell failure causes apart.
        Shutdown(code);
    }

    /// <summary>
    /// Configuration in use once the main PC answered, or the administration configuration pointing
    /// at the disposable database in test mode.
    /// </summary>
    private ConfigServeur? _configServeur;
    /// <summary>
    /// Name of the disposable test database; SupprimerBaseALaFermeture drops it when the
    /// application exits.
    /// </summary>
    private string? _baseJetable;

    /// <summary>
    /// Guard against reentry: while a license dialog is open, further revocation events return at
    /// once.
    /// </summary>
    private bool _licenceEnTraitement;

    /// <summary>
    /// Because this override is async void, the try/catch below is the only thing turning startup
    /// failures into a message and exit code 1; the dispatcher handler is registered first so
    /// errors thrown outside the try are also caught.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Adresse du site de l'éditeur : réglable par la variable DALBEDOR_SITE (site local de démonstration).
        SiteService.Adresse = Environment.GetEnvironmentVariable("DALBEDOR_SITE") ?? SiteService.Adresse;

        // Une erreur non interceptée ne doit jamais tuer l'appli en silence :
        // hors démarrage (fermeture, action d'un bouton), l'utilisateur poursuit
        // son travail — l'erreur est signalée pour recevoir le support.
        DispatcherUnhandledException += (_, ex) =>
        {
            // Marking the exception handled keeps WPF from terminating the process; the handler
            // then decides itself whether to exit.
            ex.Handled = true;
            // Before the main window is up the application is in a half-built state, so the error
            // is reported and the process ends with code 5 instead of continuing.
            if (!_demarrageTermine)
            {
                // Pendant le démarrage, toutes les fenêtres déjà ouvertes sont fermées avant l'arrêt.
                _arretEnCours = true;
                // ToList snapshots the collection because each Close removes a window from Windows
                // while looping.
                foreach (var w in Windows.OfType<Window>().ToList())
                {
                    try { w.Close(); } catch { }
                }
                SignalerErreur(ex.Exception);
                Shutdown(5);
                return;
            }
            // After startup the error is only reported and the user keeps working in the open
            // window.
            SignalerErreur(ex.Exception);
        };

        // Any argument starting with "--test", case-insensitively (for example "--TEST-pdf"),
        // switches to automation mode; all such arguments are passed on to the test controller.
        var testsSeulement = e.Args
                .Where(a => a.StartsWith("--test", StringComparison.OrdinalIgnoreCase))
                .ToArray();

        // Une seule instance : la même machine ouvre une copie de plus (raccourci,
        // relance) → la fenêtre existante passe au premier plan et la nouvelle se
        // ferme.
        bool nouveau = true;
        // In test mode no mutex is taken and nouveau stays true, so a test run never hands over to
        // an instance that is already open.
        if (testsSeulement.Length == 0)
            _instanceUnique = new System.Threading.Mutex(initiallyOwned: true, name: Chemins.InstanceApp, createdNew: out nouveau);

        // createdNew came back false, meaning another process already holds the mutex name.
        if (!nouveau)
        {
            // Une instance tourne déjà : on l'active et on quitte.
            ActiverInstanceExistante();
            Shutdown();
            return;
        }

        // The splash is kept in a field as well as a local so other members can reach it while
        // startup continues.
        var attente = new SplashWindow();
        _attente = attente;

        // Shown before any slow work so the user sees progress during configuration loading and
        // connection attempts.
        attente.Show();

        try
        {
            if (testsSeulement.Length > 0)
            {
                // Contrôleur d'automatisation : réservé au mode mono-PC (le PC principal, dont la base est locale).
                if (ConfigServeur.Charger(Array.Empty<string>()) != null && !File.Exists(Chemins.ConfigAdmin)) { CodeFin(1); return; }
                var factoryTest = PreparerBaseJetable();
                if (factoryTest is null) { CodeFin(2); return; }
                // The database is prepared off the UI thread; its return value is not checked in
                // test mode.
                await Task.Run(() => PreparerBase(factoryTest));
                // Startup stops here: _demarrageTermine stays false, so an unhandled error during
                // the tests exits with code 5.
                new TestController(factoryTest, testsSeulement).Executer();
                return;
            }

            // A null result means no configuration exists yet, which is the first-launch path.
            var config = ConfigServeur.Charger(e.Args);
            if (config is null)
            {
                // Premier lancement : PC principal (son serveur écrit la configuration) ou
                // poste qui demande l'accès au cabinet.
                config = await ObtenirConfigurationAsync(attente);
                // Null from ObtenirConfigurationAsync means the user gave up; the process exits
                // with code 0 as a normal quit.
                if (config is null) { Shutdown(0); return; }
            }
            attente.Etape("Connexion au PC principal…");
            // Joindre returns the outcome, a message for the user and whether the server was found
            // somewhere else, which decides later whether the configuration must be saved.
            var (issue, messageConnexion, deplace) = await JoindreServeurAsync(config);
            // PC principal injoignable : on réessaie, on saisit son adresse, ou on quitte.
            while (issue == IssueConnexion.Injoignable)
            {
                // The splash is hidden during the dialog so it cannot cover it, then shown again
                // before the next attempt.
                attente.Hide();
                var choix = new AdresseServeurWindow(messageConnexion, config.Hote);
                choix.ShowDialog();
                if (choix.Resultat == AdresseServeurWindow.Choix.Quitter) { Shutdown(0); return; }
                // Choosing a new address replaces the host and marks the configuration as moved,
                // even if the next attempt finds nothing new.
                if (choix.Resultat == AdresseServeurWindow.Choix.Adresse) (config.Hote, deplace) = (choix.Adresse, true);
                attente.Show();
                bool retrouve;
                (issue, messageConnexion, retrouve) = await JoindreServeurAsync(config);
                // The OR accumulates moves over all attempts: a typed address sets deplace to
                // true, and a later attempt returning retrouve false leaves it true, so the new
                // host is still saved.
                deplace |= retrouve;
            }
            // Poste retiré ou accès renouvelés : sa configuration est écartée, puis la demande d'accès refaite.
            if (issue == IssueConnexion.AccesRefuse && !File.Exists(Chemins.ConfigAdmin))
            {
                attente.Hide();
                WpfMessageBox.Show(messageConnexion + "\n\nRefaites la demande d'accès de ce poste.", "DalbeDor — PC principal",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                // The old file is renamed with a timestamp suffix rather than deleted (overwrite
                // allowed), so the refused configuration stays on disk while a fresh access
                // request is made.
                try { File.Move(config.Source, config.Source + ".retire-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
                // After the new request there is exactly one more connection attempt, without the
                // retry loop used above.
                config = await ObtenirConfigurationAsync(attente);
                if (config is null) { Shutdown(0); return; }
                (issue, messageConnexion, deplace) = await JoindreServeurAsync(config);
            }
            // Any outcome other than Ok at this point, including a second refusal or an
            // unreachable server after re-pairing, ends with code 1.
            if (issue != IssueConnexion.Ok)
            {
                attente.Hide();
                WpfMessageBox.Show(messageConnexion, "DalbeDor — PC principal", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                Shutdown(1);
                return;
            }
            // Written back only when the host changed and the configuration came from a file,
            // since Source is empty otherwise.
            if (deplace && config.Source.Length > 0) config.Enregistrer(config.Source);
            _configServeur = config;
            // The container is built only now, so every service it creates uses the configuration
            // that actually connected.
            _services = Composition.Construire(config);

            IDbContextFactory<DalbeDorDbContext> factory = _services.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>();
            // Same instance under a second name; it is captured by the login and by the polling
            // closure below.
            IDbContextFactory<DalbeDorDbContext> factoryLogin = factory;
            // PreparerBase returns null when the database is usable and a user-facing explanation
            // otherwise, which is shown before exiting with code 1.
            var ecart = await Task.Run(() => PreparerBase(factory));
            if (ecart is not null)
            {
                attente.Hide();
                WpfMessageBox.Show(ecart, Nom, WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                Shutdown(1);
                return;
            }
            // Only the main PC, where the administration configuration exists, takes over data
            // from the older installation.
            if (File.Exists(Chemins.ConfigAdmin))
                await ReprendreDonneesV14Async(attente, factory);

            var lic = _services!.GetRequiredService<LicenseService>();
            // License verification runs off the UI thread while the splash stays visible.
            await Task.Run(lic.Verifier);
            if (!lic.Valide)
            {
                attente.Hide();
                // When no code can fix the license the user only gets an explanation; otherwise
                // the license window lets them enter one, and the splash comes back only if that
                // made the license valid.
                if (!lic.CodeNecessaire)
                    WpfMessageBox.Show((lic.MotifRefusReseau ?? "La licence du cabinet n'est pas valide.") + "\n\nDalbeDor va se fermer.",
                        "DalbeDor — licence", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                else if (new LicenseWindow(lic).ShowDialog() == true && lic.Valide)
                    attente.Show();
                // Any path that left the license invalid, including a cancelled license window,
                // quits with code 0.
                if (!lic.Valide) { Shutdown(0); return; }
            }
            // The handler is queued onto the dispatcher so LicenceDevenueInvalide runs on the UI
            // thread whatever thread raises the event.
            lic.LicenceRevoquee += () => Dispatcher.BeginInvoke(() => LicenceDevenueInvalide(lic));
            // Monitoring starts only after the handler is attached, so a revocation found on the
            // first check is not missed.
            lic.Surveiller();

            // Accounts are read off the UI thread; with no active account the login is never shown
            // and the process quits with code 0.
            var comptes = await Task.Run(() => LoginWindow.Comptes(factoryLogin));
            attente.Hide();
            if (!comptes.Any(u => u.Actif)
                || new LoginWindow(factoryLogin, _services.GetRequiredService<SessionService>(), comptes).ShowDialog() != true)
            {
                Shutdown(0);
                return;
            }

            var window = new MainWindow { DataContext = _services.GetRequiredService<ShellViewModel>() };
            _window = window;
            MainWindow = window;
            window.Show();
            // From here closing the main window ends the application even if other windows, such
            // as the access-requests window, are still open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            attente.Close();
            // Set last, so an error in any step above still counts as a startup failure.
            _demarrageTermine = true;

            // Demandes d'accès des postes : le gérant voit chaque nouvelle demande dès son arrivée.
            var dejaVues = new HashSet<int>();
            // Tick handlers are async, so a query slower than the interval could start a second
            // one; this flag skips ticks while one is running.
            var veilleEnCours = false;
            var veilleDemandes = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            veilleDemandes.Tick += async (_, _) =>
            {
                if (veilleEnCours) return;
                veilleEnCours = true;
                try
                {
                    var enAttente = await Task.Run(() =>
                    {
                        using var ctx = factoryLogin.CreateDbContext();
                        return ctx.DemandesAcces
                            .Where(d => d.Statut == StatutDemandeAcces.EnAttente && d.CodeVerification != null)
                            .Select(d => d.Id)
                            .ToList();
                    });
                    // A successful query restores the 20-second pace after a slowdown caused by an
                    // earlier failure.
                    veilleDemandes.Interval = TimeSpan.FromSeconds(20);
                    // For example, pending ids {4, 7} with {4} already seen give {7}, which opens
                    // the window.
                    var nouvelles = enAttente.Where(id => !dejaVues.Contains(id)).ToList();
                    if (nouvelles.Count == 0) return;
                    // New ids are marked seen even when the window is already open, so they do not
                    // reopen it on the next tick.
                    nouvelles.ForEach(id => dejaVues.Add(id));
                    // At most one requests window is open; an existing one is left to show the new
                    // requests itself.
                    if (Windows.OfType<DemandesAccesWindow>().Any()) return;
                    new DemandesAccesWindow(factoryLogin, _services.GetRequiredService<AuditService>()) { Owner = window }.Show();
                }
                catch
                {
                    // Base injoignable : la veille ralentit.
                    veilleDemandes.Interval = TimeSpan.FromMinutes(2);
                }
                finally
                {
                    veilleEnCours = false;
                }
            };
            veilleDemandes.Start();

            // Mise à jour proposée une fois la fenêtre principale affichée.
            _ = VerifierMiseAJourAsync();
        }
        catch (Exception ex)
        {
            // Network problems get the plain message; anything else gets type, message and stack
            // trace for the support log.
            var raison = MessageReseau(ex) ?? $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
            File.WriteAllText(Path.Combine(Chemins.Data, "demarrage.log"), raison);
            // Yes/No is offered only for technical errors, and answering No copies the error text
            // and the log path to the clipboard.
            var boutons = MessageReseau(ex) is not null ? WpfMessageBoxButton.OK : WpfMessageBoxButton.YesNo;
            var reponse = WpfMessageBox.Show($"Le démarrage a échoué.\n\n{raison}", Nom,
                boutons, WpfMessageBoxImage.Error);
            if (reponse == WpfMessageBoxResult.No)
                Clipboard.SetText($"{raison}\n\nDiagnostic : {Path.Combine(Chemins.Data, "demarrage.log")}");
            Shutdown(1);
        }
    }

    /// <summary>
    /// Offers an installer only when the site reports a strictly newer version together with a
    /// SHA-256 hash and an https link, checks the downloaded file against them, then launches it
    /// and closes the application.
    /// </summary>
    private async System.Threading.Tasks.Task VerifierMiseAJourAsync()
    {
        try
        {
            // pause pour ne pas parasiter l'écran de connexion
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8));
            var info = await SiteService.DerniereVersionAsync();
            // Version du processus courant.
            var versionCourante = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (info == null || versionCourante == null
                || !Version.TryParse(info.Version, out var versionDisponible) || versionDisponible <= versionCourante) return;

            // garde-fou : on ne propose jamais un installeur non vérifiable
            if (string.IsNullOrEmpty(info.Sha256) || !info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;

            var reponse = System.Windows.MessageBox.Show(MainWindow,
                $"Une nouvelle version de DalbeDor est disponible : {info.Version} (vous avez {versionCourante.ToString(3)}).\n\n" +
                (string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes + "\n\n") +
                "La télécharger et l'installer maintenant ? Vos données sont conservées.",
                "DalbeDor — mise à jour",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
            if (reponse != System.Windows.MessageBoxResult.Yes) return;

            // Fifteen minutes allows for a large installer on a slow connection before the
            // download fails into the silent catch.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // The temp file name carries the advertised version, so a new download of the same
            // version overwrites the previous file.
            var fichier = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DalbeDor-Setup-" + info.Version + ".exe");
            using (var flux = await http.GetStreamAsync(info.Url))
            using (var sortie = System.IO.File.Create(fichier))
                await flux.CopyToAsync(sortie);

            // vérification d'intégrité avant de lancer quoi que ce soit
            using (var fs = System.IO.File.OpenRead(fichier))
            {
                // The hex digest is compared case-insensitively; the size is checked only when the
                // site gives one greater than zero.
                var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs));
                if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)
                    || (info.Taille > 0 && new System.IO.FileInfo(fichier).Length != info.Taille))
                {
                    fs.Dispose(); // fermé avant d'effacer, sinon Windows refuse
                    try { System.IO.File.Delete(fichier); } catch { }
                    System.Windows.MessageBox.Show(MainWindow,
                        "Le fichier téléchargé est incomplet ou abîmé : la mise à jour n'a pas été lancée. Réessayez plus tard.",
                        "DalbeDor — mise à jour", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }

            // UseShellExecute lets Windows start the installer as a program, and the application
            // shuts down so the installer can replace its files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = fichier, UseShellExecute = true });
            Shutdown();
        }
        catch
        {
            /* échec silencieux : on n'importune personne */
        }
    }

    /// <summary>La licence vient de basculer en invalide : données restaurées, sinon refaire le code,
    /// sinon fermeture.</summary>
    private void LicenceDevenueInvalide(LicenseService lic)
    {
        // Decides what happens after a revocation, in this order: restored data leads to a
        // restart, a recovered license does nothing, a license that accepts a code opens the
        // license window, and everything else shows the reason and closes.
        if (_licenceEnTraitement) return; // une seule boîte à la fois
        _licenceEnTraitement = true;
        try
        {
            // Une base restaurée pendant que DalbeDor tournait : on relance au lieu de refaire un code.
            if (lic.DonneesRestaurees)
            {
                System.Windows.MessageBox.Show(MainWindow,
                    "Les données du cabinet ont été restaurées depuis le PC principal.\n\nDalbeDor va redémarrer pour afficher les données à jour.",
                    "DalbeDor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Redemarrer();
                return;
            }

            // The state is read again because it may have recovered between the event and this
            // dispatcher call.
            if (lic.Etat == EtatLicence.Activee || lic.Etat == EtatLicence.EnGraceHorsLigne)
            {
                return; // la licence ou la grâce ont repris : pas de porte
            }

            if (lic.CodeNecessaire)
            {
                var fenetre = new LicenseWindow(lic) { Owner = MainWindow };
                // The dialog counts as success only if the license is not revoked afterwards; a
                // cancelled or unsuccessful dialog falls through to Shutdown.
                if (fenetre.ShowDialog() == true && lic.Etat != EtatLicence.Revoquee)
                {
                    return; // le poste s'est refait confirmer
                }
            }
            else
            {
                System.Windows.MessageBox.Show(MainWindow,
                    (lic.MotifRefusReseau ?? "La licence du cabinet n'est plus valide.") + "\n\nDalbeDor va se fermer.",
                    "DalbeDor — licence", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            Shutdown();
        }
        finally
        {
            // Runs even after Shutdown or Redemarrer, so a later event can show a dialog again if
            // the process is still alive.
            _licenceEnTraitement = false;
        }
    }

    /// <summary>
    /// Looks up a per-user uninstall entry of the older version in the registry and, unless it
    /// points at this program's own folder, runs its uninstaller silently in the background.
    /// </summary>
    private static void RetirerV14DeCetUtilisateur()
    {
        try
        {
            using var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7D3A9C1E-DENT-4FLO-W0DZ-2026CABDENT}_is1");
            var chaine = cle?.GetValue("UninstallString") as string;
            // Quotes and spaces around the uninstall command are stripped so File.Exists checks
            // the bare path.
            var desinstalleur = chaine?.Trim().Trim('"');
            if (string.IsNullOrEmpty(desinstalleur) || !File.Exists(desinstalleur)) return; // rien à retirer

            // Une installation v.14 DANS le dossier du programme est l'installation normale : on ne
            // touche à rien. On ne retire que les installations par utilisateur laissées ailleurs.
            var dossierInstall = cle?.GetValue("InstallLocation") as string;
            // Both paths are compared without trailing backslashes and ignoring case, so "C:\App\"
            // and "c:\app" count as the same folder.
            if (!string.IsNullOrEmpty(dossierInstall) &&
                Path.GetFullPath(dossierInstall).TrimEnd('\\')
                    .Equals(AppContext.BaseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return;

            // Silent flags, no window and no shell: the user sees nothing, and the process is not
            // waited for.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(desinstalleur,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                { UseShellExecute = false, CreateNoWindow = true });
        }
        catch
        {
            // Le retrait est un service : en cas d'échec, DalbeDor démarre quand même.
        }
    }

    /// <summary>Message clair quand l'erreur vient d'une coupure avec le PC principal, sinon null.</summary>
    private static string? MessageReseau(Exception ex)
    {
        // Walks the InnerException chain from the outermost exception inward and stops at the
        // first PostgreSQL server error or network-level error it meets.
        for (var courante = ex; courante is not null; courante = courante.InnerException)
        {
            // Checked before the generic Npgsql test because PostgresException derives from
            // NpgsqlException and would otherwise be reported as an unreachable server.
            if (courante is Npgsql.PostgresException pg)
            {
                // Standard PostgreSQL authorization-failure states: the workstation's account no
                // longer works, so the user is told to request access again.
                if (pg.SqlState is "28000" or "28P01")
                {
                    return "Ce poste n'a plus accès au cabinet (retiré par le gérant, ou accès renouvelés). Votre dernière saisie n'a pas été enregistrée. Relancez DalbeDor pour refaire la demande d'accès.";
                }
                // Server shutdown or not-yet-accepting states, plus whatever
                // BaseMomentanementFermee recognises, are reported as a restart or restore on the
                // main PC.
                if (pg.SqlState is "57P01" or "57P02" or "57P03" || ConnexionServeur.BaseMomentanementFermee(pg))
                {
                    return "Le PC principal redémarre ou restaure les données. Votre dernière saisie n'a peut-être pas été enregistrée : patientez une minute, vérifiez-la, puis recommencez si elle manque.";
                }
                // Any other server error returns null at once, even if a deeper inner exception is
                // network-related, so it is shown as a normal incident.
                return null;
            }

            // The retry exception is matched by type name, so its defining assembly does not need
            // to be referenced here.
            if (courante is Npgsql.NpgsqlException or System.Net.Sockets.SocketException or TimeoutException
                || courante.GetType().Name == "RetryLimitExceededException")
            {
                return "Le PC principal ne répond plus (éteint, en veille, ou réseau coupé). Votre dernière saisie n'a peut-être pas été enregistrée : vérifiez le PC principal, puis vérifiez la saisie avant de la refaire.";
            }
        }
        return null;
    }

    /// <summary>Filet central : erreurs d'interface non gérées.</summary>
    private static void SignalerErreur(Exception? ex)
    {
        // Logs first, then shows exactly one message: the network explanation, the concurrency
        // explanation, or a generic incident box.
        if (ex is null) return;
        var trace = "";
        try
        {
            var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalbeDor");
            Directory.CreateDirectory(dossier);
            // The log lives in the user's local application data and is appended to, so it
            // accumulates every incident with timestamp, version and Windows version.
            trace = Path.Combine(dossier, "erreurs.log");
            File.AppendAllText(trace,
                Environment.NewLine + "===== " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " =====" + Environment.NewLine +
                "Version : " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + "   Windows : " + Environment.OSVersion.Version + Environment.NewLine +
                ex + Environment.NewLine);
        }
        catch
        {
        }

        // Coupure avec le PC principal : message clair plutôt que l'erreur technique.
        var reseau = MessageReseau(ex);
        // Network failures are logged but shown without the technical detail or the log path.
        if (reseau is not null)
        {
            try
            {
                System.Windows.MessageBox.Show(reseau, "DalbeDor — PC principal",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch { /* fenêtre déjà en cours de fermeture */ }
            return;
        }

        // Un autre poste vient de modifier la même donnée : expliquer plutôt que d'afficher l'erreur technique brute.
        if (Concurrence.EstConflit(ex))
        {
            try
            {
                System.Windows.MessageBox.Show(Concurrence.MessageConflit,
                    "DalbeDor — modification simultanée", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch { /* fenêtre déjà en cours de fermeture */ }
            return;
        }

        try
        {
            System.Windows.MessageBox.Show(
                "DalbeDor a rencontré un problème :" + Environment.NewLine + Environment.NewLine + ex.Message +
                Environment.NewLine + Environment.NewLine +
                (trace.Length > 0 ? "Le détail a été enregistré dans :" + Environment.NewLine + trace + Environment.NewLine + Environment.NewLine : "") +
                "Envoyez ce fichier au support par WhatsApp (+213 500 00 00 00) pour une résolution rapide.",
                "DalbeDor — incident", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch { /* fenêtre déjà en cours de fermeture */ }
    }

    /// <summary>Captures de contrôle de l'interface : rend chaque section, l'écran d'attente et des zooms
    /// du tableau de bord en images PNG, et renvoie le compte rendu ligne par ligne.</summary>
    private string CapturerEcrans(string dossier)
    {
        Directory.CreateDirectory(dossier);
        var compteRendu = new System.Text.StringBuilder();

        // Session ouverte sur un administrateur, à défaut le premier utilisateur.
        var session = _services!.GetRequiredService<SessionService>();
        using (var db = _services!.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>().CreateDbContext())
        {
            // Prefers a manager account, otherwise the first user; First throws if the table is
            // empty.
            var admin = db.Utilisateurs.FirstOrDefault(u => u.Role == DalbeDor.Domain.Enums.RoleUtilisateur.Gerant)
                        ?? db.Utilisateurs.First();
            session.Ouvrir(admin);
        }

        // The window is placed at -4000,-4000 so it renders without being seen by the user.
        var shell = _services!.GetRequiredService<ShellViewModel>();
        // RenderTargetBitmap exige une fenêtre affichée : elle est placée hors de l'écran.
        var fenetre = new MainWindow
        {
            DataContext = shell,
            Width = 1440,
            Height = 900,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -4000,
            Top = -4000,
            ShowInTaskbar = false
        };
        fenetre.Show();

        // Each tuple is file name, label for the report, navigation radio button name and the
        // command that shows the section; a null command throws on Execute and is reported as KO.
        foreach (var (nom, vue, radio, commande) in new (string Nom, string Vue, string Radio, ICommand? Cmd)[]
            {
                ("01-tableau-de-bord", "Tableau de bord", "NavDashboard", shell.ShowDashboardCommand),
                ("02-agenda", "Agenda", "NavAgenda", shell.ShowAgendaCommand),
                ("03-patients", "Patients", "NavPatients", shell.ShowPatientsCommand),
                ("04-devis", "Devis & paiements", "NavDevis", shell.ShowDevisCommand),
                ("05-ordonnances", "Ordonnances", "NavOrdonnances", shell.ShowOrdonnancesCommand),
                ("06-laboratoire", "Laboratoire", "NavLabo", shell.ShowLaboCommand),
                ("07-stock", "Stock", "NavStock", shell.ShowStockCommand),
                ("08-caisse", "Caisse", "NavCaisse", shell.ShowCaisseCommand),
                ("09-statistiques", "Statistiques", "NavStats", shell.ShowStatsCommand),
                ("10-demandes", "Kiosque patient", "NavDemandes", shell.ShowDemandesCommand),
                ("11-parametres", "Paramètres", "NavParametres", shell.ShowParametresCommand),
            })
        {
            try
            {
                commande!.Execute(null);
                // Coche la case de navigation de la section.
                if (fenetre.FindName(radio) is RadioButton rb) rb.IsChecked = true;
                SelectionnerPremiereFiche(shell.CurrentViewModel); // la vue Patients n'affiche la fiche qu'avec un dossier ouvert
                // An empty Invoke at ContextIdle returns only after higher-priority dispatcher
                // work such as bindings and layout has run, so the capture shows the new section
                // rather than the previous one.
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                fenetre.UpdateLayout();
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                var fichier = Path.Combine(dossier, nom + ".png");
                // Rendered at scale 2.5; the report line uses the dimensions text returned by
                // Rendre and the size in whole kilobytes, for example 153600 bytes giving 150 Ko.
                var dims = Rendre((FrameworkElement)fenetre.Content!, fichier, 2.5);
                compteRendu.AppendLine($"OK   {nom}.png  ({vue}, {dims}, {new FileInfo(fichier).Length / 1024} Ko)");
            }
            catch (Exception ex)
            {
                compteRendu.AppendLine($"KO   {nom} : {ex.Message}");
            }
        }

        // Écran d'attente.
        try
        {
            var attente = new SplashWindow { Left = -4000, Top = -4000, ShowInTaskbar = false };
            attente.Show();
            // Pompe les rendus en attente pendant que la fenêtre est visible : un Sleep seul ne dessine rien.
            var fin = DateTime.UtcNow.AddSeconds(2.4);
            while (DateTime.UtcNow < fin)
            {
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                System.Threading.Thread.Sleep(30);
            }
            attente.UpdateLayout();
            var fichier = Path.Combine(dossier, "z0-ecran-attente.png");
            var dims = Rendre((FrameworkElement)attente.Content!, fichier, 2.0);
            compteRendu.AppendLine($"OK   z0-ecran-attente.png  ({dims}, {new FileInfo(fichier).Length / 1024} Ko)");
            attente.Close();
        }
        catch (Exception ex)
        {
            compteRendu.AppendLine("KO   ecran d'attente : " + ex.Message);
        }

        // Zooms sur des éléments nommés, chacun dans sa section.
        foreach (var (nom, element, section, commande) in new (string Nom, string Element, string? Section, ICommand? Cmd)[]
            {
                ("z1-recette-du-jour", "ZoomKpi", null, shell.ShowDashboardCommand),
                ("z2-agenda-du-jour", "ZoomAgendaJour", null, shell.ShowDashboardCommand),
                ("z3-alertes", "ZoomAlertes", null, shell.ShowDashboardCommand),
                ("z4-odontogramme", "ZoomOdonto", "Durand", shell.ShowPatientsCommand),
                ("z5-chiffre-affaires", "ZoomCA", null, shell.ShowStatsCommand),
                ("z6-impayes", "ZoomImpayes", null, shell.ShowStatsCommand),
            })
        {
            try
            {
                commande!.Execute(null);
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                SelectionnerPremiereFiche(shell.CurrentViewModel, section);
                fenetre.UpdateLayout();
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                var cible = Trouver(fenetre, element);
                // A missing element is reported and the loop moves on without rendering anything.
                if (cible is null) { compteRendu.AppendLine($"KO   {nom} : élément « {element} » introuvable"); continue; }
                var fichier = Path.Combine(dossier, nom + ".png");
                var dims = Rendre(cible, fichier, 2.0);
                compteRendu.AppendLine($"OK   {nom}.png  (zoom {element}, {dims}, {new FileInfo(fichier).Length / 1024} Ko)");
            }
            catch (Exception ex)
            {
                compteRendu.AppendLine($"KO   {nom} : {ex.Message}");
            }
        }

        fenetre.Close();
        return compteRendu.ToString();
    }



    // --- Planches du logo ---
    // Une géométrie unique, déclinée sur plusieurs fonds et en trois tailles.
    private static string GenererLogo(string dossier)
    {
        Directory.CreateDirectory(dossier);
        var compteRendu = new System.Text.StringBuilder();

        var cadreLogo = Geometry.Parse(
            "M32,5 C21,5 13,11 11,23 C10,32 12,42 16,51 C18,56 20,60 23,60 C26,60 26,53 27,47 C28,42 29,40 32,40 C35,40 36,42 37,47 C38,53 38,60 41,60 C44,60 46,56 48,51 C52,42 54,32 53,23 C51,11 43,5 32,5 Z");

        var nuit = (Color)ColorConverter.ConvertFromString("#12141F");
        var or = (Color)ColorConverter.ConvertFromString("#C6A15B");
        var papier = (Color)ColorConverter.ConvertFromString("#FBF9F5");

        // (nom, fond, trait, contour : null = aucun, pastille ronde ou carré)
        var planches = new (string Nom, Color? Fond, Color Trait, Color? Creux, bool Pastille)[]
        {
            ("profil-fond-nuit", nuit, or, null, true),
            ("profil-fond-ivoire", papier, nuit, or, true),
            ("profil-fond-or", or, nuit, null, true),
            ("carre-fond-nuit", nuit, or, null, false),
            ("transparent-or", null, or, null, false),
            ("transparent-nuit", null, nuit, null, false),
        };

        // Sizes form the outer loop, so the report lists all six styles at 512 pixels, then at
        // 1024, then at 2048.
        foreach (var taille in new[] { 512, 1024, 2048 })
        foreach (var p in planches)
        {
            var dv = new DrawingVisual();
            using (var ct = dv.RenderOpen())
            {
                var page = new Rect(0, 0, taille, taille);
                // A null background leaves the bitmap transparent; otherwise Pastille picks a full
                // circle or a full square.
                if (p.Fond is { } fond)
                {
                    var brosse = new SolidColorBrush(fond);
                    if (p.Pastille)
                    {
                        ct.DrawEllipse(brosse, null, new Point(taille / 2.0, taille / 2.0), taille / 2.0, taille / 2.0);
                    }
                    else
                    {
                        ct.DrawRectangle(brosse, null, page);
                    }
                }

                // Logo centré, à 52 % de la planche.
                var cote = taille * 0.52;
                var bbox = cadreLogo.Bounds;
                var facteur = Math.Min(cote / bbox.Width, cote / bbox.Height);
                var domaine = new TransformGroup();
                // The transforms apply in order: move the outline's bounding-box centre to the
                // origin, scale it, then move it to the board centre.
                domaine.Children.Add(new TranslateTransform(-bbox.X - bbox.Width / 2.0, -bbox.Y - bbox.Height / 2.0));
                domaine.Children.Add(new ScaleTransform(facteur, facteur));
                domaine.Children.Add(new TranslateTransform(taille / 2.0, taille / 2.0));
                ct.PushTransform(domaine);
                // The optional outline pen is drawn inside the pushed transform, so its 1.6
                // thickness is scaled together with the shape.
                var stylo = p.Creux is { } creux ? new Pen(new SolidColorBrush(creux), 1.6) : null;
                ct.DrawGeometry(new SolidColorBrush(p.Trait), stylo, cadreLogo);

                ct.Pop();
            }

            // At 96 dpi one drawing unit is one pixel, and Pbgra32 keeps the alpha channel the
            // transparent styles need.
            var rendu = new RenderTargetBitmap(taille, taille, 96, 96, PixelFormats.Pbgra32);
            rendu.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rendu));
            var chemin = Path.Combine(dossier, $"dalbedor-{p.Nom}-{taille}.png");
            using (var flux = File.Create(chemin)) enc.Save(flux);
            compteRendu.AppendLine($"OK  {Path.GetFileName(chemin)}  ({new FileInfo(chemin).Length / 1024} Ko)");
        }

        return compteRendu.ToString();
    }

    /// <summary>Base de données provisoire d'un poste assistant, à supprimer à la fermeture.</summary>
    private void SupprimerBaseALaFermeture(ConfigServeur config, string aSupprimer)
    {
        // The deletion is tied to the Exit event, so it runs however the application ends
        // normally; failures are ignored.
        Exit += (_, _) =>
        {
            try { config.SupprimerBase(aSupprimer); }
            catch { }
        };
    }

    /// <summary>Connexion au serveur du cabinet, hors du fil de l'interface.</summary>
    private static Task<(IssueConnexion, string, bool)> JoindreServeurAsync(ConfigServeur config)
        => Task.Run(() => ConnexionServeur.Joindre(config));

    /// <summary>Génère chaque document PDF ; une ligne « nom|résultat » par document.</summary>
    private static string TesterPdf(PdfService pdf, int idDevis, int idOrdo, int idPat)
    {
        var lignes = new StringBuilder();
        // Each document is generated on its own; an exception becomes a "name|ERR:message" line
        // and the remaining documents are still tried.
        void Tester(string nom, Func<string> action)
        {
            try
            {
                lignes.AppendLine(nom + "|" + action());
            }
            catch (Exception ex)
            {
                lignes.AppendLine(nom + "|ERR:" + ex.Message);
            }
        }

        Tester("Devis", () => pdf.GenererDevis(idDevis));
        Tester("Ordonnance", () => pdf.GenererOrdonnance(idOrdo));
        Tester("Fiche patient", () => pdf.GenererFichePatient(idPat));
        Tester("Feuille de soins", () => pdf.GenererFeuilleSoins(idPat));
        // The certificate is generated with fixed sample arguments.
        Tester("Certificat", () => pdf.GenererCertificat(idPat, "arret", 3, "Extraction dentaire"));
        return lignes.ToString();
    }

    /// <summary>Sorties de stock simultanées sur un même article (25 par tâche), puis décompte concurrent d'un même devis.</summary>
    private static (int Reussies, int Erreurs, string? PremiereErreur, int Decomptes) TesterStockConcurrent(
        StockService stock, int idArticle, int idDevis, int taches)
    {
        // Counters are shared by parallel iterations and updated only through Interlocked calls.
        int reussies = 0, erreurs = 0, decomptes = 0;
        string? premiereErreur = null;

        Parallel.For(0, taches, _ =>
        {
            // Each parallel iteration makes 25 exits of one unit, so taches = 4 gives 100 attempts
            // in total.
            for (var i = 0; i < 25; i++)
            {
                try
                {
                    if (stock.Mouvement(idArticle, TypeMouvement.Sortie, 1m, null).Effectue)
                        Interlocked.Increment(ref reussies);
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref erreurs);
                    // Only the first error is kept: CompareExchange stores a value only while the
                    // field is still null.
                    Interlocked.CompareExchange(ref premiereErreur, ex.GetType().Name + " : " + (ex.InnerException?.Message ?? ex.Message), null);
                }
            }
        });

        // Second phase: taches concurrent countdowns of the same quote; decomptes counts those
        // reporting Effectue, and exceptions are ignored here.
        Parallel.For(0, taches, _ =>
        {
            try
            {
                if (stock.DecompterDevis(idDevis).Effectue)
                    Interlocked.Increment(ref decomptes);
            }
            catch { }
        });

        return (reussies, erreurs, premiereErreur, decomptes);
    }

    /// <summary>Sécurité du poste et de l'appairage : compte dédié, chiffrement, licence épinglée, demandes d'accès.</summary>
    private static void TesterAppairage(StringBuilder sb, ConfigServeur pilote, VerdictLicence v, string licence, DateTime maintenant,
        IDbContextFactory<DalbeDorDbContext> fabPilote, ClientAppairage clientB, AnnonceCabinet annonce, string dossier)
    {
        // Filled by the "Réception de l'accès" check; if that check fails it stays null and the
        // later "Poste B" checks run without a configuration.
        ConfigServeur configB = null!;

        void Ligne(string s) => sb.AppendLine(s);

        void Tester(string nom, Func<string> action)
        {
            try
            {
                // Names are padded to 46 characters so the verdicts line up in the report.
                Ligne($"  {nom,-46} {action()}");
            }
            catch (Exception ex)
            {
                Ligne($"  {nom,-46} ERR: {ex.GetType().Name} {ex.Message}");
            }
        }

        // Verification code of the most recent pending request for that machine, as the manager
        // would see it; null when none is pending.
        string? CodeGerant(string machine)
        {
            using var ctx = fabPilote.CreateDbContext();
            return ctx.DemandesAcces
                .Where(d => d.IdPoste == machine && d.Statut == StatutDemandeAcces.EnAttente)
                .OrderByDescending(d => d.Id)
                .Select(d => d.CodeVerification)
                .FirstOrDefault();
        }

        // Opens the requests window off-screen and selects the request of that machine; First
        // throws when the machine has no request, which the calling check reports as ERR.
        DemandesAccesWindow OuvrirSurDemande(string machine)
        {
            var fenetre = new DemandesAccesWindow(fabPilote, null) { Left = -4000, Top = -4000, ShowInTaskbar = false };
            fenetre.Show();
            fenetre.Dispatcher.Invoke(() => { }, DispatcherPriority.Loaded);
            var liste = (ListBox)fenetre.FindName("LstDemandes");
            liste.SelectedItem = liste.Items.Cast<DemandeAcces>().First(d => d.IdPoste == machine);
            fenetre.Dispatcher.Invoke(() => { }, DispatcherPriority.Loaded);
            return fenetre;
        }

        Tester("Compte dédié au poste", () =>
            Verdict(pilote.Utilisateur.StartsWith("poste_"), "ECHEC") + " (" + pilote.Utilisateur + ")");

        Tester("Mot de passe protégé dans la configuration", () =>
        {
            using var json = JsonDocument.Parse(File.ReadAllText(Chemins.ConfigPoste));
            return Verdict(!(json.RootElement.TryGetProperty("MotDePasse", out var mdp) && mdp.ValueKind == JsonValueKind.String)
                && pilote.MotDePasseProtege != null, "ECHEC");
        });

        Tester("Empreinte TLS du serveur épinglée", () =>
            Verdict(!string.IsNullOrEmpty(pilote.EmpreinteTls), "ECHEC"));

        Tester("Connexion chiffrée (SSL)", () =>
            Verdict(Scalaire(pilote, "SELECT ssl FROM pg_stat_ssl WHERE pid = pg_backend_pid()") is true, "ECHEC"));

        Tester("Licence d'essai liée au PC principal", () =>
            Verdict(v.Valide && v.Mode == "essai" && v.Pilote == EmpreinteMateriel.MachineId, "ECHEC")
            + $" ({v.Etat}, {v.JoursRestants} j, {v.PostesAutorises} postes)");

        Tester("Licence falsifiée refusée", () =>
        {
            // The "debut=" line is moved one year ahead while the signature stays unchanged, so
            // verification must refuse the license.
            var falsifiee = licence.Split('\n')
                .Select(l => l.StartsWith("debut=") ? "debut=" + maintenant.AddYears(1).Ticks : l);
            var verdict = Licence.Verifier(string.Join("\n", falsifiee), maintenant, null, null);
            return Verdict(!verdict.Valide, "ECHEC") + " — " + verdict.Motif;
        });

        Tester("Licence signée non modifiable", () =>
            Verdict(Refusee(pilote, "UPDATE \"Cabinet\" SET \"LicenceSignee\" = 'x'"), "ECHEC"));

        Tester("Découverte du cabinet sur le réseau", () =>
        {
            // Discovery is sent only to the loopback address and must get exactly one answer
            // naming this cabinet.
            var reponses = Decouverte.Chercher(TimeSpan.FromSeconds(2), null, new[] { IPAddress.Loopback });
            return Verdict(reponses.Count == 1 && reponses[0].Cabinet == pilote.CabinetId, "ECHEC")
                + $" ({reponses.Count} réponse(s))";
        });

        Tester("Demande d'accès du poste B", () =>
        {
            var reponse = clientB.Demander("Poste B", 2);
            var code = CodeGerant("DF-TESTB-2222-AAAA");
            var ok = reponse.Etat == "attente" && clientB.CodeVerification?.Length == 6 && code == clientB.CodeVerification;
            return Verdict(ok, "ECHEC") + $" (poste {clientB.CodeVerification}, gérant {code})";
        });

        Tester("Cabinet usurpé : codes différents", () =>
        {
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            // A copy of the announcement with another public key; the checks pass only if the
            // victim's code differs from the manager's, showing the mismatch would be visible.
            var usurpee = annonce with { Cle = Appairage.ClePublique(ecdh) };
            usurpee.Ip = annonce.Ip;
            var victime = new ClientAppairage("DF-TESTF-2222-AAAA", Path.Combine(dossier, "victime.key")) { Cabinet = usurpee };
            var reponse = victime.Demander("Victime", 2);
            var code = CodeGerant("DF-TESTF-2222-AAAA");
            return Verdict(reponse.Etat == "attente" && code != null && victime.CodeVerification != code, "ECHEC")
                + $" (poste {victime.CodeVerification}, gérant {code})";
        });

        Tester("Demande remplacée par un intrus refusée", () =>
        {
            // A real workstation asks first, then an intruder sends a request for the same machine
            // id with its own key; granting must fail and the intruder must not see an access
            // granted.
            new ClientAppairage("DF-TESTR-2222-AAAA", Path.Combine(dossier, "reel.key")) { Cabinet = annonce }.Demander("Poste réel", 2);
            var fenetre = OuvrirSurDemande("DF-TESTR-2222-AAAA");
            var intrus = new ClientAppairage("DF-TESTR-2222-AAAA", Path.Combine(dossier, "intrus-r.key")) { Cabinet = annonce };
            intrus.Demander("Poste réel", 0);
            ((TextBox)fenetre.FindName("TxtIdentifiant")).Text = "Intrus " + DateTime.Now.Ticks % 10000;
            ((TextBox)fenetre.FindName("TxtPin")).Text = "8642";
            var (accorde, message) = fenetre.AccorderAcces();
            fenetre.Close();
            var intrusAccepte = intrus.Etat().Etat == "accordee";
            return Verdict(!accorde && !intrusAccepte, "ECHEC") + " — " + message.Split('\n')[0];
        });

        // A client with an unknown key asking about an existing machine id must get the state
        // "inconnue".
        Tester("Clé inconnue : demande ignorée", () =>
            Verdict(new ClientAppairage("DF-TESTB-2222-AAAA", Path.Combine(dossier, "intrus.key")) { Cabinet = annonce }.Etat().Etat == "inconnue", "ECHEC"));

        Tester("Accès accordé par le gérant", () =>
        {
            var fenetre = OuvrirSurDemande("DF-TESTB-2222-AAAA");
            // Spaces are removed from the code shown to the manager before comparing it with the
            // one the workstation computed.
            var codeAffiche = ((TextBlock)fenetre.FindName("TxtCodeVerification")).Text.Replace(" ", "");
            ((TextBox)fenetre.FindName("TxtIdentifiant")).Text = "Poste B";
            ((TextBox)fenetre.FindName("TxtPin")).Text = "5719";
            var (accorde, message) = fenetre.AccorderAcces();
            fenetre.Close();
            return Verdict(accorde && codeAffiche == clientB.CodeVerification, "ECHEC")
                + " (code affiché au gérant : " + codeAffiche + ") " + message.Split('\n')[0];
        });

        Tester("État stable entre deux lectures", () =>
        {
            var premiere = clientB.Etat();
            var seconde = clientB.Etat();
            return Verdict(premiere.Etat == "accordee" && premiere.Chiffre == seconde.Chiffre, "ECHEC");
        });

        // An acknowledgement carrying an arbitrary 32-byte proof must get an error and leave the
        // latest request for that machine in the Refusee state.
        Tester("Accusé de réception sans preuve refusé", () =>
        {
            var reponse = clientB.Envoyer(new RequeteServeur
            {
                Type = "recu",
                MachineId = "DF-TESTB-2222-AAAA",
                ClePoste = clientB.ClePublique,
                Horodatage = DateTime.UtcNow.Ticks,
                Preuve = Convert.ToBase64String(new byte[32])
            });
            using var ctx = fabPilote.CreateDbContext();
            var statut = ctx.DemandesAcces
                .Where(x => x.IdPoste == "DF-TESTB-2222-AAAA")
                .OrderByDescending(x => x.Id)
                .Select(x => x.Statut)
                .First();
            return Verdict(reponse.Etat == "erreur" && statut == StatutDemandeAcces.Refusee, "ECHEC") + " (" + reponse.Motif + ")";
        });

        Tester("Réception de l'accès par le poste B", () =>
        {
            var reponse = clientB.Etat();
            // Only the client holding the right key may decode the answer; an intruder's Recevoir
            // must throw, and the real client then confirms reception.
            var (config, identifiant, pin) = clientB.Recevoir(reponse);
            configB = config;
            var intrus = new ClientAppairage("DF-TESTB-2222-AAAA", Path.Combine(dossier, "intrus.key")) { Cabinet = annonce };
            var intrusRecoit = true;
            try
            {
                intrus.Recevoir(reponse);
            }
            catch
            {
                intrusRecoit = false;
            }
            var confirmation = clientB.Confirmer();
            var resultat = Verdict(reponse.Etat == "accordee" && identifiant == "Poste B" && pin == "5719" && !intrusRecoit
                && confirmation.Etat == "ok" && !string.IsNullOrEmpty(config.ClePilote), "ECHEC");
            return resultat + $" (compte {config.Utilisateur}, clé du PC principal épinglée : {(!string.IsNullOrEmpty(config.ClePilote) ? "oui" : "NON")})";
        });

        Tester("Secrets effacés après confirmation", () =>
        {
            using var ctx = fabPilote.CreateDbContext();
            var demande = ctx.DemandesAcces
                .Where(x => x.IdPoste == "DF-TESTB-2222-AAAA")
                .OrderByDescending(x => x.Id)
                .First();
            // After confirmation the request must be Confirmee with the temporary PIN and the
            // encrypted access both cleared.
            return Verdict(demande.Statut == StatutDemandeAcces.Confirmee && demande.PinProvisoire == null && demande.AccesChiffre == null, "ECHEC");
        });

        Tester("Demandes répétées bloquées", () =>
        {
            var insistant = new ClientAppairage("DF-TESTI-3333-AAAA", Path.Combine(dossier, "insistant.key")) { Cabinet = annonce };
            ReponseServeur? reponse = null;
            var engages = 0;
            // Seven requests from one machine, each with a fresh commitment; the check passes only
            // if exactly five are accepted and the last answer is an error mentioning repeated
            // requests.
            for (var i = 0; i < 7; i++)
            {
                reponse = insistant.Envoyer(new RequeteServeur
                {
                    Type = "appairer",
                    MachineId = insistant.MachineId,
                    NomPc = "Insistant",
                    Demandeur = "Insistant",
                    Role = 0,
                    ClePoste = insistant.ClePublique,
                    Engagement = Appairage.Engagement(insistant.ClePublique, Appairage.NouvelAlea())
                });
                if (reponse.Etat == "engage") engages++;
            }
            var bloque = engages == 5 && reponse?.Etat == "erreur" && (reponse.Motif ?? "").Contains("répétées");
            return Verdict(bloque, "ECHEC") + $" ({engages} engagement(s) acceptés sur 7)";
        });

        Tester("Licence d'une autre clé refusée", () =>
        {
            using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A license composed with a freshly generated key verifies without pinning but must
            // fail once pinned to the main PC's key and id.
            var forgee = Licence.Composer("essai", null, pilote.PiloteId ?? "DF-X", pilote.CabinetId ?? "x", "127.0.0.1",
                DateTime.UtcNow.Ticks, DateTime.UtcNow.Ticks, cle);
            var sansEpinglage = Licence.Verifier(forgee, DateTime.UtcNow, null, null);
            var epinglee = Licence.Verifier(forgee, DateTime.UtcNow, pilote.ClePilote, pilote.PiloteId);
            return Verdict(sansEpinglage.Valide && !epinglee.Valide, "ECHEC") + " — " + epinglee.Motif;
        });

        Tester("Poste B : connexion chiffrée (SSL)", () =>
            Verdict(Scalaire(configB, "SELECT ssl FROM pg_stat_ssl WHERE pid = pg_backend_pid()") is true, "ECHEC"));

        Tester("Poste B : lecture des patients", () =>
            Verdict(Convert.ToInt64(Scalaire(configB, "SELECT count(*) FROM \"Patients\"")) > 0, "ECHEC"));

        Tester("Poste B : licence non modifiable", () =>
            Verdict(Refusee(configB, "UPDATE \"Cabinet\" SET \"LicenceSignee\" = NULL"), "ECHEC"));

        Tester("Poste B : ajout de poste refusé", () =>
            Verdict(Refusee(configB, "INSERT INTO \"Postes\" (\"MachineId\",\"NomPc\",\"Compte\",\"PremierTicks\",\"DernierContactTicks\",\"Retire\") VALUES ('DF-X','x','x',0,0,false)"), "ECHEC"));

        Tester("Poste B : premier contact non modifiable", () =>
            Verdict(Refusee(configB, "UPDATE \"Postes\" SET \"PremierTicks\" = 0"), "ECHEC"));

        Tester("Poste B : dernier contact non modifiable", () =>
            Verdict(Refusee(configB, "UPDATE \"Postes\" SET \"DernierContactTicks\" = 0"), "ECHEC"));

        Tester("Poste B : présence signalée", () =>
        {
            using var source = configB.CreerSource(null);
            using var connexion = source.OpenConnection();
            using var commande = connexion.CreateCommand();
            commande.CommandText = "SELECT present, rang FROM dalbedor_presence()";
            using var lecteur = commande.ExecuteReader();
            lecteur.Read();
            // The presence function must report the workstation as present with a rank of zero or
            // more.
            return Verdict(lecteur.GetBoolean(0) && lecteur.GetInt32(1) >= 0, "ECHEC") + $" (rang {lecteur.GetInt32(1)})";
        });

        Tester("Poste B : historique des migrations protégé", () =>
            Verdict(Refusee(configB, "DELETE FROM \"__EFMigrationsHistory\""), "ECHEC"));
    }

    /// <summary>Nom du cabinet enregistré dans les paramètres, sinon celui du logiciel.</summary>
    private string NomCabinet => Services?.GetService<ParametresService>()?.Courant.NomCabinet is { Length: > 0 } nom ? nom : "DalbeDor";

    /// <summary>Fin du programme avec ce code de sortie (contrôleur d'automatisation).</summary>
    private void CodeFin(int code) => Shutdown(code);

    /// <summary>Ramène au premier plan la fenêtre de l'instance déjà ouverte.</summary>
    private static void ActiverInstanceExistante()
    {
        var moi = System.Diagnostics.Process.GetCurrentProcess();
        // Every other process with the same name and a main window is restored, then brought to
        // the foreground.
        foreach (var autre in System.Diagnostics.Process.GetProcessesByName(moi.ProcessName).Where(p => p.Id != moi.Id))
            if (autre.MainWindowHandle != IntPtr.Zero)
            {
                ShowWindow(autre.MainWindowHandle, 9); // SW_RESTORE
                SetForegroundWindow(autre.MainWindowHandle);
            }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr fenetre);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr fenetre, int commande);

    /// <summary>Contrôleur d'automatisation : une base jetable (df_test_…) sur le serveur local, créée avec la
    /// configuration d'administration du PC principal et supprimée à la fermeture ; null sans cette configuration.</summary>
    private IDbContextFactory<DalbeDorDbContext>? PreparerBaseJetable()
    {
        // Reads the administration configuration explicitly; without it the method returns null
        // and the caller exits with code 2.
        var admin = ConfigServeur.Charger(new[] { "--config", Chemins.ConfigAdmin });
        if (admin is null) return null;
        _baseJetable = admin.CreerBaseJetable("controle");
        // Deletion is registered before Base is switched, so the disposable database is dropped at
        // exit even if building the container below fails.
        SupprimerBaseALaFermeture(admin, _baseJetable);
        admin.Base = _baseJetable;
        _configServeur = admin;
        // The container is built on the administration account pointing at the disposable
        // database, not on the cabinet's real database.
        _services = Composition.Construire(admin);
        return _services.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>();
    }

    /// <summary>
    /// Used as the title of startup message boxes.
    /// </summary>
    public string Nom => NomCabinet;

    /// <summary>
    /// Set to true when an error during startup closes every window before the application exits.
    /// </summary>
    public bool _arretEnCours;

    public App() { }
}
