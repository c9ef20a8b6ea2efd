/*
 * Drives the clinical view models and services, resolved from the test container over a fresh
 * database, through the rules they enforce. These cover refused inputs with their messages, money
 * hidden without the finance right, back-dated appointments logged, deletions routed through a
 * manager request, stale patient records not overwritten, stock decremented once per devis, and
 * devis validity wording. Each test reads the database back through its own context via
 * Poste.Lire, so it checks what was actually saved and not only what the screen shows.
 */
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Xunit;

namespace DalbeDor.Tests.App;

/// <summary>Les règles sur lesquelles reposent les écrans cliniques.</summary>
public class CliniqueReglesTests
{
    [Fact]
    public void Les_saisies_invalides_sont_refusees_avec_leur_message_et_rien_n_est_enregistre()
    {
        using var b = new BaseDeTest("saisies");
        b.Connecter();
        Poste.Praticien(b);
        var agenda = Poste.Ecran<AgendaViewModel>(b);
        agenda.Load();
        agenda.AjouterRendezVousCommand.Execute(null);
        Assert.Equal("⚠ Choisissez un patient et un praticien.", agenda.Message);
        agenda.NouveauPatient = agenda.PatientsDisponibles[0];
        // Each hour fails the HH:mm format: 25 is out of range, "14" has no minutes and "-1:00"
        // has a sign. The message is cleared before each try, so the assertion sees that attempt's
        // message and not the previous one.
        foreach (var heure in new[] { "25:00", "14", "-1:00" })
        {
            (agenda.Message, agenda.NouvelleHeure) = ("", heure);
            agenda.AjouterRendezVousCommand.Execute(null);
            Assert.Equal("⚠ Heure invalide (format HH:mm).", agenda.Message);
        }

        var patients = Poste.Ecran<PatientsViewModel>(b);
        patients.Load();
        patients.AjouterPatientCommand.Execute(null);
        Assert.Equal("⚠ Renseignez au moins un nom ou un prénom.", patients.Message);
        // Opens the first listed patient's record; SansOdontogramme tolerates only the WPF load
        // failure of the tooth chart.
        Poste.SansOdontogramme(() => patients.OuvrirFiche(patients.Patients[0].Id));
        patients.AjouterSoinCommand.Execute(null);
        Assert.Equal("⚠ Choisissez l'acte réalisé.", patients.Message);
        (patients.SoinActe, patients.SoinDent) = (patients.ActesCatalogue[0], "49");
        // This is the one input in the test that is accepted, and the final counts do not include
        // Soins.
        Poste.SansOdontogramme(() => patients.AjouterSoinCommand.Execute(null));
        Assert.Equal("—", Assert.Single(patients.Soins).Dent); // hors FDI 11–48 : le soin est gardé, sans dent
        // Three refused periodontal entries: tooth 50 is out of range, then five depths instead of
        // six, then a non-numeric sixth depth. The last two share one message.
        foreach (var (dent, profondeurs, message) in new[] { ("50", "3 2 3 4 3 2", "⚠ Dent invalide (FDI 11–48)."),
                     ("16", "3 2 3 4 3", "⚠ Saisissez 6 profondeurs en mm (ex. : 3 2 3 4 3 2)."), ("16", "3 2 3 4 3 x", "⚠ Saisissez 6 profondeurs en mm (ex. : 3 2 3 4 3 2).") })
        {
            (patients.ParoDent, patients.ParoProfondeurs) = (dent, profondeurs);
            patients.AjouterParoCommand.Execute(null);
            Assert.Equal(message, patients.Message);
        }
        // A day count written in words is refused with its own message.
        patients.CertJours = "trois";
        patients.CertificatArretCommand.Execute(null);
        Assert.Equal("⚠ Nombre de jours d'arrêt invalide.", patients.Message);

        var devis = Poste.Ecran<DevisViewModel>(b);
        devis.Load();
        devis.NouveauPatient = devis.Patients[0];
        // The devis is created first so that the line and payment commands have one to act on; the
        // final counts do not include Devis.
        devis.CreerDevisCommand.Execute(null);
        // ActeAutre is the free entry that needs its own libellé and price. Blank text is refused,
        // and so is a price of 0.
        devis.LigneActe = devis.Actes.Single(a => a.Id == DevisViewModel.ActeAutre);
        (devis.LigneLibelle, devis.LignePrix) = (" ", 5000);
        devis.AjouterLigneCommand.Execute(null);
        Assert.Equal("⚠ Indiquez le libellé de l'acte.", devis.Message);
        (devis.LigneLibelle, devis.LignePrix) = ("Gouttière", 0);
        devis.AjouterLigneCommand.Execute(null);
        Assert.Equal("⚠ Indiquez le prix de cet acte.", devis.Message);
        // A negative payment is refused.
        devis.PaiementMontant = -100;
        devis.AjouterPaiementCommand.Execute(null);
        Assert.Equal("⚠ Montant invalide.", devis.Message);

        // Expected counts: no appointment, only the 2 seeded patients (the nameless add created
        // nothing), and no periodontal measure, devis line or payment.
        Assert.Equal((0, 2, 0, 0, 0), Poste.Lire(b, db => (db.RendezVous.Count(), db.Patients.Count(), db.MesuresParo.Count(), db.LignesDevis.Count(), db.Paiements.Count())));
    }

    [Fact]
    public void Sans_le_droit_finances_les_montants_sont_masques_et_les_impayes_tus()
    {
        using var b = new BaseDeTest("finances");
        var durand = Poste.Patient(b, "Durand");
        // One pending devis of 3000 with 1000 paid, and one accepted devis of 25000 with nothing
        // paid. For the manager in CliniqueTests, such an accepted devis raises an unpaid alert.
        Poste.Ecrire(b, db =>
        {
            var attente = new Devis { PatientId = durand.Id, DateCreation = DateTime.Now, Lignes = { new LigneDevis { Libelle = "Détartrage", PrixUnitaire = 3000 } } };
            db.Devis.AddRange(attente, new Devis { PatientId = durand.Id, Statut = StatutDevis.Accepte, DateCreation = DateTime.Now,
                Lignes = { new LigneDevis { Libelle = "Couronne", PrixUnitaire = 25000 } } });
            // This save gives attente its Id before the payment refers to it.
            db.SaveChanges();
            db.Paiements.Add(new Paiement { PatientId = durand.Id, DevisId = attente.Id, Montant = 1000, Date = DateTime.Now });
        });
        // As Assistante, money values turn into dashes while counts still show.
        b.Connecter(RoleUtilisateur.Assistante);

        var tableau = Poste.Ecran<DashboardViewModel>(b);
        tableau.Load();
        // The pending count 1 is still given; only the turnover and the pending amount become
        // dashes.
        Assert.Equal(("—", 1, "—"), (tableau.CaDuJour, tableau.DevisEnAttenteCount, tableau.DevisEnAttenteMontant));
        // No alerts at all, so the 25000 left on the accepted devis is not flagged.
        Assert.Empty(tableau.Alertes);

        var devis = Poste.Ecran<DevisViewModel>(b);
        devis.Load();
        devis.Selection = devis.Devis.Single(d => d.Statut == "⏳ En attente");
        // All nine money fields show a dash: the selected pending devis's total, paid and
        // remaining amounts, its first line, its 1000 payment, and the material cost and margin.
        Assert.Equal(new[] { "—", "—", "—", "—", "—", "—", "—", "—", "—" }, new[] { devis.Selection.Total, devis.TotalText, devis.PayeText, devis.ResteText,
            devis.Lignes[0].PrixUnitaire, devis.Lignes[0].SousTotal, devis.Paiements[0].Montant, devis.CoutMatiereText, devis.MargeText });
    }

    [Fact]
    public void Un_rendez_vous_a_une_date_passee_est_une_saisie_retroactive_consignee_au_journal()
    {
        using var b = new BaseDeTest("retroactif");
        b.Connecter();
        Poste.Praticien(b);
        var agenda = Poste.Ecran<AgendaViewModel>(b);
        agenda.Load();
        // Stepping back one day makes the selected date past, which is what sets
        // SaisieRetroactive.
        agenda.JourPrecedentCommand.Execute(null);
        Assert.True(agenda.SaisieRetroactive);
        agenda.NouveauPatient = agenda.PatientsDisponibles[0];
        // No hour is set here, so the view model's default hour is used.
        agenda.AjouterRendezVousCommand.Execute(null);
        Assert.Equal("✓ Rendez-vous ajouté (saisie rétroactive consignée au journal).", agenda.Message);
        // The journal entry of the new appointment ends with the back-dating mark.
        Assert.EndsWith("⟲ saisie rétroactive", Poste.Lire(b, db => db.JournalActions.Single(j => j.Action == "Rendez-vous planifié").Details));
        // Returning to today clears the flag.
        agenda.AujourdhuiCommand.Execute(null);
        Assert.False(agenda.SaisieRetroactive);
    }

    [Fact]
    public void Une_suppression_est_refusee_sans_droit_demandee_au_gerant_sinon_et_effacee_a_son_accord()
    {
        using var b = new BaseDeTest("suppression");
        var (durand, dr) = (Poste.Patient(b, "Durand"), Poste.Praticien(b));
        // One appointment today and one ordonnance for the same patient: the two items whose
        // deletion is requested below.
        Poste.Ecrire(b, db => db.AddRange(Poste.Rdv(durand, dr, DateTime.Today.AddHours(9), StatutRendezVous.Planifie),
            new Ordonnance { PatientId = durand.Id, Date = DateTime.Now, Lignes = { new LigneOrdonnance { Medicament = "Paracétamol 1 g" } } }));
        // As Assistante, deletion is neither offered nor carried out.
        b.Connecter(RoleUtilisateur.Assistante);
        var agenda = Poste.Ecran<AgendaViewModel>(b);
        agenda.Load();
        Assert.False(agenda.PeutSupprimer);
        Assert.False(agenda.EffacerRendezVous(agenda.RendezVous[0]));
        Assert.Equal("⚠ Vous n'avez pas l'autorisation de supprimer cet élément.", agenda.Message);

        // The session changes to Praticien under the same agenda instance, and the following calls
        // are expected to follow the new role.
        b.Connecter(RoleUtilisateur.Praticien);
        // For a praticien, EffacerRendezVous returns true but only files a request; the
        // appointment stays listed.
        Assert.True(agenda.EffacerRendezVous(agenda.RendezVous[0]));
        Assert.True(agenda.EffacerRendezVous(agenda.RendezVous[0])); // redemandée : toujours une seule demande
        Assert.Equal("📨 Demande envoyée au gérant. La suppression sera effective après son accord.", agenda.Message);
        Assert.Single(agenda.RendezVous);
        var ordonnances = Poste.Ecran<OrdonnancesViewModel>(b);
        ordonnances.Load();
        ordonnances.Selection = ordonnances.Ordonnances[0];
        // The same holds for the ordonnance: true is returned and its detail stays open.
        Assert.True(ordonnances.EffacerOrdonnance(ordonnances.Selection));
        Assert.True(ordonnances.DetailVisible);

        // Exactly two requests exist, one per target, both pending and recorded under the role
        // name Praticien. Nothing has been deleted yet.
        var demandes = Poste.Lire(b, db => db.DemandesSuppression.OrderBy(d => d.Id).ToList());
        Assert.Equal(new[] { (CibleSuppression.RendezVous, "Praticien", StatutDemandeSuppression.EnAttente), (CibleSuppression.Ordonnance, "Praticien", StatutDemandeSuppression.EnAttente) },
            demandes.Select(d => (d.Cible, d.Demandeur, d.Statut)));
        Assert.Equal((1, 1), Poste.Lire(b, db => (db.RendezVous.Count(), db.Ordonnances.Count())));

        // Connecter with no role acts as the manager, recorded as Gérant when approving.
        b.Connecter();
        // Approving the first request is what finally deletes the appointment.
        Assert.True(Poste.Ecran<SuppressionService>(b).Approuver(demandes[0].Id));
        Assert.Equal((0, StatutDemandeSuppression.Approuvee, "Gérant"),
            Poste.Lire(b, db => (db.RendezVous.Count(), db.DemandesSuppression.Find(demandes[0].Id)!.Statut, db.DemandesSuppression.Find(demandes[0].Id)!.Approbateur)));
    }

    [Fact]
    public void Une_fiche_modifiee_entre_temps_sur_un_autre_poste_n_est_pas_ecrasee()
    {
        using var b = new BaseDeTest("concurrence");
        b.Connecter();
        var id = Poste.Patient(b, "Durand").Id;
        var vm = Poste.Ecran<PatientsViewModel>(b);
        vm.Load();
        Poste.SansOdontogramme(() => vm.OuvrirFiche(id));
        // A separate context changes the phone number after the record was opened, as another
        // workstation would.
        Poste.Ecrire(b, autrePoste => autrePoste.Patients.Find(id)!.Telephone = "0551 11 11 11");
        vm.EditNotes = "Note du premier poste";
        // This save must not overwrite: the database keeps the other phone number and no notes, so
        // the local edit is dropped, not merged.
        Poste.SansOdontogramme(() => vm.SauvegarderPatientCommand.Execute(null));
        Assert.Equal(("0551 11 11 11", (string?)null), Poste.Lire(b, db => (db.Patients.Find(id)!.Telephone, db.Patients.Find(id)!.Notes)));
        Assert.Equal(("0551 11 11 11", ""), (vm.EditTelephone, vm.EditNotes)); // la fiche à jour est réaffichée

        // A second save on the reloaded record goes through.
        vm.EditNotes = "Refaite";
        Poste.SansOdontogramme(() => vm.SauvegarderPatientCommand.Execute(null));
        Assert.Equal("✓ Fiche patient enregistrée.", vm.Message);
        Assert.Equal("Refaite", Poste.Lire(b, db => db.Patients.Find(id)!.Notes));
    }

    [Fact]
    public void Le_stock_d_un_devis_ne_se_decompte_qu_une_fois_et_les_manques_sont_nommes()
    {
        using var b = new BaseDeTest("decompte");
        var devis = new Devis { PatientId = Poste.Patient(b, "Durand").Id, DateCreation = DateTime.Now };
        Poste.Ecrire(b, db =>
        {
            var implant = db.Actes.Single(a => a.Libelle == "Implant");
            // Implant needs 3 gloves with only 2 in stock, and 1 screw with 5 in stock.
            db.KitsActe.AddRange(new KitActe { ActeId = implant.Id, Quantite = 3, Article = new Article { Nom = "Gants", QuantiteStock = 2 } },
                new KitActe { ActeId = implant.Id, Quantite = 1, Article = new Article { Nom = "Vis", QuantiteStock = 5 } });
            devis.Lignes.Add(new LigneDevis { ActeId = implant.Id, Libelle = implant.Libelle, PrixUnitaire = implant.Tarif });
            db.Devis.Add(devis);
        });
        var stock = Poste.Ecran<StockService>(b);
        // The first count succeeds but names Gants as short.
        Assert.Equal(new ResultatStock(true, "✓ Stock décompté — insuffisant pour : Gants"), stock.DecompterDevis(devis.Id));
        // A second count on the same devis is refused.
        Assert.Equal(new ResultatStock(false, "⚠ Stock déjà décompté pour ce devis."), stock.DecompterDevis(devis.Id));
        // Gloves fall to 0, not below, and screws to 4.
        Assert.Equal(new[] { ("Gants", 0m), ("Vis", 4m) }, Poste.Lire(b, db => db.Articles.OrderBy(a => a.Nom).AsEnumerable().Select(a => (a.Nom, a.QuantiteStock)).ToList()));
        // The movements record what was actually taken: 1 screw and 2 gloves, not the 3 gloves
        // required.
        Assert.Equal(new[] { 1m, 2m }, Poste.Lire(b, db => db.MouvementsStock.OrderBy(m => m.Quantite).Select(m => m.Quantite).ToList()));
    }

    [Fact]
    public void La_validite_d_un_devis_annonce_son_echeance_ou_son_expiration()
    {
        using var b = new BaseDeTest("validite");
        b.Connecter();
        // Created 40 days ago at 09:00 with 30 days of validity, so it expired 10 days ago.
        var cree = DateTime.Today.AddDays(-40).AddHours(9);
        Poste.Ecrire(b, db => db.Devis.Add(new Devis { PatientId = db.Patients.First().Id, DateCreation = cree, ValiditeJours = 30 }));
        var vm = Poste.Ecran<DevisViewModel>(b);
        vm.Load();
        vm.Selection = vm.Devis.Single();
        Assert.Equal($"Expiré depuis le {cree.AddDays(30):dd/MM/yyyy}", vm.ValiditeText);
        // 60 days moves the end date to 20 days from now.
        vm.ValiditeJours = 60;
        Assert.Equal($"Valable jusqu'au {cree.AddDays(60):dd/MM/yyyy}", vm.ValiditeText);
        vm.ValiditeJours = 0; // « 0 ou moins vaut 30 jours »
        // Setting the property alone stores the value, with no save command, and the 0 set above
        // is stored as 30.
        Assert.Equal(30, Poste.Lire(b, db => db.Devis.Single().ValiditeJours));
    }
}
