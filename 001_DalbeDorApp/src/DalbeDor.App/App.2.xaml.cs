using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalbeDor.App.Services;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace DalbeDor.App;

/// <summary>Application DalbeDor — services, thème, démarrage.</summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? _services;
    private MainWindow? _window;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Une erreur non interceptée ne doit jamais tuer l'appli en silence :
        // hors démarrage (fermeture, action d'un bouton), l'utilisateur poursuit
        // son travail — l'erreur est signalée pour recevoir le support.
        DispatcherUnhandledException += (_, ex) =>
        {
            ex.Handled = true;
            if (!_demarrageTermine)
            {
                // Pendant le démarrage, toutes les fenêtres déjà ouvertes sont fermées avant l'arrêt.
                _arretEnCours = true;
                foreach (var w in Windows.OfType<Window>().ToList())
                {
                    try { w.Close(); } catch { }
                }
                SignalerErreur(ex.Exception);
                Shutdown(5);
                return;
            }
            SignalerErreur(ex.Exception);
        };

        var testsSeulement = e.Args
                .Where(a => a.StartsWith("--test", StringComparison.OrdinalIgnoreCase))
                .ToArray();

        // Une seule instance : la même machine ouvre une copie de plus (raccourci,
        // relance) → la fenêtre existante passe au premier plan et la nouvelle se
        // ferme.
        if (testsSeulement.Length == 0 && !Storage.StorageSingleInstance.Acquire(DalbeDor.Commun.Chemins.InstanceApp, ActiverInstance))
        {
            Shutdown(0);
            return;
        }

        try
        {
            IDbContextFactory<DalbeDorDbContext> factory = new DalbeDorDbContextFactory();
            if (testsSeulement.Length > 0)
            {
                // Contrôleur d'automatisation : réservé au mode mono-PC.
                if (ConfigPoste.Charger() != null) { CodeFin(1); return; }
                await Task.Run(() => PreparerBase(factory));
                new TestController(factory, testsSeulement).Executer();
                return;
            }

            IDbContextFactory<DalbeDorDbContext> factoryLogin = new DalbeDorDbContextFactory { EnLogin = true };
            await Task.Run(() => PreparerBase(factory));
            var config = ConfigPoste.Charger();
            if (config is null)
            {
                // Premier lancement : quel poste cette machine sera-t-elle ?
                if (!InstallationPoste.ProposerRole()) { Shutdown(0); return; }
                if (InstallationPoste.RejoindreUnCabinetExistant()) { Shutdown(0); return; }
            }

            var lic = _services!.GetRequiredService<LicenseService>();
            lic.LicenceRevoquee += () => Dispatcher.BeginInvoke(() => LicenceDevenueInvalide(lic));

            var comptes = await Task.Run(() => LoginWindow.Comptes(factoryLogin));
            Window? fenetre = null;
            if (comptes.Any(u => u.Actif))
            {
                Session.EnCours = comptes.Count == 1 ? comptes[0] : await DireBonjour();
                fenetre = await LoginWindow.Authentifier(factoryLogin, Session.EnCours);
            }

            var window = fenetre as MainWindow ?? new MainWindow();
            _window = window;
            window.Show();
            _demarrageTermine = true;

            // Demandes d'accès des postes : le gérant voit chaque nouvelle demande dès son arrivée.
            var dejaVues = new HashSet<int>();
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
                    veilleDemandes.Interval = TimeSpan.FromSeconds(20);
                    var nouvelles = enAttente.Where(id => !dejaVues.Contains(id)).ToList();
                    if (nouvelles.Count == 0) return;
                    nouvelles.ForEach(id => dejaVues.Add(id));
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
        }
        catch (Exception ex)
        {
            var raison = ex is Storage.StorageSingleInstance.BaseVerrouilleeException ? ex.Message : $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
            File.WriteAllText(Path.Combine(Chemins.Data, "demarrage.log"), raison);
            var boutons = ex is Storage.StorageSingleInstance.BaseVerrouilleeException ? WpfMessageBoxButton.OK : WpfMessageBoxButton.YesNo;
            var reponse = WpfMessageBox.Show($"Le démarrage a échoué.\n\n{raison}", Nom,
                boutons, WpfMessageBoxImage.Error);
            if (reponse == WpfMessageBoxResult.No)
                Clipboard.SetText($"{raison}\n\nDiagnostic : {Path.Combine(Chemins.Data, "demarrage.log")}");
            Shutdown(1);
        }
    }

    /// <summary>Base de données provisoire d'un poste assistant, à supprimer à la fermeture.</summary>
    private void SupprimerBaseALaFermeture(ConfigServeur config, string aSupprimer)
    {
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
        Tester("Certificat", () => pdf.GenererCertificat(idPat, "arret", 3, "Extraction dentaire"));
        return lignes.ToString();
    }

    /// <summary>Sorties de stock simultanées sur un même article (25 par tâche), puis décompte concurrent d'un même devis.</summary>
    private static (int Reussies, int Erreurs, string? PremiereErreur, int Decomptes) TesterStockConcurrent(
        StockService stock, int idArticle, int idDevis, int taches)
    {
        int reussies = 0, erreurs = 0, decomptes = 0;
        string? premiereErreur = null;

        Parallel.For(0, taches, _ =>
        {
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
                    Interlocked.CompareExchange(ref premiereErreur, ex.GetType().Name + " : " + (ex.InnerException?.Message ?? ex.Message), null);
                }
            }
        });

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
        ConfigServeur configB = null!;

        void Ligne(string s) => sb.AppendLine(s);

        void Tester(string nom, Func<string> action)
        {
            try
            {
                Ligne($"  {nom,-46} {action()}");
            }
            catch (Exception ex)
            {
                Ligne($"  {nom,-46} ERR: {ex.GetType().Name} {ex.Message}");
            }
        }

        string? CodeGerant(string machine)
        {
            using var ctx = fabPilote.CreateDbContext();
            return ctx.DemandesAcces
                .Where(d => d.IdPoste == machine && d.Statut == StatutDemandeAcces.EnAttente)
                .OrderByDescending(d => d.Id)
                .Select(d => d.CodeVerification)
                .FirstOrDefault();
        }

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
            var falsifiee = licence.Split('\n')
                .Select(l => l.StartsWith("debut=") ? "debut=" + maintenant.AddYears(1).Ticks : l);
            var verdict = Licence.Verifier(string.Join("\n", falsifiee), maintenant, null, null);
            return Verdict(!verdict.Valide, "ECHEC") + " — " + verdict.Motif;
        });

        Tester("Licence signée non modifiable", () =>
            Verdict(Refusee(pilote, "UPDATE \"Cabinet\" SET \"LicenceSignee\" = 'x'"), "ECHEC"));

        Tester("Découverte du cabinet sur le réseau", () =>
        {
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

        Tester("Clé inconnue : demande ignorée", () =>
            Verdict(new ClientAppairage("DF-TESTB-2222-AAAA", Path.Combine(dossier, "intrus.key")) { Cabinet = annonce }.Etat().Etat == "inconnue", "ECHEC"));

        Tester("Accès accordé par le gérant", () =>
        {
            var fenetre = OuvrirSurDemande("DF-TESTB-2222-AAAA");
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
            return Verdict(demande.Statut == StatutDemandeAcces.Confirmee && demande.PinProvisoire == null && demande.AccesChiffre == null, "ECHEC");
        });

        Tester("Demandes répétées bloquées", () =>
        {
            var insistant = new ClientAppairage("DF-TESTI-3333-AAAA", Path.Combine(dossier, "insistant.key")) { Cabinet = annonce };
            ReponseServeur? reponse = null;
            var engages = 0;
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
            return Verdict(lecteur.GetBoolean(0) && lecteur.GetInt32(1) >= 0, "ECHEC") + $" (rang {lecteur.GetInt32(1)})";
        });

        Tester("Poste B : historique des migrations protégé", () =>
            Verdict(Refusee(configB, "DELETE FROM \"__EFMigrationsHistory\""), "ECHEC"));
    }

    public string Nom => NomCabinet;

    public bool _arretEnCours;

    private bool _demarrageTermine;

    public App() { }
}
