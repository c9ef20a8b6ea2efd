/*
 * Runs each automation argument in turn against the scratch database. Each test returns a text
 * report, and an exception becomes an "ERR:" line instead of stopping the run. All reports are
 * gathered into controle/rapport.txt, and the process exit code is derived from failure markers
 * found in that text. Ports are shifted before any test so that the pairing test's server process
 * receives the same offset. Services come from the application's already-built container.
 */
using System.IO;
using System.Net;
using System.Text;
using DalbeDor.App.Services;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DalbeDor.App;

public partial class App
{
    /// <summary>
    /// Contrôleur d'automatisation (arguments --test-pdf, --test-stock, --test-appairage, --test-captures,
    /// --test-logo, --test-couverture) : chaque contrôle tourne sur la base jetable, son compte rendu
    /// s'écrit dans « controle/rapport.txt » du dossier local, et le code de sortie dit s'il a réussi.
    /// </summary>
    private sealed class TestController
    {
        private readonly IDbContextFactory<DalbeDorDbContext> _factory;
        private readonly string[] _args;
        private readonly App _app = (App)Current;

        public TestController(IDbContextFactory<DalbeDorDbContext> factory, string[] args)
        {
            _factory = factory;
            _args = args;
        }

        public void Executer()
        {
            // This must run first. Appairage later forwards Ports.Decalage to the server process,
            // so both sides use the same shifted ports.
            Ports.DecalerPourTests(Environment.GetCommandLineArgs());
            var dossier = Path.Combine(Chemins.Data, "controle");
            Directory.CreateDirectory(dossier);
            var rapport = new StringBuilder();
            foreach (var arg in _args)
            {
                string compteRendu;
                try
                {
                    // Matching is case-insensitive. An unrecognised argument yields "KO argument
                    // inconnu", whose "KO " marker makes the whole run fail.
                    compteRendu = arg.ToLowerInvariant() switch
                    {
                        "--test-pdf" => Pdf(),
                        "--test-stock" => Stock(),
                        "--test-appairage" => Appairage(Path.Combine(dossier, "appairage")),
                        "--test-captures" => _app.CapturerEcrans(Path.Combine(dossier, "captures")),
                        "--test-logo" => GenererLogo(Path.Combine(dossier, "logo")),
                        "--test-couverture" => GenererCouverture(dossier),
                        _ => "KO argument inconnu",
                    };
                }
                catch (Exception ex) { compteRendu = "ERR: " + ex.GetType().Name + " " + ex.Message; }
                // Each block starts with "== " and the argument, followed by its report with
                // trailing whitespace removed.
                rapport.AppendLine("== " + arg).AppendLine(compteRendu.TrimEnd());
            }
            var texte = rapport.ToString();
            File.WriteAllText(Path.Combine(dossier, "rapport.txt"), texte);
            // A marker anywhere in the report fails the run. For example, one "ERR: IOException …"
            // line among passing tests still gives exit code 3; with no marker the code is 0.
            _app.CodeFin(System.Text.RegularExpressions.Regex.IsMatch(texte, @"ECHEC|ERR|KO ") ? 3 : 0);
        }

        /// <summary>
        /// Requires the application's container to be built already; an unregistered type throws.
        /// </summary>
        private T Service<T>() where T : notnull => _app._services!.GetRequiredService<T>();

        /// <summary>Chaque document PDF, sur un patient, un devis et une ordonnance créés pour l'occasion.</summary>
        private string Pdf()
        {
            using var db = _factory.CreateDbContext();
            var patient = new Patient { Nom = "Contrôle", Prenom = "Pdf", DateNaissance = new DateTime(1980, 5, 1) };
            db.Patients.Add(patient);
            // The patient is saved first so that its generated Id exists before the quote and
            // prescription reference it.
            db.SaveChanges();
            var devis = new Devis { PatientId = patient.Id, DateCreation = DateTime.Now,
                Lignes = { new LigneDevis { Libelle = "Détartrage", Quantite = 1, PrixUnitaire = 3000 } } };
            var ordonnance = new Ordonnance { PatientId = patient.Id, Date = DateTime.Now,
                Lignes = { new LigneOrdonnance { Medicament = "Paracétamol 1 g", Posologie = "1 comprimé si douleur", Duree = "3 jours" } } };
            db.AddRange(devis, ordonnance);
            db.SaveChanges();
            return TesterPdf(Service<PdfService>(), devis.Id, ordonnance.Id, patient.Id);
        }

        /// <summary>Sorties concurrentes sur un article de 50 unités (4 × 25 demandées), puis décompte concurrent d'un devis.</summary>
        private string Stock()
        {
            using var db = _factory.CreateDbContext();
            var article = new Article { Nom = "Gants (contrôle)", QuantiteStock = 50 };
            var acte = new Acte { Libelle = "Acte de contrôle " + DateTime.Now.Ticks, Tarif = 1000 };
            var patient = new Patient { Nom = "Contrôle", Prenom = "Stock" };
            db.AddRange(article, acte, patient);
            db.SaveChanges();
            // One unit of the article per act. Deducting stock for the accepted quote therefore
            // consumes exactly one glove.
            db.KitsActe.Add(new KitActe { ActeId = acte.Id, ArticleId = article.Id, Quantite = 1 });
            var devis = new Devis { PatientId = patient.Id, DateCreation = DateTime.Now, Statut = StatutDevis.Accepte,
                Lignes = { new LigneDevis { ActeId = acte.Id, Libelle = acte.Libelle, Quantite = 1, PrixUnitaire = 1000 } } };
            db.Devis.Add(devis);
            db.SaveChanges();
            // Four concurrent workers each request 25 units, which makes 100 requests against a
            // stock of 50.
            var (reussies, erreurs, premiere, decomptes) = TesterStockConcurrent(Service<StockService>(), article.Id, devis.Id, 4);
            // The test passes only if exactly the 50 available units leave stock, nothing errors,
            // and the quote is deducted once despite the concurrent attempts.
            var ok = reussies == 50 && erreurs == 0 && decomptes == 1;
            return Verdict(ok) + $" ({reussies} sorties, {erreurs} erreur(s), {decomptes} décompte(s)){(premiere is null ? "" : " — " + premiere)}";
        }

        /// <summary>
        /// Appairage de bout en bout : le service du PC principal (DalbeDor.Serveur, à côté de l'application)
        /// est lancé sur la base jetable avec les mêmes ports décalés ; un poste A est appairé par le chemin
        /// normal, puis viennent les contrôles de sécurité du poste B.
        /// </summary>
        private string Appairage(string dossier)
        {
            Directory.CreateDirectory(dossier);
            // The server receives this same folder through --racine; the wait below watches
            // Chemins.ConfigPoste for the file the server writes.
            Chemins.Racine = dossier;
            var admin = _app._configServeur!;
            // The password is taken from the admin connection string; an absent password is passed
            // as an empty string.
            var acces = new Npgsql.NpgsqlConnectionStringBuilder(admin.Chaine());
            var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DalbeDor.Serveur.exe" : "DalbeDor.Serveur");
            using var serveur = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                ArgumentList = { "--hote", admin.Hote, "--port", admin.Port.ToString(), "--utilisateur", admin.Utilisateur,
                    "--mot-de-passe", acces.Password ?? "", "--base", admin.Base, "--racine", dossier,
                    "--decalage-ports", Ports.Decalage.ToString() },
            }) ?? throw new InvalidOperationException("DalbeDor.Serveur introuvable.");
            // The server process is killed on every exit path. A failure to kill it, for example
            // because it has already exited, is ignored.
            try
            {
                // Polls every 500 ms for up to 90 seconds, and gives up early if the server
                // process has exited.
                for (var fin = DateTime.UtcNow.AddSeconds(90); !File.Exists(Chemins.ConfigPoste); Thread.Sleep(500))
                    if (DateTime.UtcNow > fin || serveur.HasExited) return "ECHEC le service du PC principal n'a pas démarré";
                Thread.Sleep(1000);
                // The pilot key and identity read here are the ones used to verify the licence
                // published in Cabinet.
                var pilote = ConfigServeur.Charger(new[] { "--config", Chemins.ConfigPoste })!;
                var (posteA, detail) = _app.AppairerPosteSimule("DF-TESTA-1111-AAAA", "Poste A", dossier, _factory);
                var sb = new StringBuilder("  Poste A appairé par la fenêtre du gérant : " + Verdict(posteA is not null) + " (" + detail + ")" + Environment.NewLine);
                // If no cabinet answers on loopback, First() throws and Executer reports the test
                // as "ERR:".
                var annonce = ClientAppairage.Chercher(new[] { IPAddress.Loopback }, 2).First();
                string licence;
                using (var db = _factory.CreateDbContext())
                    licence = db.Cabinet.Select(c => c.LicenceSignee).FirstOrDefault() ?? "";
                var maintenant = DateTime.UtcNow;
                var verdict = Licence.Verifier(licence, maintenant, pilote.ClePilote, pilote.PiloteId);
                // Workstation B has its own identity and key file and is pointed at the announced
                // cabinet without going through the manager's pairing.
                var clientB = new ClientAppairage("DF-TESTB-2222-AAAA", Path.Combine(dossier, "b.key")) { Cabinet = annonce };
                TesterAppairage(sb, pilote, verdict, licence, maintenant, _factory, clientB, annonce, dossier);
                return sb.ToString();
            }
            finally { try { serveur.Kill(); } catch { } }
        }
    }
}
