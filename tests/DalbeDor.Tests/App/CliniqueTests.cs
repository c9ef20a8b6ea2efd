/*
 * Provides Poste, the shared helpers of the clinical tests, and one scenario test per clinical
 * screen. Screens and services come from the BaseDeTest service provider. Ecrire and Lire each
 * open, use and dispose their own DbContext, so seeding and checks go through the database and not
 * the screen's state. SansOdontogramme lets a patient record open where WPF assemblies cannot
 * load. Texte turns a generated PDF into flat text with the external pdftotext tool, which
 * Process.Start must find by name.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalbeDor.Tests.App;

/// <summary>Le poste du cabinet dans les tests cliniques : session, écrans du conteneur, données d'appui.</summary>
internal static class Poste
{
    /// <summary>
    /// GetRequiredService throws when the type is not registered.
    /// </summary>
    public static T Ecran<T>(BaseDeTest b) where T : notnull => b.Services.GetRequiredService<T>();

    /// <summary>
    /// Changes are saved only after the action returns. New entities get their database Ids at that
    /// point, which callers such as Praticien rely on.
    /// </summary>
    public static void Ecrire(BaseDeTest b, Action<DalbeDorDbContext> ecrire) { using var db = b.Db(); ecrire(db); db.SaveChanges(); }
    /// <summary>
    /// Nothing is saved, and the context is disposed once lire returns, so results are materialised
    /// inside it, as the Count and ToList calls in the tests do.
    /// </summary>
    public static T Lire<T>(BaseDeTest b, Func<DalbeDorDbContext, T> lire) { using var db = b.Db(); return lire(db); }

    /// <summary>Patients amorcés : Amina Durand (allergie, 0550…) et Karim Benali (diabète, 0661…).</summary>
    public static Patient Patient(BaseDeTest b, string nom) => Lire(b, db => db.Patients.Single(p => p.Nom == nom));

    /// <summary>
    /// Each call adds a new practitioner; p.Id is set by the save inside Ecrire before p is
    /// returned.
    /// </summary>
    public static Praticien Praticien(BaseDeTest b)
    {
        var p = new Praticien { Nom = "Meziane", Prenom = "Yacine" };
        Ecrire(b, db => db.Praticiens.Add(p));
        return p;
    }

    /// <summary>
    /// Builds an unsaved 30-minute appointment; the caller adds it to a context.
    /// </summary>
    public static RendezVous Rdv(Patient p, Praticien dr, DateTime debut, StatutRendezVous statut, string? motif = null) =>
        new() { PatientId = p.Id, PraticienId = dr.Id, Debut = debut, Fin = debut.AddMinutes(30), Statut = statut, Motif = motif };

    /// <summary>
    /// L'odontogramme se dessine avec WPF (Size, Geometry), absent hors Windows : ouvrir une fiche charge tout
    /// le reste puis échoue là, et seulement là ; toute autre erreur remonte.
    /// </summary>
    public static void SansOdontogramme(Action action)
    {
        // Only a missing WindowsBase or PresentationCore file whose stack trace passes through
        // ChargerOdontogramme is swallowed. Any other exception, or the same one raised elsewhere,
        // propagates.
        try { action(); }
        catch (FileNotFoundException e) when (e.FileName is { } f && (f.StartsWith("WindowsBase") || f.StartsWith("PresentationCore"))
                                              && e.StackTrace!.Contains("ChargerOdontogramme")) { }
    }

    /// <summary>Texte d'un PDF lu par pdftotext (lignes de tableau gardées), blancs ramenés à une espace.</summary>
    public static string Texte(string pdf)
    {
        // The path is the assertion message, so a missing file is named in the failure.
        Assert.True(File.Exists(pdf), pdf);
        // -layout keeps the cells of a table row on one line, and "-" sends the text to standard
        // output, which is read to its end.
        using var p = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        // Every run of whitespace, newlines included, becomes one space, so expected strings use
        // single spaces between cells.
        return Regex.Replace(p.StandardOutput.ReadToEnd(), @"\s+", " ");
    }
}

/// <summary>Un test court par écran clinique, tel que la racine de composition le relie à PostgreSQL.</summary>
public class CliniqueTests
{
    [Fact]
    public void Le_tableau_de_bord_chiffre_la_journee_alerte_et_ouvre_onglet_ou_fiche()
    {
        using var b = new BaseDeTest("tableau");
        b.Connecter();
        var (durand, benali, dr) = (Poste.Patient(b, "Durand"), Poste.Patient(b, "Benali"), Poste.Praticien(b));
        var jour = DateTime.Today;
        Poste.Ecrire(b, db =>
        {
            // Today's agenda holds the other patient, absent at 00:05, and durand, confirmed at
            // 00:00. The visit honoured yesterday is not in today's agenda.
            db.RendezVous.AddRange(Poste.Rdv(benali, dr, jour.AddMinutes(5), StatutRendezVous.Absent),
                Poste.Rdv(durand, dr, jour, StatutRendezVous.Confirme, "Contrôle"),
                Poste.Rdv(durand, dr, jour.AddDays(-1).AddHours(10), StatutRendezVous.Honore));
            var accepte = new Devis { PatientId = durand.Id, Statut = StatutDevis.Accepte, DateCreation = DateTime.Now,
                Lignes = { new LigneDevis { Libelle = "Couronne", PrixUnitaire = 25000 } } };
            db.Devis.AddRange(accepte, new Devis { PatientId = benali.Id, DateCreation = DateTime.Now,
                Lignes = { new LigneDevis { Libelle = "Détartrage", PrixUnitaire = 3000 } } });
            // Gants is below its alert threshold of 5; Compresses is not.
            db.Articles.AddRange(new Article { Nom = "Gants", QuantiteStock = 2, SeuilAlerte = 5 },
                new Article { Nom = "Compresses", QuantiteStock = 50, SeuilAlerte = 5 });
            // The lab work was due back 2 days ago and is still Envoye, so it counts as late.
            db.TravauxLabo.Add(new TravailLabo { PatientId = benali.Id, Nature = "Bridge", DateEnvoi = jour.AddDays(-9),
                DateRetourPrevue = jour.AddDays(-2), Statut = StatutLabo.Envoye });
            db.SaveChanges();
            db.Paiements.Add(new Paiement { PatientId = durand.Id, DevisId = accepte.Id, Montant = 10000, Date = DateTime.Now });
        });

        // The shell opens on the dashboard.
        var shell = Poste.Ecran<ShellViewModel>(b);
        var tableau = Assert.IsType<DashboardViewModel>(shell.CurrentViewModel);
        // Expected figures: 10000 taken today, 2 appointments today, the other patient's 3000
        // devis as the only pending one, and 1 absence among the 3 appointments, shown as 33 %.
        // Then the 2 seeded patients and 1 article under its threshold.
        Assert.Equal((BaseDeTest.Da(10000), 2, 1, BaseDeTest.Da(3000), "33 %", 2, 1),
            (tableau.CaDuJour, tableau.RdvDuJour, tableau.DevisEnAttenteCount, tableau.DevisEnAttenteMontant,
             tableau.TauxNoShow, tableau.PatientsTotal, tableau.StockBas));
        // Today's rows are ordered by time, 00:00 before 00:05, each with its status colour.
        Assert.Equal(new[] { ("00:00", "Amina Durand", "Dr Yacine Meziane", "Confirmé", "#44557E"), ("00:05", "Karim Benali", "Dr Yacine Meziane", "Absent", "#D9534F") },
            tableau.AgendaDuJour.Select(r => (r.Heure, r.Patient, r.Praticien, r.Statut, r.CouleurStatut)));
        Assert.Equal(new[] { "Labo en retard — Karim Benali", "Stock bas — Gants", "Impayé — Amina Durand" }, tableau.Alertes.Select(a => a.Titre));
        // The remainder of the unpaid devis is 25000 − 10000 = 15000.
        Assert.Equal($"Reste {15000:N0} DA sur {25000:N0} DA", tableau.Alertes[2].Detail);

        // The string argument names the tab to open.
        tableau.OuvrirCommand.Execute("devis");
        Assert.IsType<DevisViewModel>(shell.CurrentViewModel);
        // Opening a patient from an agenda row switches to the patients screen with that record as
        // DetailId.
        Poste.SansOdontogramme(() => tableau.OuvrirPatientCommand.Execute(tableau.AgendaDuJour[0]));
        Assert.Equal(durand.Id, Assert.IsType<PatientsViewModel>(shell.CurrentViewModel).DetailId);
    }

    [Fact]
    public void L_agenda_ajoute_un_rendez_vous_change_son_statut_rappelle_et_supprime()
    {
        using var b = new BaseDeTest("agenda");
        b.Connecter();
        Poste.Praticien(b);
        var agenda = Poste.Ecran<AgendaViewModel>(b);
        agenda.Load();
        // Working on tomorrow keeps the new appointment from being back-dated.
        agenda.JourSuivantCommand.Execute(null);
        var demain = DateTime.Today.AddDays(1);
        Assert.Equal(demain, agenda.DateSelectionnee);

        // The single practitioner created above is used, as the expected row shows.
        agenda.NouveauPatient = agenda.PatientsDisponibles.Single(p => p.Nom == "Durand");
        (agenda.NouvelleHeure, agenda.NouveauMotif) = ("14:30", "Contrôle");
        agenda.AjouterRendezVousCommand.Execute(null);
        Assert.Equal("✓ Rendez-vous ajouté.", agenda.Message);
        var rdv = Assert.Single(agenda.RendezVous);
        Assert.Equal(("14:30", "Amina Durand", "Yacine Meziane", "Contrôle", "Planifié"), (rdv.Heure, rdv.Patient, rdv.Praticien, rdv.Motif, rdv.Statut));
        // The journal details start with the appointment's date and time, the patient and the
        // reason, followed by when it was entered.
        Assert.StartsWith($"RDV du {demain.AddHours(14.5):dd/MM/yyyy à HH:mm} · Amina Durand · Contrôle — saisi le",
            Poste.Lire(b, db => db.JournalActions.Single(j => j.Action == "Rendez-vous planifié").Details));

        // Each status command takes the row and updates its displayed status.
        foreach (var (commande, statut) in new[] { (agenda.MarquerConfirmeCommand, "Confirmé"), (agenda.MarquerHonoreCommand, "Honoré"), (agenda.MarquerAbsentCommand, "Absent") })
        {
            commande.Execute(agenda.RendezVous[0]);
            Assert.Equal(statut, agenda.RendezVous[0].Statut);
        }

        // Rappel WhatsApp : l'URL porte le numéro au format international algérien ; sans numéro, rien ne s'ouvre.
        var normaliser = typeof(AgendaViewModel).GetMethod("NormaliserTelDz", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal("213550123456", normaliser.Invoke(null, [agenda.RendezVous[0].Telephone]));
        Assert.Equal("213661987654", normaliser.Invoke(null, ["+213 661 98 76 54"]));
        // A row built with no Telephone stops with a message before any URL is opened.
        agenda.RappelWhatsAppCommand.Execute(new AgendaItem { Patient = "Sans numéro" });
        Assert.Equal("⚠ Aucun numéro pour ce patient.", agenda.Message);

        // For the manager the deletion happens at once and is journaled, unlike the praticien's
        // request in CliniqueReglesTests.
        Assert.True(agenda.EffacerRendezVous(agenda.RendezVous[0]));
        Assert.Equal("🗑 Supprimé (opération inscrite au journal).", agenda.Message);
        Assert.Empty(agenda.RendezVous);
        Assert.Equal(0, Poste.Lire(b, db => db.RendezVous.Count()));
    }

    [Fact]
    public void Les_patients_se_cherchent_se_creent_et_leur_fiche_se_complete()
    {
        using var b = new BaseDeTest("patients");
        b.Connecter();
        var (durand, dr) = (Poste.Patient(b, "Durand"), Poste.Praticien(b));
        var prochain = DateTime.Today.AddDays(2).AddHours(10);
        Poste.Ecrire(b, db => db.RendezVous.AddRange(Poste.Rdv(durand, dr, DateTime.Today.AddDays(-7), StatutRendezVous.Honore, "Consultation"),
            Poste.Rdv(durand, dr, prochain, StatutRendezVous.Planifie, "Détartrage")));
        var vm = Poste.Ecran<PatientsViewModel>(b);
        vm.Load();
        // Search matches the phone fragment 0661 and, ignoring case, the name "durand".
        vm.Recherche = "0661";
        Assert.Equal("Karim Benali", Assert.Single(vm.Patients).NomComplet);
        vm.Recherche = "durand";
        Assert.Equal("Amina Durand", Assert.Single(vm.Patients).NomComplet);

        // Clearing the search lists every patient again, so the added one can be found.
        vm.Recherche = "";
        (vm.NouveauNom, vm.NouveauTelephone) = ("Haddad", "0770 11 22 33");
        // A surname alone is enough to add a patient.
        vm.AjouterPatientCommand.Execute(null);
        Assert.Equal("✓ Patient ajouté.", vm.Message);
        Assert.Contains(vm.Patients, p => p.NomComplet == "Haddad" && p.Telephone == "0770 11 22 33");

        Poste.SansOdontogramme(() => vm.OuvrirFiche(durand.Id));
        // The record shows the seeded allergy and counts the two appointments added above.
        Assert.Equal(("⚠ ALLERGIE : Pénicilline", "2 rendez-vous · 0 devis"), (vm.AlerteText, vm.StatLine));
        Assert.Equal($"{prochain:dddd d MMMM yyyy} à 10:00  ·  Détartrage", vm.ProchainRdv);
        // History lists the future planned visit before the past honoured one.
        Assert.Equal(new[] { "Planifié", "Honoré" }, vm.Historique.Select(h => h.Statut));

        (vm.SoinActe, vm.SoinDent) = (vm.ActesCatalogue.Single(a => a.Libelle == "Détartrage"), "16");
        Poste.SansOdontogramme(() => vm.AjouterSoinCommand.Execute(null));
        Assert.Equal(("✓ Soin enregistré.", "Détartrage", "16"), (vm.Message, vm.Soins[0].Libelle, vm.Soins[0].Dent));

        (vm.ParoDent, vm.ParoProfondeurs, vm.ParoSaignement) = ("16", "3 2 3 4 3 2", true);
        Poste.SansOdontogramme(() => vm.AjouterParoCommand.Execute(null));
        var paro = Assert.Single(vm.MesuresParo);
        // The six depths 3 2 3 4 3 2 are shown as two groups of three, 3-2-3 / 4-3-2, with their
        // maximum of 4.
        Assert.Equal(("16", "3-2-3 / 4-3-2", 4, "🩸 Oui"), (paro.Dent, paro.Sites, paro.ProfMax, paro.Saignement));

        (vm.EditCardiaque, vm.EditTelephone) = (true, "0550 00 00 00");
        Poste.SansOdontogramme(() => vm.SauvegarderPatientCommand.Execute(null));
        // Marking the patient cardiac puts CARDIAQUE ahead of the allergy in the alert line.
        Assert.Equal(("✓ Fiche patient enregistrée.", "⚠ CARDIAQUE   ·   ALLERGIE : Pénicilline"), (vm.Message, vm.AlerteText));
        Assert.Equal("0550 00 00 00", Poste.Lire(b, db => db.Patients.Find(durand.Id)!.Telephone));
    }

    [Fact]
    public void Un_devis_se_compose_change_de_statut_se_regle_et_decompte_son_stock()
    {
        using var b = new BaseDeTest("devis");
        b.Connecter();
        // Each Détartrage uses 3 gloves bought at 50 each, with 10 in stock.
        Poste.Ecrire(b, db => db.KitsActe.Add(new KitActe { ActeId = db.Actes.Single(a => a.Libelle == "Détartrage").Id, Quantite = 3,
            Article = new Article { Nom = "Gants", QuantiteStock = 10, PrixAchat = 50 } }));
        var vm = Poste.Ecran<DevisViewModel>(b);
        vm.Load();
        vm.NouveauPatient = vm.Patients.Single(p => p.Nom == "Durand");
        vm.CreerDevisCommand.Execute(null);
        Assert.Equal("Amina Durand", vm.DetailPatient);

        (vm.LigneActe, vm.LigneQuantite) = (vm.Actes.Single(a => a.Libelle == "Détartrage"), 2);
        // Two Détartrage at the catalogue tariff, 3000 each, make the 6000 checked below.
        vm.AjouterLigneCommand.Execute(null);
        vm.LigneActe = vm.Actes.Single(a => a.Id == DevisViewModel.ActeAutre);
        (vm.LigneLibelle, vm.LignePrix) = ("Blanchiment", 15000);
        // Adding the 15000 Blanchiment gives 21000. Removing it returns to 6000, both in the
        // detail and in the list row.
        vm.AjouterLigneCommand.Execute(null);
        Assert.Equal(BaseDeTest.Da(21000), vm.TotalText);
        vm.SupprimerLigneCommand.Execute(vm.Lignes.Single(l => l.Libelle == "Blanchiment"));
        Assert.Equal((BaseDeTest.Da(6000), BaseDeTest.Da(6000)), (vm.TotalText, vm.Devis.Single().Total));

        foreach (var (commande, statut) in new[] { (vm.AccepterCommand, "✓ Accepté"), (vm.RefuserCommand, "✗ Refusé"), (vm.RemettreEnAttenteCommand, "⏳ En attente") })
        {
            commande.Execute(null);
            Assert.Equal(statut, vm.DetailStatut);
        }
        vm.PaiementMontant = 2000;
        // 6000 − 2000 paid leaves 4000.
        vm.AjouterPaiementCommand.Execute(null);
        Assert.Equal((BaseDeTest.Da(2000), BaseDeTest.Da(4000)), (vm.PayeText, vm.ResteText));

        // The devis was created today, so 5 days ends five days from now.
        vm.ValiditeJours = 5;
        Assert.Equal($"Valable jusqu'au {DateTime.Today.AddDays(5):dd/MM/yyyy} (plus que 5 j)", vm.ValiditeText);
        // Material cost is 2 acts × 3 gloves × 50 = 300, and the margin is 6000 − 300 = 5700.
        Assert.Equal((BaseDeTest.Da(300), BaseDeTest.Da(5700)), (vm.CoutMatiereText, vm.MargeText));

        // Decrementing takes 2 × 3 = 6 gloves, leaving 10 − 6 = 4, and the validity of 5 days has
        // been saved.
        vm.DecompterStockCommand.Execute(null);
        Assert.Equal(("✓ Consommables décomptés du stock.", BaseDeTest.Da(300) + " (décompté ✓)"), (vm.Message, vm.CoutMatiereText));
        Assert.Equal((5, 4m), Poste.Lire(b, db => (db.Devis.Single().ValiditeJours, db.Articles.Single().QuantiteStock)));
    }

    [Fact]
    public void Une_ordonnance_se_redige_depuis_un_modele_et_le_gerant_la_supprime()
    {
        using var b = new BaseDeTest("ordonnance");
        b.Connecter();
        var vm = Poste.Ecran<OrdonnancesViewModel>(b);
        vm.Load();
        vm.NouveauPatient = vm.Patients.Single(p => p.Nom == "Durand");
        vm.CreerOrdonnanceCommand.Execute(null);
        Assert.Equal("Amina Durand", vm.DetailPatient);

        (vm.LigneMedicament, vm.LignePosologie) = ("Ibuprofène 400 mg", "1 comprimé 3 fois par jour");
        // A manual line with no duration keeps an empty Duree.
        vm.AjouterLigneCommand.Execute(null);
        vm.ModeleSel = vm.Modeles.Single(m => m.Medicament == "Amoxicilline 1 g");
        // The template brings its own posology and duration.
        vm.AjouterDepuisModeleCommand.Execute(null);
        // The lines are sorted by medicine name before the comparison, so their display order is
        // not part of the check.
        Assert.Equal(new[] { ("Amoxicilline 1 g", "1 comprimé matin et soir", "7 jours"), ("Ibuprofène 400 mg", "1 comprimé 3 fois par jour", "") },
            vm.Lignes.Select(l => (l.Medicament, l.Posologie, l.Duree)).OrderBy(l => l.Medicament));
        Assert.Equal(2, vm.Ordonnances.Single().NbLignes);
        vm.SupprimerLigneCommand.Execute(vm.Lignes.Single(l => l.Medicament == "Ibuprofène 400 mg"));
        Assert.Equal("Amoxicilline 1 g", Assert.Single(vm.Lignes).Medicament);

        // As manager, the ordonnance is removed at once, its lines included.
        Assert.True(vm.EffacerOrdonnance(vm.Selection!));
        Assert.Equal((false, "🗑 Supprimé (opération inscrite au journal)."), (vm.DetailVisible, vm.Message));
        Assert.Empty(vm.Ordonnances);
        Assert.Equal(0, Poste.Lire(b, db => db.LignesOrdonnance.Count()));
    }
}
