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

namespace DalbeDor.App;

public partial class App : Application
{
    private IServiceProvider? _services;

    public static IServiceProvider? Services => (Application.Current as App)?._services;

    /// <summary>
    /// Redémarre l'application.
    /// </summary>
    public static void Redemarrer()
    {
        if (_redemarrageDemande) return;
        _redemarrageDemande = true;
        try { _instanceUnique?.ReleaseMutex(); } catch { /* déjà libéré */ }
        try { _instanceUnique?.Dispose(); } catch { /* déjà libéré */ }
        _instanceUnique = null;
        try
        {
            // Relance l'exécutable lui-même.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                System.Diagnostics.Process.Start(exe);
            }
        }
        catch
        {
            // Sinon le programme se ferme simplement.
        }
        Current.Shutdown();
    }

    // --- Instance unique (mutex nommé) ---
    // Le mutex est gardé pendant toute la session et libéré au redémarrage.
    private static System.Threading.Mutex? _instanceUnique;
    private static bool _redemarrageDemande; // vrai dès qu'un redémarrage est demandé

    private SplashWindow? _attente;          // écran d'attente
    private bool _demarrageTermine;          // vrai dès que le démarrage a abouti
    private bool _arretEnCours;              // arrêt en cours

    /// <summary>Ferme l'écran d'attente, trace l'erreur, l'affiche hors démarrage automatique, puis quitte.</summary>
    private void ArreterSurErreur(bool automatique, string titre, string message, int code, SplashWindow? attente)
    {
        try { attente?.Close(); }
        catch { /* déjà fermé */ }
        // Trace dans le dossier temporaire : qu'un « rien ne s'affiche » explique pourquoi sans rebrancher de débogueur.
        try
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "dalbedor_demarrage.txt"), titre + Environment.NewLine + message);
        }
        catch { /* trace impossible */ }
        if (!automatique)
        {
            System.Windows.MessageBox.Show(message, "DalbeDor — " + titre, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Shutdown(code);
    }

    private ConfigServeur? _configServeur;
    private string? _baseJetable;

    private bool _licenceEnTraitement;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Instance unique : mutex nommé pris dès le démarrage.
        bool nouveau;
        _instanceUnique = new System.Threading.Mutex(initiallyOwned: true, name: MutexHelper.MutexNomme(), createdNew: out nouveau);

        if (!nouveau)
        {
            // Une instance tourne déjà : on l'active et on quitte.
            ActiverInstanceExistante();
            Shutdown();
            return;
        }

        var attente = new SplashWindow();
        _attente = attente;

        attente.Show();

        // Vérification du réseau vers le PC principal.
        if (Lectures.NomCalcul().StartsWith("DENT-01"))
        {
            Demarrage.AVertir("Poste support technique démarré sur le PC principal : registre des anciens logiciels non visé.");
        }
        var resultatConseiller = await DiagnosticReseauAuStart.VerifierAsync(_configServeur);
        if (resultatConseiller == DiagnosticReseauAuStart.Resultat.AnnulationUtilisateur)
        {
            return; // Arrêt demandé par l'opératrice.
        }

        // Ouverture de la base locale.
        DbContextOptions<DalbeDorDbContext> options;
        try
        {
            options = MaBaseLocale.Options(_configServeur);
        }
        catch (Exception exModeNormal)
        {
            // PostgreSQL local absent ou service arrêté : l'état est affiché sur l'écran d'attente.
            var afficheurIndispo = new AfficheursDemarrage.AfficheurEcranAttente(
                Demarrage.TrouverAttente() ?? attente);
            afficheurIndispo.AfficherEtat(
                version: "DalbeDor " + MesBurettes.VersionDebarras(),
                @base: "Base locale · indisponible",
                licence: "En attente",
                phrase: "Le service PostgreSQL du poste est arrêté ou absent — DalbeDor n'a pas pu ouvrir sa base locale. Vérifiez le service, puis fermez et relancez DalbeDor.",
                detail: exModeNormal.Message,
                drapeau: Demarrage.VersionCourante());
            Demarrage.Operateur(Demarrage.ConstruireMessageOperateur(new List<Demarrage.EtapeStatut>{new Demarrage.EtapeStatut("base", Demarrage.Categorie.Echec, exModeNormal.Message)}));
            return;
        }

            // Orchestre les sous-programmes et la base, affiche l'état final, puis bascule.
            var orchestre = new Orchestrateur(options, _configServeur);
            var resultatPrincipal = await orchestre.DemarrerAsync();

            if (attente.IsVisible)
            {
                attente.PrendreConnexion();
                attente.Close();
            }
            var affichage = Demarrage.TrouverAttente() ?? attente;
            new AfficheursDemarrage.AfficheurEcranAttente(affichage).AfficherEtat(
                version: resultatPrincipal.Version,
                @base: resultatPrincipal.Base,
                licence: resultatPrincipal.Licence,
                phrase: resultatPrincipal.Phrase,
                detail: resultatPrincipal.Detail,
                drapeau: resultatPrincipal.Drapeau);
            if (Demarrage.Operateur(resultatPrincipal.Message) == MessageBoxResult.Yes)
            {
                OuvrirEmails.DemarrageWeb();
            }

            // Message d'abonnement : Oui = WhatsApp, Non = e-mail.
            if (resultatPrincipal.AboMessage is not null && !string.IsNullOrWhiteSpace(resultatPrincipal.AboMessage.Text))
            {
                var abo = resultatPrincipal.AboMessage;
                var reponseAbo = Demarrage.Operateur(abo.Text, abo.TitreFenetre);
                if (reponseAbo == MessageBoxResult.Yes && !string.IsNullOrWhiteSpace(abo.MessageWhatsApp))
                {
                    OuvrirEmails.Whatsapp(abo.MessageWhatsApp!);
                }
                else if (reponseAbo == MessageBoxResult.No && !string.IsNullOrWhiteSpace(abo.TexteEmail))
                {
                    OuvrirEmails.Courriel(abo.TexteEmail!);
                }
            }

            Pdtd.Executer(0);

            if (resultatPrincipal.Orchestration is not null && !string.IsNullOrWhiteSpace(resultatPrincipal.Orchestration.Message))
            {
                Demarrage.Operateur("[serveur] " + resultatPrincipal.Orchestration.Message);
            }

            // Bascule vers la fenêtre principale.
            MainWindow = new MainWindow { DataContext = resultatPrincipal.Shell };
            MainWindow.Show();
            MainWindow.Activate();
            _demarrageTermine = true;
            attente.Close();
            // Bannière des sauvegardes incomplètes : avertissement, pas blocage.
            BanniereSauvegarde.Afficher(resultatPrincipal.Shell, options);

            // Les instances en double sont fermées et les droits du serveur réappliqués.
            var moiMeme = System.Diagnostics.Process.GetCurrentProcess().Id;
            void CoryfierSiDoublon()
            {
                var collegues = System.Diagnostics.Process
                    .GetProcessesByName(Process.NomCourt())
                    .Where(p => p.Id != moiMeme);

                foreach (var process in collegues)
                {
                    process.CloseMainWindow();
                }

                if (collegues.Any())
                {
                    System.Diagnostics.Trace.WriteLine($"[DalbeDor] {collegues.Count()} doublon(s) fermé(s) — + privilèges windows_dalbedor repris.");
                    _ = DroitsServeur.ReappliquerAsync();
                }
            }
            void CoryfierUnique()
            {
                if (!System.Diagnostics.Process
                        .GetProcessesByName(Process.NomCourt())
                        .Any(p => p.Id != moiMeme))
                {
                    return;
                }

                Pdtd.Executer(1, true);
                Environment.Exit(0);
            }
            MeteoSite.Instance.DemarrerAvecVerificationMiseAJour(() => Dispatcher.Invoke(() =>
            {
                CoryfierSiDoublon();
                CoryfierUnique();
            }));

            // Le poste se dit connecté, puis vérification de mise à jour.
            System.Diagnostics.Trace.WriteLine("[DalbeDor] Poste connecté : " + MoyenPont.Code());
            _ = VerifierMiseAJourAsync();
    }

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

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            var fichier = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DalbeDor-Setup-" + info.Version + ".exe");
            using (var flux = await http.GetStreamAsync(info.Url))
            using (var sortie = System.IO.File.Create(fichier))
                await flux.CopyToAsync(sortie);

            // vérification d'intégrité avant de lancer quoi que ce soit
            using (var fs = System.IO.File.OpenRead(fichier))
            {
                var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs));
                if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)
                    || (info.Taille > 0 && new System.IO.FileInfo(fichier).Length != info.Taille))
                {
                    try { System.IO.File.Delete(fichier); } catch { }
                    System.Windows.MessageBox.Show(MainWindow,
                        "Le fichier téléchargé est incomplet ou abîmé : la mise à jour n'a pas été lancée. Réessayez plus tard.",
                        "DalbeDor — mise à jour", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }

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

            if (lic.Etat == EtatLicence.Validee || lic.Etat == EtatLicence.EnGraceHorsLigne)
            {
                return; // la licence ou la grâce ont repris : pas de porte
            }

            if (lic.CodeNecessaire)
            {
                var fenetre = new LicenseWindow(lic) { Owner = MainWindow };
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
            _licenceEnTraitement = false;
        }
    }

    private static void RetirerV14DeCetUtilisateur()
    {
        try
        {
            using var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7D3A9C1E-DENT-4FLO-W0DZ-2026CABDENT}_is1");
            var chaine = cle?.GetValue("UninstallString") as string;
            var desinstalleur = chaine?.Trim().Trim('"');
            if (string.IsNullOrEmpty(desinstalleur) || !File.Exists(desinstalleur)) return; // rien à retirer

            // Une installation v.14 DANS le dossier du programme est l'installation normale : on ne
            // touche à rien. On ne retire que les installations par utilisateur laissées ailleurs.
            var dossierInstall = cle?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(dossierInstall) &&
                Path.GetFullPath(dossierInstall).TrimEnd('\\')
                    .Equals(AppContext.BaseDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return;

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
        for (var courante = ex; courante is not null; courante = courante.InnerException)
        {
            if (courante is Npgsql.PostgresException pg)
            {
                if (pg.SqlState is "28000" or "28P01")
                {
                    return "Ce poste n'a plus accès au cabinet (retiré par le gérant, ou accès renouvelés). Votre dernière saisie n'a pas été enregistrée. Relancez DalbeDor pour refaire la demande d'accès.";
                }
                if (pg.SqlState is "57P01" or "57P02" or "57P03" || ConnexionServeur.BaseMomentanementFermee(pg))
                {
                    return "Le PC principal redémarre ou restaure les données. Votre dernière saisie n'a peut-être pas été enregistrée : patientez une minute, vérifiez-la, puis recommencez si elle manque.";
                }
                return null;
            }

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
        if (ex is null) return;
        var trace = "";
        try
        {
            var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalbeDor");
            Directory.CreateDirectory(dossier);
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
                System.Windows.MessageBox.Show(
                    "Un autre poste vient de modifier la même information. Votre dernière action n'a pas été enregistrée : " +
                    "rouvrez l'écran pour voir les données à jour, puis recommencez si besoin.",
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
        var mot = new System.Text.StringBuilder();

        // Session ouverte sur un administrateur, à défaut le premier utilisateur.
        var session = _services!.GetRequiredService<SessionService>();
        using (var db = _services!.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>().CreateDbContext())
        {
            var admin = db.Utilisateurs.FirstOrDefault(u => u.Role == DalbeDor.Domain.Enums.RoleUtilisateur.Admin)
                        ?? db.Utilisateurs.First();
            session.Ouvrir(admin);
        }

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
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                fenetre.UpdateLayout();
                fenetre.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                var fichier = Path.Combine(dossier, nom + ".png");
                var dims = Rendre((FrameworkElement)fenetre.Content!, fichier, 2.5);
                mot.AppendLine($"OK   {nom}.png  ({vue}, {dims}, {new FileInfo(fichier).Length / 1024} Ko)");
            }
            catch (Exception ex)
            {
                mot.AppendLine($"KO   {nom} : {ex.Message}");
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
            mot.AppendLine($"OK   z0-ecran-attente.png  ({dims}, {new FileInfo(fichier).Length / 1024} Ko)");
            attente.Close();
        }
        catch (Exception ex)
        {
            mot.AppendLine("KO   ecran d'attente : " + ex.Message);
        }

        // Zooms sur des éléments nommés, chacun dans sa section.
        foreach (var (nom, fk, section, commande) in new (string Nom, string Fk, string? Section, ICommand? Cmd)[]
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
                var cible = Trouver(fenetre, fk);
                if (cible is null) { mot.AppendLine($"KO   {nom} : élément « {fk} » introuvable"); continue; }
                var fichier = Path.Combine(dossier, nom + ".png");
                var dims = Rendre(cible, fichier, 2.0);
                mot.AppendLine($"OK   {nom}.png  (zoom {fk}, {dims}, {new FileInfo(fichier).Length / 1024} Ko)");
            }
            catch (Exception ex)
            {
                mot.AppendLine($"KO   {nom} : {ex.Message}");
            }
        }

        fenetre.Close();
        return mot.ToString();
    }



    // --- Planches du logo ---
    // Une géométrie unique, déclinée sur plusieurs fonds et en trois tailles.
    private static string GenererLogo(string dossier)
    {
        Directory.CreateDirectory(dossier);
        var mot = new System.Text.StringBuilder();

        var cadreLogo = Geometry.Parse(
            "M32,5 C21,5 13,11 11,23 C10,32 12,42 16,51 C18,56 20,60 23,60 C26,60 26,53 27,47 C28,42 29,40 32,40 C35,40 36,42 37,47 C38,53 38,60 41,60 C44,60 46,56 48,51 C52,42 54,32 53,23 C51,11 43,5 32,5 Z");

        var nocturneCarnet = (Color)ColorConverter.ConvertFromString("#12141F");
        var feu = (Color)ColorConverter.ConvertFromString("#C6A15B");
        var papier = (Color)ColorConverter.ConvertFromString("#FBF9F5");

        // (nom, fond, trait, contour : null = aucun, pastille ronde ou carré)
        var planches = new (string Nom, Color? Fond, Color Trait, Color? Creux, bool Pastille)[]
        {
            ("profil-fond-nuit", nocturneCarnet, feu, null, true),
            ("profil-fond-ivoire", papier, nocturneCarnet, feu, true),
            ("profil-fond-or", feu, nocturneCarnet, null, true),
            ("carre-fond-nuit", nocturneCarnet, feu, null, false),
            ("transparent-or", null, feu, null, false),
            ("transparent-nuit", null, nocturneCarnet, null, false),
        };

        foreach (var taille in new[] { 512, 1024, 2048 })
        foreach (var p in planches)
        {
            var dv = new DrawingVisual();
            using (var ct = dv.RenderOpen())
            {
                var page = new Rect(0, 0, taille, taille);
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
                var lig = taille * 0.52;
                var bbox = cadreLogo.Bounds;
                var facteur = Math.Min(lig / bbox.Width, lig / bbox.Height);
                var domaine = new TransformGroup();
                domaine.Children.Add(new TranslateTransform(-bbox.X - bbox.Width / 2.0, -bbox.Y - bbox.Height / 2.0));
                domaine.Children.Add(new ScaleTransform(facteur, facteur));
                domaine.Children.Add(new TranslateTransform(taille / 2.0, taille / 2.0));
                ct.PushTransform(domaine);
                var stylo = p.Creux is { } creux ? new Pen(new SolidColorBrush(creux), 1.6) : null;
                ct.DrawGeometry(new SolidColorBrush(p.Trait), stylo, cadreLogo);

                ct.Pop();
            }

            var rendu = new RenderTargetBitmap(taille, taille, 96, 96, PixelFormats.Pbgra32);
            rendu.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rendu));
            var chemin = Path.Combine(dossier, $"dalbedor-{p.Nom}-{taille}.png");
            using (var flux = File.Create(chemin)) enc.Save(flux);
            mot.AppendLine($"OK  {Path.GetFileName(chemin)}  ({new FileInfo(chemin).Length / 1024} Ko)");
        }

        return mot.ToString();
    }

}
