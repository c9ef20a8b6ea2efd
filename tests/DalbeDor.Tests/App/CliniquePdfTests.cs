/*
 * Builds one patient file in a fresh test database, generates each PdfService document from it,
 * and checks the text read back through Poste.Texte. Poste.Texte flattens the pdftotext output to
 * single spaces, so table cells compare as one line. A second test checks the error message each
 * generator throws for an id that does not exist. Expected amounts are formatted with N0 in the
 * culture the tests run under.
 */
using DalbeDor.App.Services;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Xunit;

namespace DalbeDor.Tests.App;

/// <summary>Les documents PDF du cabinet, écrits par PdfService et relus par pdftotext.</summary>
public class CliniquePdfTests
{
    [Fact]
    public void Chaque_document_est_ecrit_avec_le_contenu_du_dossier()
    {
        using var b = new BaseDeTest("pdf");
        var (durand, dr) = (Poste.Patient(b, "Durand"), Poste.Praticien(b));
        var jour = DateTime.Today;
        // The devis totals 2 × 3000 + 1 × 15000 = 21000; the second line sets no quantity and is
        // expected to print as 1. Its validity of 15 days from today gives the "valable jusqu'au"
        // date checked below.
        var devis = new Devis { PatientId = durand.Id, DateCreation = DateTime.Now, ValiditeJours = 15, Lignes =
            { new LigneDevis { Libelle = "Détartrage", Quantite = 2, PrixUnitaire = 3000 }, new LigneDevis { Libelle = "Blanchiment", PrixUnitaire = 15000 } } };
        var ordonnance = new Ordonnance { PatientId = durand.Id, PraticienId = dr.Id, Date = DateTime.Now, Lignes =
            { new LigneOrdonnance { Medicament = "Amoxicilline 1 g", Duree = "7 jours" }, new LigneOrdonnance { Medicament = "Paracétamol 1 g" } } };
        Poste.Ecrire(b, db =>
        {
            // The ordonnance check below therefore expects 29 years, because the 30th birthday is
            // not reached yet.
            db.Patients.Find(durand.Id)!.DateNaissance = jour.AddYears(-30).AddDays(1); // 30 ans demain
            db.AddRange(devis, ordonnance);
            db.EtatsDent.AddRange(new EtatDent { PatientId = durand.Id, Numero = 16, Etat = EtatDentaire.Carie },
                new EtatDent { PatientId = durand.Id, Numero = 36, Etat = EtatDentaire.Couronne });
            // This save gives devis its Id before the payment below refers to it. It also stores
            // the Carie state of tooth 16 before the later Soin state.
            db.SaveChanges();
            db.EtatsDent.Add(new EtatDent { PatientId = durand.Id, Numero = 16, Etat = EtatDentaire.Soin }); // la carie a été soignée
            db.Paiements.Add(new Paiement { PatientId = durand.Id, DevisId = devis.Id, Montant = 5000, Moyen = "Espèces", Date = DateTime.Now });
            // Sixteen honoured visits, one a day going back from yesterday at 09:00: Séance 01 is
            // yesterday and Séance 16 the oldest.
            db.RendezVous.AddRange(Enumerable.Range(1, 16).Select(i => Poste.Rdv(durand, dr, jour.AddDays(-i).AddHours(9), StatutRendezVous.Honore, $"Séance {i:00}")));
            // No Soin carries a price. The feuille de soins is expected to show 3000 for
            // Détartrage, 3500 for the composite and a dash for the hygiene advice, and to leave
            // out the Implant dated four months back.
            db.Soins.AddRange(new Soin { PatientId = durand.Id, Libelle = "Détartrage", Dent = 16, Date = jour },
                new Soin { PatientId = durand.Id, Libelle = "Soin de carie (composite)", Date = jour.AddMonths(-1) },
                new Soin { PatientId = durand.Id, Libelle = "Implant", Date = jour.AddMonths(-4) },
                new Soin { PatientId = durand.Id, Libelle = "Conseils d'hygiène", Date = jour });
        });
        var pdf = Poste.Ecran<PdfService>(b);

        var texte = Poste.Texte(pdf.GenererDevis(devis.Id));
        // Reste à payer is the total minus the single payment: 21000 − 5000 = 16000.
        foreach (var attendu in new[] { $"DEVIS N° D-{devis.Id:0000}", "Patient : Amina Durand", $"Détartrage 2 {3000:N0} DA {6000:N0} DA", $"Blanchiment 1 {15000:N0} DA {15000:N0} DA", $"Total : {21000:N0} DA",
                     $"Déjà payé : {5000:N0} DA", $"Reste à payer : {16000:N0} DA", $"Devis valable 15 jours, soit jusqu'au {jour.AddDays(15):dd/MM/yyyy}" })
            Assert.Contains(attendu, texte);

        texte = Poste.Texte(pdf.GenererFichePatient(durand.Id));
        foreach (var attendu in new[] { "FICHE PATIENT", "Amina Durand", "16 rendez-vous · 1 devis", "Dent 16 : Plombage",
                     "Dent 36 : Couronne", $"{jour.AddDays(-1):dd/MM/yyyy} 09:00 — Séance 01", "Séance 15" })
            Assert.Contains(attendu, texte);
        // Only the latest state of tooth 16 is shown (Soin, printed as Plombage), so the earlier
        // Carie row must not appear.
        Assert.DoesNotContain("Dent 16 : Carie", texte);
        Assert.DoesNotContain("Séance 16", texte); // les 15 derniers rendez-vous seulement

        texte = Poste.Texte(pdf.GenererOrdonnance(ordonnance.Id));
        foreach (var attendu in new[] { "ORDONNANCE", "Yacine Meziane", "Patient : Amina Durand (29 ans)", "1. Amoxicilline 1 g", "Durée : 7 jours", "2. Paracétamol 1 g" })
            Assert.Contains(attendu, texte);

        // The second argument picks the certificate kind, "medical" or "arret", and the third
        // gives the number of days used in the arrêt wording.
        texte = Poste.Texte(pdf.GenererCertificat(durand.Id, "medical", 1, "Extraction de la 36"));
        Assert.Contains("CERTIFICAT MÉDICAL", texte);
        Assert.Contains("Amina Durand, né(e) le", texte);
        Assert.Contains("Constatations : Extraction de la 36.", texte);
        texte = Poste.Texte(pdf.GenererCertificat(durand.Id, "arret", 3, "Cellulite"));
        Assert.Contains("CERTIFICAT D'ARRÊT DE TRAVAIL", texte);
        Assert.Contains($"arrêt de travail de 3 jour(s) à compter du {jour:dd/MM/yyyy}, pour le motif suivant : Cellulite.", texte);

        texte = Poste.Texte(pdf.GenererFeuilleSoins(durand.Id));
        // TOTAL DES HONORAIRES is 3000 + 3500 = 6500; the unpriced hygiene line adds nothing to
        // it.
        foreach (var attendu in new[] { "FEUILLE DE SOINS", "Assuré(e) : Amina Durand", $"{jour:dd/MM/yyyy} Détartrage 16 {3000:N0} DA",
                     $"Soin de carie (composite) — {3500:N0} DA", "Conseils d'hygiène — —", $"TOTAL DES HONORAIRES {6500:N0} DA" })
            Assert.Contains(attendu, texte);
        Assert.DoesNotContain("Implant", texte); // plus de 3 mois
    }

    [Fact]
    public void Un_document_sans_son_dossier_signale_qu_il_est_introuvable()
    {
        using var b = new BaseDeTest("pdfintrouvable");
        var pdf = Poste.Ecran<PdfService>(b);
        // Id 999 matches nothing in this empty base, so every generator must throw
        // InvalidOperationException. The three generators that start from a patient share the
        // Patient introuvable message.
        Assert.Equal("Devis introuvable.", Assert.Throws<InvalidOperationException>(() => pdf.GenererDevis(999)).Message);
        Assert.Equal("Ordonnance introuvable.", Assert.Throws<InvalidOperationException>(() => pdf.GenererOrdonnance(999)).Message);
        foreach (var generer in new Func<string>[] { () => pdf.GenererFichePatient(999), () => pdf.GenererCertificat(999, "medical", 1, ""), () => pdf.GenererFeuilleSoins(999) })
            Assert.Equal("Patient introuvable.", Assert.Throws<InvalidOperationException>(generer).Message);
    }
}
