/*
 * Tests for the settings screen and the services behind it. They cover cabinet identity shared
 * through the database while per-machine values stay in the local JSON file, the practitioner
 * team, act kits, users with PINs, permissions, the action journal and its CSV export, workstation
 * presence, pg_restore-compatible backups, logo import, and deletion requests that a practitioner
 * files and a manager approves or refuses. xUnit creates one class instance per test, so each test
 * gets its own temporary folder, which Dispose deletes. Screens are built with an explicit
 * ParametresService bound to a file in that folder, so a test decides which local settings file a
 * workstation reads. Journal assertions go through Gerance, which returns actions oldest first.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Commun;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace DalbeDor.Tests.App;

public sealed class GestionParametresTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per instance holds the local settings files, CSV exports, backups
    /// and logo files.
    /// </summary>
    private readonly string _dossier = Directory.CreateTempSubdirectory("dalbedor-gestion-").FullName;
    /// <summary>
    /// The recursive delete also removes files the tests wrote into subfolders such as sauv and
    /// echec.
    /// </summary>
    public void Dispose() => Directory.Delete(_dossier, true);

    /// <summary>L'écran Paramètres d'un poste dont le fichier local parametres.json est imposé.</summary>
    private ParametresViewModel Ecran(BaseDeTest b, string fichier = "parametres.json") =>
        ActivatorUtilities.CreateInstance<ParametresViewModel>(b.Services, new ParametresService(b.Factory, Path.Combine(_dossier, fichier)));

    /// <summary>
    /// Reads from a new context, so the assertion sees what is stored rather than an instance the
    /// screen may still hold.
    /// </summary>
    private static Utilisateur Relire(BaseDeTest b, string nom) { using var db = b.Db(); return db.Utilisateurs.Single(u => u.Nom == nom); }

    /// <summary>
    /// The three fields are set before the command runs because AjouterUtilisateurCommand reads
    /// them.
    /// </summary>
    private static void Creer(ParametresViewModel vm, string nom, RoleUtilisateur role, string pin)
    {
        vm.NouvelUserNom = nom; vm.NouvelUserRole = role; vm.NouvelUserPin = pin;
        vm.AjouterUtilisateurCommand.Execute(null);
    }

    [Fact]
    public void Identite_du_cabinet_enregistree_pour_tous_les_postes_et_valeurs_locales_gardees()
    {
        using var b = new BaseDeTest("g_identite");
        // Two local files with different data folders stand for two workstations; both carry an
        // outdated cabinet name.
        File.WriteAllText(Path.Combine(_dossier, "a.json"), """{"NomCabinet":"Ancien","DossierDonnees":"D:\\v14"}""");
        File.WriteAllText(Path.Combine(_dossier, "b.json"), """{"NomCabinet":"Ancien","DossierDonnees":"E:\\v14"}""");
        b.Connecter();
        var vm = Ecran(b, "a.json");
        // The screen shows the database value, not the "Ancien" written in a.json, so the cabinet
        // identity comes from the shared base.
        Assert.Equal("Cabinet dentaire", vm.NomCabinet);
        vm.NomCabinet = "Cabinet El Amel"; vm.Adresse = "12 rue Didouche, Alger"; vm.Telephone = "021 00 00 00"; vm.Praticien = "Dr Benali";
        vm.EnregistrerCommand.Execute(null);
        Assert.StartsWith("✓", vm.Message);
        var local = JsonSerializer.Deserialize<Parametres>(File.ReadAllText(Path.Combine(_dossier, "a.json")))!;
        // Saving rewrites the local file with the new name but keeps this machine's own
        // DossierDonnees, D:\v14.
        Assert.Equal(("Cabinet El Amel", @"D:\v14"), (local.NomCabinet, local.DossierDonnees));
        // Un autre poste, que les PDF lisent par ParametresService.Courant.
        var autrePoste = new ParametresService(b.Factory, Path.Combine(_dossier, "b.json"));
        var vm2 = ActivatorUtilities.CreateInstance<ParametresViewModel>(b.Services, autrePoste);
        Assert.Equal(("Cabinet El Amel", "12 rue Didouche, Alger", "021 00 00 00", "Dr Benali"),
            (vm2.NomCabinet, vm2.Adresse, vm2.Telephone, vm2.Praticien));
        // Courant combines the shared identity from the base with b.json's own data folder,
        // E:\v14.
        Assert.Equal(("Cabinet El Amel", "Dr Benali", @"E:\v14"),
            (autrePoste.Courant.NomCabinet, autrePoste.Courant.Praticien, autrePoste.Courant.DossierDonnees));
        // Emptying the Cabinet table makes the next save fail on the database side.
        using (var db = b.Db()) { db.Cabinet.RemoveRange(db.Cabinet); db.SaveChanges(); }
        vm2.NomCabinet = "Perdu";
        vm2.EnregistrerCommand.Execute(null);
        Assert.StartsWith("⚠ Paramètres NON enregistrés", vm2.Message);
        // The failed save leaves b.json untouched, so the local file never holds a name the base
        // rejected.
        Assert.DoesNotContain("Perdu", File.ReadAllText(Path.Combine(_dossier, "b.json")));
    }

    [Fact]
    public void Equipe_praticien_ajoute_desactive_puis_reactive()
    {
        using var b = new BaseDeTest("g_equipe");
        b.Connecter();
        var vm = Ecran(b);
        // With every field still empty, the command only sets a warning.
        vm.AjouterPraticienCommand.Execute(null);
        Assert.StartsWith("⚠", vm.MessageEquipe);
        vm.NouveauPrenom = "Yacine"; vm.NouveauNom = "Haddad"; vm.NouvelleSpecialite = "Orthodontie";
        vm.AjouterPraticienCommand.Execute(null);
        var p = Assert.Single(vm.Equipe);
        Assert.Equal(("Yacine Haddad", "Orthodontie", "Actif"), (p.NomComplet, p.Specialite, p.StatutLabel));
        vm.BasculerActifCommand.Execute(p);
        // Once inactive, the entry's label offers reactivation.
        Assert.Equal(("Inactif", "Réactiver"), (vm.Equipe[0].StatutLabel, vm.Equipe[0].ActionLabel));
        // The toggle is run on the current list entry, and running it a second time returns the
        // practitioner to active.
        vm.BasculerActifCommand.Execute(vm.Equipe[0]);
        Assert.True(vm.Equipe[0].Actif);
    }

    [Fact]
    public void Kits_d_actes_ajout_mise_a_jour_de_la_quantite_et_retrait()
    {
        using var b = new BaseDeTest("g_kits");
        Gerance.Ajouter(b, new Article { Nom = "Fraise diamantée" });
        b.Connecter();
        var vm = Ecran(b);
        // Détartrage is expected among the acts the fresh base already holds; ArticlesDispo holds
        // only the article added above.
        vm.KitActeSel = vm.Actes.Single(a => a.Libelle == "Détartrage");
        vm.KitArticleSel = vm.ArticlesDispo.Single();
        vm.KitQuantite = "2";
        vm.AjouterKitCommand.Execute(null);
        // Adding the same act and article again with "1,5" updates the quantity of the existing
        // kit: the Single below fails if a second kit was created. The comma is read as a decimal
        // separator.
        vm.KitQuantite = "1,5";
        vm.AjouterKitCommand.Execute(null);
        var kit = Assert.Single(vm.Kits);
        Assert.Equal(("Détartrage", "Fraise diamantée", 1.5m), (kit.Acte, kit.Article, decimal.Parse(kit.Quantite)));
        vm.SupprimerKitCommand.Execute(kit);
        Assert.Empty(vm.Kits);
    }

    [Fact]
    public void Utilisateurs_crees_avec_droits_par_defaut_pin_reinitialise_et_journal_exporte()
    {
        using var b = new BaseDeTest("g_utilisateurs");
        b.Connecter();
        var session = b.Services.GetRequiredService<SessionService>();
        var vm = Ecran(b);
        // The manager session opened above creates the assistant; her creation row is attributed
        // to Gérant in the CSV checked below.
        Creer(vm, "Samia", RoleUtilisateur.Assistante, "4321");
        var samia = vm.Utilisateurs.Single(u => u.Nom == "Samia");
        Assert.Equal(Securite.PermissionsParDefaut(RoleUtilisateur.Assistante), samia.Permissions);
        Assert.True(samia.DoitChangerPin && session.VerifierPin(samia, "4321"));
        // The flag is cleared directly in the base so the reset below is seen to set it again.
        using (var db = b.Db()) { db.Utilisateurs.Single(u => u.Nom == "Samia").DoitChangerPin = false; db.SaveChanges(); }
        vm.ReinitialiserPinCommand.Execute(samia);
        // The reset shows the new four-digit PIN in parentheses inside MessageUsers; PinProvisoire
        // pulls it from there.
        var provisoire = PinProvisoire(vm);
        Assert.True(Relire(b, "Samia").DoitChangerPin && session.VerifierPin(Relire(b, "Samia"), provisoire));
        // Deactivating the user makes VerifierPin reject even the correct PIN.
        vm.BasculerActifUserCommand.Execute(samia);
        Assert.False(session.VerifierPin(Relire(b, "Samia"), provisoire));
        vm.BasculerActifUserCommand.Execute(samia);
        Assert.True(Relire(b, "Samia").Actif);
        vm.RafraichirJournalCommand.Execute(null);
        // The screen's journal lists exactly these two entries, newest first.
        Assert.Equal(new[] { "Réinitialisation du PIN", "Création utilisateur" }, vm.Journal.Select(j => j.Action));
        var csv = Path.Combine(_dossier, "journal.csv");
        // EcrireJournal returns the number of data rows written, here 2.
        Assert.Equal(2, vm.EcrireJournal(csv));
        var octets = File.ReadAllBytes(csv);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, octets[..3]);
        // The mark is skipped, the trailing newline trimmed and the text split into rows.
        var lignes = Encoding.UTF8.GetString(octets[3..]).TrimEnd().Split(Environment.NewLine);
        Assert.Equal("Date de saisie;Utilisateur;Action;Details", lignes[0]);
        // Row 1 is the newer PIN reset and row 2 the older creation, whose details name the user
        // and her role.
        Assert.EndsWith(";Gérant;Création utilisateur;Samia (Assistante)", lignes[2]);
        // The export itself is journaled, after everything else.
        Assert.Equal("Journal exporté", Gerance.Journal(b)[^1]);
        // The Select is lazy, so the three resets run only when Distinct enumerates it.
        var pins = Enumerable.Range(0, 3).Select(_ => { vm.ReinitialiserPinCommand.Execute(samia); return PinProvisoire(vm); });
        Assert.True(pins.Distinct().Count() > 1); // tiré au hasard, pas le même PIN pour tous
    }

    /// <summary>
    /// Captures the first four-digit group in parentheses; an empty string comes back if the
    /// message has none.
    /// </summary>
    private static string PinProvisoire(ParametresViewModel vm) => System.Text.RegularExpressions.Regex.Match(vm.MessageUsers, @"\((\d{4})\)").Groups[1].Value;

    [Fact]
    public void Le_dernier_gerant_actif_ne_peut_pas_etre_desactive()
    {
        using var b = new BaseDeTest("g_dernier_gerant");
        var gerant = b.Connecter();
        var vm = Ecran(b);
        // A second manager exists, so deactivating the first one is allowed.
        Creer(vm, "Nadia", RoleUtilisateur.Gerant, "5678");
        vm.BasculerActifUserCommand.Execute(gerant);
        Assert.False(Relire(b, gerant.Nom).Actif);
        // Nadia is now the only active manager, so this toggle is refused and she stays active.
        vm.BasculerActifUserCommand.Execute(Relire(b, "Nadia"));
        Assert.Equal("⚠ Impossible de désactiver le dernier gérant.", vm.MessageUsers);
        Assert.True(Relire(b, "Nadia").Actif);
    }

    [Fact]
    public void Permissions_enregistrees_puis_relues_par_la_session()
    {
        using var b = new BaseDeTest("g_permissions");
        b.Connecter();
        var vm = Ecran(b);
        Creer(vm, "Karim", RoleUtilisateur.Praticien, "2468");
        // Selecting a user loads her permission toggles into Permissions.
        vm.UtilisateurSel = vm.Utilisateurs.Single(u => u.Nom == "Karim");
        Assert.True(vm.Permissions.Single(p => p.Cle == Securite.Finances).Actif);
        vm.Permissions.Single(p => p.Cle == Securite.Finances).Actif = false;
        // Finances is turned off and Utilisateurs turned on, so both directions of the change are
        // saved.
        vm.Permissions.Single(p => p.Cle == Securite.Utilisateurs).Actif = true;
        vm.EnregistrerPermissionsCommand.Execute(null);
        // Selecting her again reloads the toggles from the stored user.
        vm.UtilisateurSel = vm.Utilisateurs.Single(u => u.Nom == "Karim");
        Assert.False(vm.Permissions.Single(p => p.Cle == Securite.Finances).Actif);
        var session = b.Services.GetRequiredService<SessionService>();
        // The session is opened on a freshly read user, so it applies the stored permission list.
        // Agenda remains from the role defaults.
        session.Ouvrir(Relire(b, "Karim"));
        Assert.False(session.Peut(Securite.Finances));
        Assert.True(session.Peut(Securite.Utilisateurs) && session.Peut(Securite.Agenda));
        Assert.Equal("Modification des permissions", Gerance.Journal(b)[^1]);
    }

    [Fact]
    public void Postes_presence_retrait_et_reintegration_reserves_au_droit_utilisateurs()
    {
        using var b = new BaseDeTest("g_postes");
        // PremierTicks gives the registration order; DernierContactTicks puts the last contact the
        // given number of hours in the past.
        PosteCabinet Poste(string id, string nom, int ordre, double heures) => new()
            { MachineId = id, NomPc = nom, PremierTicks = ordre, DernierContactTicks = (DateTime.UtcNow - TimeSpan.FromHours(heures)).Ticks };
        // EmpreinteMateriel.MachineId is this machine's identifier, so the row named ICI is the
        // current workstation.
        Gerance.Ajouter(b, Poste("DF-ACCU", "ACCUEIL", 1, 0.1), Poste("DF-VIEU", "VIEUX", 2, 100), Poste(EmpreinteMateriel.MachineId, "ICI", 4, 2),
            new PosteCabinet { MachineId = "DF-RETI", NomPc = "REFORME", PremierTicks = 3, Retire = true });
        b.Connecter();
        var vm = Ecran(b);
        // The expected presence texts follow from the last contact: 0.1 h ago is online, 100 h ago
        // is past the 72-hour limit and its place is freed, and 2 h ago reads as seen 2 h ago. The
        // retired workstation comes last.
        Assert.Equal(new[] { ("ACCUEIL", "en ligne"), ("VIEUX", "absent depuis plus de 72 h (place libérée)"),
                ("ICI  (ce poste)", "vu il y a 2 h"), ("REFORME", "retiré") },
            vm.Postes.Select(p => (p.NomPc, p.Presence)));
        // Only ACCUEIL and ICI count as active: VIEUX is past 72 h and REFORME is retired.
        Assert.StartsWith("2 poste(s) actif(s)", vm.ResumePostes);
        // The current workstation cannot be retired from itself.
        vm.RetirerPosteCommand.Execute(vm.Postes.Single(p => p.NomPc.StartsWith("ICI")));
        Assert.Equal("⚠ Ce poste ne peut pas être retiré.", vm.MessagePostes);
        // Postes[0] is ACCUEIL in the order checked above.
        vm.RetirerPosteCommand.Execute(vm.Postes[0]);
        Assert.Equal("✓ Poste « ACCUEIL » retiré.", vm.MessagePostes);
        var retire = vm.Postes.Single(p => p.NomPc == "ACCUEIL");
        Assert.Equal(("retiré", false), (retire.Presence, retire.PeutRetirer));
        // Once reintegrated, ACCUEIL is online again because its last contact is recent.
        vm.ReintegrerPosteCommand.Execute(retire);
        Assert.Equal("en ligne", vm.Postes.Single(p => p.NomPc == "ACCUEIL").Presence);
        // Retiring and reintegrating each add exactly one journal entry; the refused attempt on
        // this workstation adds none.
        Assert.Equal(new[] { "Poste retiré", "Poste réintégré" }, Gerance.Journal(b));
        // Sans la permission « utilisateurs » : ni postes ni journal, et aucun retrait.
        b.Connecter(RoleUtilisateur.Praticien, string.Join(",", Securite.Toutes.Where(c => c != Securite.Utilisateurs)));
        var sansDroit = Ecran(b);
        Assert.False(sansDroit.PeutGererUtilisateurs);
        Assert.Empty(sansDroit.Postes);
        Assert.Empty(sansDroit.Journal);
        // The attempt reuses the row read under the manager; the base check below shows nothing
        // was retired.
        sansDroit.RetirerPosteCommand.Execute(retire);
        using var verif = b.Db();
        Assert.False(verif.Postes.Single(p => p.NomPc == "ACCUEIL").Retire);
    }

    /// <summary>
    /// Runs an external tool with the given arguments and returns its exit code with standard
    /// output followed by standard error.
    /// </summary>
    private static (int Code, string Sortie) Lancer(string outil, params string[] arguments)
    {
        var info = new ProcessStartInfo(outil) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        foreach (var a in arguments) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Standard output is read asynchronously while standard error is drained, so neither pipe
        // can fill up and block the child process before it exits.
        var (sortie, erreurs) = (p.StandardOutput.ReadToEndAsync(), p.StandardError.ReadToEnd());
        p.WaitForExit();
        return (p.ExitCode, sortie.Result + erreurs);
    }

    [Fact]
    public void Sauvegarde_dfsauv_restaurable_par_pg_restore_et_echec_sans_fichier()
    {
        using var b = new BaseDeTest("g_sauvegarde");
        // Sauvegarder writes the backup into the given folder and returns the file's path.
        var fichier = b.Services.GetRequiredService<BackupService>().Sauvegarder(Path.Combine(_dossier, "sauv"));
        Assert.Equal(BackupService.Extension, Path.GetExtension(fichier));
        // pg_restore -l lists the archive's table of contents and exits with an error unless it
        // can read the file.
        var (code, liste) = Lancer("pg_restore", "-l", fichier);
        // On failure the tool's output becomes the assertion message.
        Assert.True(code == 0, liste);
        Assert.Contains("TABLE public Patients", liste);
        // The restore target is a separate empty base; the finally block drops it even when an
        // assertion fails.
        var cible = b.Config.CreerBaseJetable("g_restauree");
        try
        {
            var (codeRestau, sortie) = Lancer("pg_restore", "-h", b.Config.Hote, "-p", b.Config.Port.ToString(),
                "-U", b.Config.Utilisateur, "-d", cible, fichier);
            Assert.True(codeRestau == 0, sortie);
            using var conn = new NpgsqlConnection(b.Config.Chaine(cible));
            conn.Open();
            // The restored Patients table holds the same two rows as the source base.
            Assert.Equal(2L, new NpgsqlCommand("SELECT count(*) FROM \"Patients\"", conn).ExecuteScalar());
        }
        finally { b.Config.SupprimerBase(cible); }
        // Points at a base name with the test prefix and a random suffix, so the database is not
        // expected to exist.
        var absente = new ConfigServeur { Hote = b.Config.Hote, Port = b.Config.Port, Utilisateur = b.Config.Utilisateur,
            Base = ConfigServeur.PrefixeTest + "absente_" + Guid.NewGuid().ToString("N") };
        var echec = Path.Combine(_dossier, "echec");
        var ex = Assert.Throws<InvalidOperationException>(() => Sauvegarde.Executer(absente, echec, "dalbedor-sauvegarde"));
        Assert.StartsWith("La sauvegarde a échoué", ex.Message);
        // The failed backup leaves no file behind in the target folder.
        Assert.Empty(Directory.GetFiles(echec));
    }

    [Fact]
    public void Logo_importe_figure_dans_les_pdf_puis_retire()
    {
        using var b = new BaseDeTest("g_logo");
        // LogoService keeps the imported logo at the given path.
        var logo = new LogoService(Path.Combine(_dossier, "logo-cabinet.png"));
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        string Fichier(string nom, byte[] octets) { var f = Path.Combine(_dossier, nom); File.WriteAllBytes(f, octets); return f; }
        // A text file named .png is refused, so the content is checked and not only the extension.
        Assert.False(logo.Importer(Fichier("texte.png", Encoding.UTF8.GetBytes("pas une image, juste du texte"))).ok);
        // Valid image bytes with a .gif extension are refused too.
        Assert.False(logo.Importer(Fichier("logo.gif", png)).ok);
        Assert.Null(logo.Octets());
        // An upper-case .PNG extension is accepted, so the extension check ignores case.
        Assert.True(logo.Importer(Fichier("logo.PNG", png)).ok);
        Assert.Equal(png, logo.Octets());
        var pdf = new PdfService(b.Factory, new ParametresService(b.Factory, Path.Combine(_dossier, "parametres.json")), logo);
        bool AvecImage()
        {
            // Generates a certificate PDF and searches its raw bytes for an embedded image object.
            // Latin1 maps every byte to one character, so binary data does not break the search.
            var chemin = pdf.GenererCertificat(Gerance.PremierPatient(b), "certificat", 0, "");
            try { return Encoding.Latin1.GetString(File.ReadAllBytes(chemin)).Contains("/Subtype /Image"); }
            finally { File.Delete(chemin); }
        }
        Assert.True(AvecImage());
        logo.Supprimer();
        Assert.Null(logo.Octets());
        Assert.False(AvecImage());
    }

    /// <summary>Deux rendez-vous et une ordonnance de deux lignes, puis une demande de suppression déposée par un praticien pour chacun.</summary>
    private static (int Rdv1, int Rdv2, int Ordonnance) DemandesDeposees(BaseDeTest b, SuppressionService suppression)
    {
        // Builds two appointments and a two-line prescription, then files one practitioner
        // deletion request for each.
        var patient = Gerance.PremierPatient(b);
        var praticien = new Praticien { Nom = "Benali", Prenom = "Sami" };
        // Each appointment is a 30-minute slot tomorrow starting at hour h.
        RendezVous Rdv(int h) => new() { PatientId = patient, Praticien = praticien,
            Debut = DateTime.Today.AddDays(1).AddHours(h), Fin = DateTime.Today.AddDays(1).AddHours(h).AddMinutes(30) };
        var (r1, r2) = (Rdv(9), Rdv(10));
        var ord = new Ordonnance { PatientId = patient, Praticien = praticien, Date = DateTime.Today,
            Lignes = { new LigneOrdonnance { Medicament = "Amoxicilline 1 g" }, new LigneOrdonnance { Medicament = "Paracétamol 1 g" } } };
        // The three entities are saved in one call, and the new practitioner is saved with them.
        Gerance.Ajouter(b, r1, r2, ord);
        // Under a practitioner session, Traiter files a pending request instead of deleting.
        b.Connecter(RoleUtilisateur.Praticien);
        Assert.True(suppression.Traiter(CibleSuppression.RendezVous, r1.Id, "RDV de 9 h").EnAttente);
        Assert.True(suppression.Traiter(CibleSuppression.RendezVous, r2.Id, "RDV de 10 h").EnAttente);
        Assert.True(suppression.Traiter(CibleSuppression.Ordonnance, ord.Id, "Ordonnance du jour", "doublon").EnAttente);
        return (r1.Id, r2.Id, ord.Id);
    }

    /// <summary>
    /// Finds the request for one target; Single assumes a single request per target.
    /// </summary>
    private static int Demande(BaseDeTest b, CibleSuppression cible, int id)
    { using var db = b.Db(); return db.DemandesSuppression.Single(d => d.Cible == cible && d.CibleId == id).Id; }

    [Fact]
    public void Suppressions_demandees_puis_approuvees_ou_refusees_par_le_gerant_et_auditees()
    {
        using var b = new BaseDeTest("g_suppressions");
        var suppression = b.Services.GetRequiredService<SuppressionService>();
        var (rdv1, rdv2, ord) = DemandesDeposees(b, suppression);
        // Switches to a manager session so the approvals below are attributed to this user.
        var gerant = b.Connecter();
        Assert.Equal(3, suppression.EnAttente());
        Assert.True(suppression.Approuver(Demande(b, CibleSuppression.RendezVous, rdv1)));
        Assert.True(suppression.Approuver(Demande(b, CibleSuppression.Ordonnance, ord)));
        Assert.True(suppression.Refuser(Demande(b, CibleSuppression.RendezVous, rdv2)));
        Assert.Equal(0, suppression.EnAttente());
        using var db = b.Db();
        // Only the refused appointment remains.
        Assert.Equal(new[] { rdv2 }, db.RendezVous.Select(r => r.Id));
        Assert.Empty(db.Ordonnances);
        // The prescription's lines are deleted along with it.
        Assert.Empty(db.LignesOrdonnance);
        var reponses = db.DemandesSuppression.ToDictionary(d => (d.Cible, d.CibleId), d => (d.Statut, d.Approbateur));
        Assert.Equal((StatutDemandeSuppression.Approuvee, gerant.Nom), reponses[(CibleSuppression.RendezVous, rdv1)]);
        Assert.Equal((StatutDemandeSuppression.Approuvee, gerant.Nom), reponses[(CibleSuppression.Ordonnance, ord)]);
        Assert.Equal((StatutDemandeSuppression.Refusee, gerant.Nom), reponses[(CibleSuppression.RendezVous, rdv2)]);
        var journal = db.JournalActions.OrderBy(j => j.Id).ToList();
        Assert.Equal(new[] { "Suppression demandée", "Suppression demandée", "Suppression demandée",
            "Rendez-vous supprimé(e)", "Ordonnance supprimé(e)", "Suppression refusée" }, journal.Select(j => j.Action));
        // The deletion entry's details name the approving manager.
        Assert.Contains($"approuvé par {gerant.Nom}", journal[3].Details);
    }

    [Fact]
    public void Approbation_d_un_element_deja_efface_close_la_demande_et_un_effacement_en_echec_la_laisse_en_attente()
    {
        using var b = new BaseDeTest("g_deja_efface");
        var suppression = b.Services.GetRequiredService<SuppressionService>();
        var (rdv1, rdv2, ord) = DemandesDeposees(b, suppression);
        // The appointment is deleted directly in the base, so the approval below finds nothing to
        // delete.
        using (var db = b.Db()) { db.RendezVous.Remove(db.RendezVous.Single(r => r.Id == rdv1)); db.SaveChanges(); }
        b.Connecter();
        var demande = Demande(b, CibleSuppression.RendezVous, rdv1);
        // Approval still succeeds and closes the request.
        Assert.True(suppression.Approuver(demande));
        // A second approval or a refusal of the same request returns false because it is no longer
        // pending.
        Assert.False(suppression.Approuver(demande));
        Assert.False(suppression.Refuser(demande));
        // The trigger makes every delete from Ordonnances raise an error.
        using (var db = b.Db()) db.Database.ExecuteSqlRaw("""
            CREATE FUNCTION refus() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'effacement impossible'; END $$;
            CREATE TRIGGER refus BEFORE DELETE ON "Ordonnances" FOR EACH ROW EXECUTE FUNCTION refus();
            """);
        // The failed deletion makes the approval return false.
        Assert.False(suppression.Approuver(Demande(b, CibleSuppression.Ordonnance, ord)));
        using var verif = b.Db();
        var d = verif.DemandesSuppression.Single(x => x.Id == demande);
        Assert.Equal(StatutDemandeSuppression.Approuvee, d.Statut);
        // The response records that the element no longer existed.
        Assert.Contains("n'existait plus", d.Reponse);
        Assert.Equal(new[] { rdv2 }, verif.RendezVous.Select(r => r.Id));
        Assert.Equal(ord, verif.Ordonnances.Single().Id);
        // The refused-to-delete prescription and the untouched second appointment leave two
        // requests pending.
        Assert.Equal(2, suppression.EnAttente());
    }
}
