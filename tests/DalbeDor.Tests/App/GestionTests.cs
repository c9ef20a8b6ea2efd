/*
 * Tests for the management screens: stock, lab work, cash desk, statistics, amounts hidden without
 * the finances permission, and kiosk appointment requests. Gerance gathers the shared steps: it
 * opens a session and resolves a screen from the container, saves seed entities, finds the first
 * patient and reads the journal's actions in order. Each test seeds its base, opens a screen,
 * calls Load, drives its commands with text inputs, then checks the displayed strings, the stored
 * rows and the journal.
 */
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalbeDor.Tests.App;

/// <summary>Les écrans de gestion dans les tests : session ouverte, écran tel que le conteneur du programme le donne.</summary>
internal static class Gerance
{
    /// <summary>
    /// Connecting first means the view model is created under an open session.
    /// </summary>
    public static T Ecran<T>(BaseDeTest b) where T : notnull { b.Connecter(); return b.Services.GetRequiredService<T>(); }

    /// <summary>
    /// Everything is saved in one SaveChanges; the generated Ids are then set on the passed
    /// objects, which callers read afterwards, as with a.Id or partiel.Id.
    /// </summary>
    public static void Ajouter(BaseDeTest b, params object[] entites) { using var db = b.Db(); db.AddRange(entites); db.SaveChanges(); }

    /// <summary>
    /// Returns the patient with the lowest Id; First throws if the base holds no patient.
    /// </summary>
    public static int PremierPatient(BaseDeTest b) { using var db = b.Db(); return db.Patients.OrderBy(p => p.Id).First().Id; }

    public static string[] Journal(BaseDeTest b)
    {
        using var db = b.Db();
        // Actions come back oldest first, in insertion order.
        return db.JournalActions.OrderBy(j => j.Id).Select(j => j.Action).ToArray();
    }
}

public class GestionTests
{
    [Fact]
    public void Stock_article_cree_entree_et_sortie_listees_et_auditees()
    {
        using var b = new BaseDeTest("g_stock");
        var vm = Gerance.Ecran<StockViewModel>(b);
        vm.Load();
        // A blank name is refused and creates no article.
        vm.NouveauNom = " ";
        vm.AjouterArticleCommand.Execute(null);
        Assert.StartsWith("⚠", vm.MessageCreation);
        Assert.Empty(vm.Articles);
        // "12 DA" is not a number, so creation is refused.
        vm.NouveauNom = "Gants nitrile"; vm.NouveauSeuil = "5"; vm.NouveauPrix = "12 DA";
        vm.AjouterArticleCommand.Execute(null);
        Assert.Equal("⚠ Seuil d'alerte ou prix d'achat invalide.", vm.MessageCreation);
        Assert.Empty(vm.Articles);
        vm.NouveauPrix = "12,5";
        vm.AjouterArticleCommand.Execute(null);
        // The new article starts at 0, below its threshold of 5, so it is flagged low, and its
        // detail panel opens.
        Assert.True(Assert.Single(vm.Articles).EstBas && vm.DetailVisible);
        vm.MvtQuantite = "10"; vm.EntreeCommand.Execute(null);
        vm.MvtQuantite = "3"; vm.MvtNote = "Bloc 2"; vm.SortieCommand.Execute(null);
        // 10 in and 3 out leave 7, above the threshold, so the article is no longer low and there
        // are no alerts.
        Assert.Equal(("7 unité", false, 0), (vm.DetailStock, vm.Articles.Single().EstBas, vm.NbAlertes));
        // Stock value is 7 × 12.5 = 87.5.
        Assert.Equal(BaseDeTest.Da(7 * 12.5m), vm.ValeurStockTotal);
        // Movements are listed newest first, with an empty note shown as "".
        Assert.Equal(new[] { ("⬇ Sortie", "Bloc 2"), ("⬆ Entrée", "") }, vm.Mouvements.Select(m => (m.Type, m.Note)));
        Assert.Equal(new[] { "Entrée stock", "Sortie stock" }, Gerance.Journal(b));
    }

    [Fact]
    public void Stock_sortie_au_dela_du_stock_ou_quantite_nulle_refusee_sans_trace()
    {
        using var b = new BaseDeTest("g_stock_refus");
        var vm = Gerance.Ecran<StockViewModel>(b);
        vm.Load();
        vm.NouveauNom = "Compresses"; vm.AjouterArticleCommand.Execute(null);
        vm.MvtQuantite = "4"; vm.EntreeCommand.Execute(null);
        // Taking out 4.5 when 4 are in stock is refused.
        vm.MvtQuantite = "4,5"; vm.SortieCommand.Execute(null);
        Assert.StartsWith("⚠ Stock insuffisant", vm.MessageMouvement);
        vm.MvtQuantite = "0"; vm.SortieCommand.Execute(null);
        Assert.Equal("⚠ Quantité invalide.", vm.MessageMouvement);
        // Neither refusal changes the stock, the movements or the journal.
        Assert.Equal("4 unité", vm.DetailStock);
        Assert.Single(vm.Mouvements);
        Assert.Equal(new[] { "Entrée stock" }, Gerance.Journal(b));
    }

    [Fact]
    public void Stock_sorties_simultanees_de_plusieurs_postes_jamais_sous_zero()
    {
        using var b = new BaseDeTest("g_stock_conflit");
        var a = new Article { Nom = "Carpules", QuantiteStock = 5 };
        Gerance.Ajouter(b, a);
        var stock = b.Services.GetRequiredService<StockService>();
        var resultats = new ResultatStock[10];
        // Ten concurrent withdrawals of one unit run against a stock of 5.
        Parallel.For(0, resultats.Length, new ParallelOptions { MaxDegreeOfParallelism = 8 },
            i => resultats[i] = stock.Mouvement(a.Id, TypeMouvement.Sortie, 1, ""));
        // Exactly five succeed, and every other one reports insufficient stock.
        Assert.Equal(5, resultats.Count(r => r.Effectue));
        Assert.All(resultats.Where(r => !r.Effectue), r => Assert.StartsWith("⚠ Stock insuffisant", r.Message));
        using var verif = b.Db();
        // Stock ends at 0, with one movement row per successful withdrawal.
        Assert.Equal((0m, 5), (verif.Articles.Single().QuantiteStock, verif.MouvementsStock.Count()));
    }

    [Fact]
    public void Labo_travail_envoye_en_retard_puis_recu_et_pose()
    {
        using var b = new BaseDeTest("g_labo");
        var vm = Gerance.Ecran<LaboViewModel>(b);
        vm.Load();
        vm.NouvelleNature = "Couronne 26";
        vm.EnvoyerCommand.Execute(null);
        Assert.Equal("⚠ Choisissez un patient.", vm.Message);
        // The patient is now set but the nature is blank, which gets its own warning.
        vm.NouveauPatient = vm.Patients[0]; vm.NouvelleNature = " ";
        vm.EnvoyerCommand.Execute(null);
        Assert.StartsWith("⚠ Précisez", vm.Message);
        Assert.Empty(vm.Travaux);
        // "12 000" with a space is refused as a cost.
        vm.NouvelleNature = "Couronne 26"; vm.NouveauCout = "12 000";
        vm.EnvoyerCommand.Execute(null);
        Assert.Equal("⚠ Coût invalide (ex. : 12000,50).", vm.Message);
        Assert.Empty(vm.Travaux);
        vm.NouveauLabo = "Labo Sétif"; vm.NouveauCout = "12000,50";
        // A return date of yesterday makes the job late as soon as it is sent.
        vm.NouvelleDateRetour = DateTime.Today.AddDays(-1);
        vm.EnvoyerCommand.Execute(null);
        var t = Assert.Single(vm.Travaux);
        Assert.True(t.EnRetard && t.PeutRecevoir);
        Assert.Equal((BaseDeTest.Da(12000.5m), 1, 1), (t.Cout, vm.NbEnCours, vm.NbRetards));
        // Once received, the job is no longer late and can be marked as placed.
        vm.MarquerRecuCommand.Execute(t);
        t = vm.Travaux.Single();
        Assert.Equal(("📥 Reçu", false, true), (t.Statut, t.EnRetard, t.PeutPoser));
        vm.MarquerPoseCommand.Execute(t);
        // A placed job no longer counts as in progress.
        Assert.Equal(("✓ Posé", 0), (vm.Travaux.Single().Statut, vm.NbEnCours));
        using var db = b.Db();
        var enBase = db.TravauxLabo.Single();
        // The base keeps the exact decimal cost, 12000.50.
        Assert.Equal((StatutLabo.Pose, 12000.50m), (enBase.Statut, enBase.Cout));
    }

    [Fact]
    public void Caisse_encaissement_direct_journal_du_jour_total_du_mois_navigation_et_export()
    {
        using var b = new BaseDeTest("g_caisse");
        // One payment yesterday at 10:00 and one 40 days ago, which always falls in an earlier
        // month.
        var (hier, loin, p) = (DateTime.Today.AddDays(-1).AddHours(10), DateTime.Today.AddDays(-40), Gerance.PremierPatient(b));
        Gerance.Ajouter(b, new Paiement { PatientId = p, Montant = 1000, Date = hier, Moyen = "Chèque" },
            new Paiement { PatientId = p, Montant = 7000, Date = loin });
        var vm = Gerance.Ecran<CaisseViewModel>(b);
        vm.Load();
        vm.EncMontant = "2500";
        vm.EncaisserCommand.Execute(null);
        Assert.Equal("⚠ Choisissez un patient.", vm.Message);
        // With the patient chosen, a zero amount is refused and no payment is recorded.
        vm.EncPatient = vm.PatientsDisponibles[0]; vm.EncMontant = "0";
        vm.EncaisserCommand.Execute(null);
        Assert.Equal(("⚠ Montant invalide.", 0), (vm.Message, vm.NbPaiementsJour));
        vm.EncMontant = "2500";
        vm.EncaisserCommand.Execute(null);
        // Mois keeps the amounts in the same month as jour. On the first of a month, yesterday's
        // 1000 belongs to the previous month, so today's monthly total is 2500 alone.
        decimal[] Mois(DateTime jour) => new[] { (hier, 1000m), (DateTime.Now, 2500m), (loin, 7000m) }
            .Where(x => x.Item1.Year == jour.Year && x.Item1.Month == jour.Month).Select(x => x.Item2).ToArray();
        var ligne = Assert.Single(vm.Paiements);
        // A direct payment carries the fixed reference and defaults to cash.
        Assert.Equal(("Encaissement direct", BaseDeTest.Da(2500), "Espèces"), (ligne.Reference, ligne.Montant, ligne.Moyen));
        Assert.Equal((BaseDeTest.Da(2500), BaseDeTest.Da(Mois(DateTime.Today).Sum())), (vm.TotalJour, vm.TotalMois));
        Assert.Equal(new[] { "Encaissement" }, Gerance.Journal(b));
        // Going back one day shows yesterday's cheque and that day's month total.
        vm.JourPrecedentCommand.Execute(null);
        Assert.Equal("Chèque", Assert.Single(vm.Paiements).Moyen);
        Assert.Equal((BaseDeTest.Da(1000), BaseDeTest.Da(Mois(hier).Sum())), (vm.TotalJour, vm.TotalMois));
        vm.AujourdhuiCommand.Execute(null);
        Assert.Equal(BaseDeTest.Da(2500), vm.TotalJour);
        var csv = Path.GetTempFileName();
        // EcrireMois writes the current month's payments.
        vm.EcrireMois(csv);
        var lignes = File.ReadAllLines(csv);
        File.Delete(csv);
        // One row per payment of the month plus two, the last being the total row.
        Assert.Equal(Mois(DateTime.Today).Length + 2, lignes.Length);
        Assert.Contains(lignes, l => l.EndsWith(";Encaissement direct;2500;Espèces"));
        Assert.Equal($";;;TOTAL;{Mois(DateTime.Today).Sum()};", lignes[^1]);
    }

    [Fact]
    public void Statistiques_chiffre_d_affaires_des_paiements_et_devis_acceptes_impayes()
    {
        using var b = new BaseDeTest("g_stats");
        var p = Gerance.PremierPatient(b);
        // Each quote has one line of quantity 2, so its total is twice the price.
        Devis Devis(StatutDevis statut, decimal prix) => new() { PatientId = p, Statut = statut, DateCreation = DateTime.Today,
            Lignes = { new LigneDevis { Libelle = "Acte", Quantite = 2, PrixUnitaire = prix } } };
        // partiel totals 10000 and solde totals 2000.
        var (partiel, solde) = (Devis(StatutDevis.Accepte, 5000), Devis(StatutDevis.Accepte, 1000));
        Gerance.Ajouter(b, partiel, solde, Devis(StatutDevis.EnAttente, 4000));
        // 4000 goes to partiel, 2000 fully pays solde, 500 is tied to no quote, and 9999 falls on
        // the last day of the previous year.
        Gerance.Ajouter(b, new Paiement { PatientId = p, DevisId = partiel.Id, Montant = 4000, Date = DateTime.Now },
            new Paiement { PatientId = p, DevisId = solde.Id, Montant = 2000, Date = DateTime.Now },
            new Paiement { PatientId = p, Montant = 500, Date = DateTime.Now },
            new Paiement { PatientId = p, Montant = 9999, Date = new DateTime(DateTime.Today.Year - 1, 12, 31) });
        var vm = Gerance.Ecran<StatsViewModel>(b);
        vm.Load();
        // The month's and the year's revenue are both 4000 + 2000 + 500 = 6500. CaParMois has one
        // entry per month up to the current one, and the last entry carries the 6500.
        Assert.Equal((BaseDeTest.Da(6500), BaseDeTest.Da(6500), DateTime.Today.Month, BaseDeTest.Da(6500)),
            (vm.CaMois, vm.CaAnnee, vm.CaParMois.Count, vm.CaParMois[^1].Montant));
        // Only partiel is still owed: 10000 total, 4000 paid, 6000 left. solde is fully paid and
        // the pending quote does not count.
        var impaye = Assert.Single(vm.Impayes);
        Assert.Equal((BaseDeTest.Da(10000), BaseDeTest.Da(4000), BaseDeTest.Da(6000)), (impaye.Total, impaye.Paye, impaye.Reste));
        Assert.Equal(BaseDeTest.Da(6000), vm.TotalImpayes);
    }

    [Fact]
    public void Sans_finances_labo_caisse_et_statistiques_masquent_les_montants()
    {
        using var b = new BaseDeTest("g_masque");
        var p = Gerance.PremierPatient(b);
        Gerance.Ajouter(b, new Devis { PatientId = p, Statut = StatutDevis.Accepte, DateCreation = DateTime.Today,
                Lignes = { new LigneDevis { Libelle = "Couronne", PrixUnitaire = 25000 } } },
            new TravailLabo { PatientId = p, Nature = "Bridge", Cout = 8000, DateEnvoi = DateTime.Today },
            new Paiement { PatientId = p, Montant = 3000, Date = DateTime.Now });
        // The practitioner has every permission except Finances.
        b.Connecter(RoleUtilisateur.Praticien, string.Join(",", Securite.Toutes.Where(c => c != Securite.Finances)));
        var (labo, caisse, stats) = (b.Services.GetRequiredService<LaboViewModel>(),
            b.Services.GetRequiredService<CaisseViewModel>(), b.Services.GetRequiredService<StatsViewModel>());
        labo.Load(); caisse.Load(); stats.Load();
        // Amounts appear as "—" in the lab, cash and statistics screens alike.
        Assert.Equal(("—", "—"), (labo.Travaux.Single().Cout, labo.CoutTotalEnCours));
        Assert.Equal(("—", "—", "—"), (caisse.Paiements.Single().Montant, caisse.TotalJour, caisse.TotalMois));
        Assert.Equal(("—", "—", "—"), (stats.CaMois, stats.CaAnnee, stats.TotalImpayes));
        // The unpaid list is empty rather than shown with masked amounts.
        Assert.Empty(stats.Impayes);
    }

    [Fact]
    public void Demandes_du_kiosque_listees_traitees_et_etat_du_kiosque()
    {
        using var b = new BaseDeTest("g_demandes");
        // Three requests, one of them already handled.
        Gerance.Ajouter(b,
            new DemandeRdv { NomPatient = "Ancienne", Telephone = "0550", DateDemande = DateTime.Now.AddDays(-3), Traitee = true },
            new DemandeRdv { NomPatient = "Lina", Telephone = "0661", Motif = "Douleur", DateDemande = DateTime.Now.AddHours(-2) },
            new DemandeRdv { NomPatient = "Omar", Telephone = "0770", DateDemande = DateTime.Now.AddHours(-1) });
        var vm = Gerance.Ecran<ListeAttenteViewModel>(b);
        vm.Load();
        Assert.StartsWith("⚠ Kiosque patient arrêté", vm.EtatKiosque);
        // Requests are listed newest first.
        Assert.Equal(new[] { "Omar", "Lina", "Ancienne" }, vm.Demandes.Select(d => d.NomPatient));
        Assert.Equal(2, vm.NbEnAttente);
        // Demandes[1] is Lina's pending request.
        vm.TraiterCommand.Execute(vm.Demandes[1]);
        // Handling a request keeps the list order.
        Assert.Equal(new[] { ("Omar", false), ("Lina", true), ("Ancienne", true) }, vm.Demandes.Select(d => (d.NomPatient, d.Traitee)));
        Assert.Equal(1, vm.NbEnAttente);
        Assert.Equal(new[] { "Demande de rendez-vous traitée" }, Gerance.Journal(b));
    }
}
