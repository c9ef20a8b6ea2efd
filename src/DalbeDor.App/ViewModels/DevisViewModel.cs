/*
 * Drives the quotes (devis) screen. It lists quotes and shows the selected quote's lines,
 * payments, totals, validity and estimated material cost, and runs the commands that change them.
 * Setting Selection stores the quote Id in _devisId and loads its detail, and every quote command
 * returns early with a message while _devisId is null. Each operation opens its own short-lived
 * DbContext from the factory, saves, then calls Refresh to reload the list and the detail.
 * Patients and Actes are only filled by Load, and every amount passes through Somme, so the view
 * depends on the "finances" permission.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using DalbeDor.App.Services;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class DevisViewModel : ObservableObject
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly PdfService _pdf;
    private readonly SessionService _session;
    private readonly AuditService _audit;
    private readonly StockService _stock;
    public bool PeutFinances => _session.Peut("finances");
    private string Somme(decimal montant) => PeutFinances ? $"{montant:N0} DA" : "—"; // sans le droit « finances », les montants sont masqués
    public DevisViewModel(IDbContextFactory<DalbeDorDbContext> factory, PdfService pdf,
        SessionService session, AuditService audit, StockService stock)
    { _factory = factory; _pdf = pdf; _session = session; _audit = audit; _stock = stock; }

    [ObservableProperty] private ObservableCollection<DevisItem> devis = new();
    [ObservableProperty] private DevisItem? selection;
    [ObservableProperty] private ObservableCollection<Patient> patients = new();
    [ObservableProperty] private ObservableCollection<Acte> actes = new();
    [ObservableProperty] private Patient? nouveauPatient;
    [ObservableProperty] private bool detailVisible;
    [ObservableProperty] private string detailTitre = "";
    [ObservableProperty] private string detailPatient = "";
    [ObservableProperty] private string detailStatut = "";
    [ObservableProperty] private ObservableCollection<LigneItem> lignes = new();
    [ObservableProperty] private ObservableCollection<PaiementItem> paiements = new();
    [ObservableProperty] private string totalText = "0 DA";
    [ObservableProperty] private string payeText = "0 DA";
    [ObservableProperty] private string resteText = "0 DA";
    [ObservableProperty] private string coutMatiereText = "0 DA";
    [ObservableProperty] private string margeText = "0 DA";
    [ObservableProperty] private Acte? ligneActe;
    [ObservableProperty] private int ligneQuantite = 1;

    /// <summary>
    /// Sentinel Id for the "Other" entry that Load puts at the top of Actes. Picking it sets
    /// LigneAutre, and AjouterLigne then uses the free label and price and stores a null ActeId.
    /// </summary>
    public const int ActeAutre = -1;

    /// <summary>Acte ponctuel hors catalogue : libellé libre + prix à la volée.</summary>
    [ObservableProperty] private string ligneLibelle = "";

    [ObservableProperty] private decimal lignePrix;
    [ObservableProperty] private bool ligneAutre;
    [ObservableProperty] private decimal paiementMontant;
    [ObservableProperty] private int validiteJours = 30;
    [ObservableProperty] private string validiteText = "";
    [ObservableProperty] private string message = "";
    /// <summary>
    /// Id of the selected quote, kept apart from Selection because each reload replaces the Devis
    /// collection. All commands act on this Id.
    /// </summary>
    private int? _devisId;
    /// <summary>
    /// True while ChargerDetail writes ValiditeJours, so that OnValiditeJoursChanged does not save
    /// the loaded value back to the database.
    /// </summary>
    private bool _majValidite;

    partial void OnSelectionChanged(DevisItem? value)
    {
        // Clearing the selection hides the detail pane and makes the quote commands fall back to
        // their "select a quote" message.
        if (value is null) { DetailVisible = false; _devisId = null; return; }
        _devisId = value.Id;
        ChargerDetail(value.Id);
    }

    partial void OnLigneActeChanged(Acte? value)
    {
        LigneAutre = value?.Id == ActeAutre;
        // Going back to a catalogue act clears the free-entry fields, so old values do not come
        // back when "Other" is picked again.
        if (!LigneAutre) { LigneLibelle = ""; LignePrix = 0; }
    }

    public void Load()
    {
        using var db = _factory.CreateDbContext();
        Patients = new ObservableCollection<Patient>(
            db.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList());
        var liste = new ObservableCollection<Acte> { new() { Id = ActeAutre, Libelle = "✎  Autre (à saisir)" } };
        foreach (var a in db.Actes.OrderBy(a => a.Libelle).ToList()) liste.Add(a);
        Actes = liste;
        ChargerListe(db);
        // Reloads the detail pane for the remembered quote after the list and catalogue are
        // rebuilt.
        if (_devisId.HasValue) ChargerDetail(_devisId.Value);
    }

    private void ChargerListe(DalbeDorDbContext db)
    {
        var idSelectionne = _devisId; // ne pas perdre la sélection au rechargement
        var liste = db.Devis.Include(d => d.Patient).Include(d => d.Lignes)
            .OrderByDescending(d => d.DateCreation).ToList();
        // Numero pads the Id to four digits: Id 7 gives "D-0007", and Id 12345 gives "D-12345".
        Devis = new ObservableCollection<DevisItem>(liste.Select(d => new DevisItem
        {
            Id = d.Id, Numero = $"D-{d.Id:0000}", Patient = d.Patient?.NomComplet ?? "—",
            Total = Somme(d.Total), Statut = StatutLabel(d.Statut)
        }));
        // Selects the item with the remembered Id in the new collection. If that quote no longer
        // exists, FirstOrDefault gives null and OnSelectionChanged hides the detail.
        if (idSelectionne.HasValue)
            Selection = Devis.FirstOrDefault(x => x.Id == idSelectionne.Value);
    }

    private void ChargerDetail(int id)
    {
        using var db = _factory.CreateDbContext();
        var d = db.Devis.Include(x => x.Patient).Include(x => x.Lignes).FirstOrDefault(x => x.Id == id);
        // The quote may have been removed since it was selected. In that case the pane is hidden
        // and nothing else is loaded.
        if (d is null) { DetailVisible = false; return; }
        var reglements = db.Paiements.Where(p => p.DevisId == id).OrderBy(p => p.Date).ToList();
        DetailVisible = true;
        DetailTitre = $"Devis D-{d.Id:0000}";
        DetailPatient = d.Patient?.NomComplet ?? "—";
        DetailStatut = StatutLabel(d.Statut);
        // The guard flag stops this assignment from being written back to the database. A stored
        // value of 0 or less is shown as 30.
        _majValidite = true;
        ValiditeJours = d.ValiditeJours > 0 ? d.ValiditeJours : 30;
        _majValidite = false;
        MajTexteValidite(d.DateExpiration);
        Lignes = new ObservableCollection<LigneItem>(d.Lignes.Select(l => new LigneItem
        {
            Id = l.Id, Libelle = l.Libelle, Quantite = l.Quantite,
            PrixUnitaire = Somme(l.PrixUnitaire), SousTotal = Somme(l.SousTotal)
        }));
        Paiements = new ObservableCollection<PaiementItem>(reglements.Select(p => new PaiementItem
        {
            Date = p.Date.ToString("dd/MM/yyyy"), Montant = Somme(p.Montant), Moyen = p.Moyen ?? ""
        }));
        var total = d.Total;
        var paye = reglements.Sum(p => p.Montant);
        var reste = total - paye;
        TotalText = Somme(total);
        PayeText = Somme(paye);
        // Overpayment also counts as settled. With a total of 50000 and 60000 paid, reste is
        // -10000, which shows "Soldé ✓".
        ResteText = !PeutFinances ? "—" : reste <= 0 ? "Soldé ✓" : $"{reste:N0} DA";
        // Estimation du coût matière : BOM × quantités des actes du devis
        var acteIds = d.Lignes.Where(l => l.ActeId.HasValue).Select(l => l.ActeId!.Value).Distinct().ToList();
        // All kits for the quote's acts come in one query, and purchase prices come in one more,
        // held in a dictionary keyed by article Id.
        var kits = db.KitsActe.Where(k => acteIds.Contains(k.ActeId)).ToList();
        var artIds = kits.Select(k => k.ArticleId).Distinct().ToList();
        var prix = db.Articles.Where(a => artIds.Contains(a.Id)).ToDictionary(a => a.Id, a => a.PrixAchat);
        decimal cout = 0;
        // Free-entry lines have no ActeId and add nothing. For example, a line with quantity 2
        // whose act uses 3 units of an article priced 100 adds 3 × 2 × 100 = 600. An article with
        // no price counts as 0.
        foreach (var l in d.Lignes.Where(l => l.ActeId.HasValue))
            foreach (var k in kits.Where(k => k.ActeId == l.ActeId))
                cout += k.Quantite * l.Quantite * (prix.TryGetValue(k.ArticleId, out var c) ? c : 0);
        // The cost is always recomputed from current purchase prices. StockConsomme only adds the
        // "deducted" marker.
        CoutMatiereText = d.StockConsomme ? $"{Somme(cout)} (décompté ✓)" : Somme(cout);
        // The margin is the quote total minus the material cost, and it can be negative.
        MargeText = Somme(total - cout);
    }

    private void MajTexteValidite(DateTime expiration)
    {
        // Only calendar days count, not the time of day. A quote expiring today gives 0 and shows
        // "(plus que 0 j)"; one that expired yesterday gives -1 and shows as expired.
        var jours = (expiration.Date - DateTime.Today).Days;
        ValiditeText = jours < 0 ? $"Expiré depuis le {expiration:dd/MM/yyyy}"
            : $"Valable jusqu'au {expiration:dd/MM/yyyy}" + (jours <= 7 ? $" (plus que {jours} j)" : "");
    }

    partial void OnValiditeJoursChanged(int value)
    {
        // Skips saving while a quote is being loaded and when no quote is selected.
        if (_majValidite || _devisId is null) return;
        // Zero or negative input is saved as 30, matching the default used when loading.
        var j = value <= 0 ? 30 : value;
        using var db = _factory.CreateDbContext();
        var d = db.Devis.Find(_devisId.Value);
        if (d is null) return;
        d.ValiditeJours = j;
        db.SaveChanges();
        MajTexteValidite(d.DateExpiration);
    }

    private void Refresh()
    {
        // The list's context is disposed before ChargerDetail opens its own.
        using (var db = _factory.CreateDbContext()) ChargerListe(db);
        if (_devisId.HasValue) ChargerDetail(_devisId.Value);
    }

    [RelayCommand]
    private void CreerDevis()
    {
        if (NouveauPatient is null) { Message = "⚠ Choisissez un patient."; return; }
        int newId;
        using (var db = _factory.CreateDbContext())
        {
            var d = new Devis { PatientId = NouveauPatient.Id, Statut = StatutDevis.EnAttente, DateCreation = DateTime.Now };
            db.Devis.Add(d);
            db.SaveChanges();
            // SaveChanges has filled in the generated key, which is needed to select the new
            // quote.
            newId = d.Id;
        }
        Message = "✓ Devis créé — ajoutez des actes.";
        // Reloads the list so the new quote is in it, then selects it. This sets _devisId and
        // shows its empty detail.
        using (var db2 = _factory.CreateDbContext()) ChargerListe(db2);
        Selection = Devis.FirstOrDefault(x => x.Id == newId);
    }

    [RelayCommand]
    private void AjouterLigne()
    {
        if (_devisId is null) { Message = "⚠ Sélectionnez un devis."; return; }
        if (LigneActe is null) { Message = "⚠ Choisissez un acte."; return; }
        string libelle;
        decimal prix;
        if (LigneAutre)
        {
            libelle = LigneLibelle.Trim();
            prix = LignePrix;
            if (libelle.Length < 2) { Message = "⚠ Indiquez le libellé de l'acte."; return; }
            if (prix <= 0) { Message = "⚠ Indiquez le prix de cet acte."; return; }
        }
        else { libelle = LigneActe.Libelle; prix = LigneActe.Tarif; }
        using (var db = _factory.CreateDbContext())
        {
            // A quantity of 0 or less is stored as 1. Free lines get a null ActeId, which leaves
            // them out of the material cost.
            db.LignesDevis.Add(new LigneDevis {
                DevisId = _devisId.Value, Libelle = libelle, ActeId = LigneAutre ? null : LigneActe.Id,
                Quantite = LigneQuantite <= 0 ? 1 : LigneQuantite, PrixUnitaire = prix });
            db.SaveChanges();
        }
        LigneQuantite = 1;
        // LigneActe keeps its value; only the quantity and the free-entry fields are reset.
        if (LigneAutre) { LigneLibelle = ""; LignePrix = 0; }
        Message = "✓ Acte ajouté au devis.";
        Refresh();
    }

    [RelayCommand]
    private void SupprimerLigne(LigneItem? item)
    {
        // A line already deleted elsewhere is skipped, but the view is still refreshed.
        if (item is null) return;
        using (var db = _factory.CreateDbContext())
        {
            var l = db.LignesDevis.Find(item.Id);
            if (l is not null) { db.LignesDevis.Remove(l); db.SaveChanges(); }
        }
        Refresh();
    }

    [RelayCommand] private void Accepter() => SetStatut(StatutDevis.Accepte);
    [RelayCommand] private void Refuser() => SetStatut(StatutDevis.Refuse);
    [RelayCommand] private void RemettreEnAttente() => SetStatut(StatutDevis.EnAttente);

    /// <summary>
    /// No transition is checked, so any status can be set from any other.
    /// </summary>
    private void SetStatut(StatutDevis s)
    {
        if (_devisId is null) return;
        using (var db = _factory.CreateDbContext())
        {
            var d = db.Devis.Find(_devisId.Value);
            if (d is not null) { d.Statut = s; db.SaveChanges(); }
        }
        Refresh();
    }

    [RelayCommand]
    private void AjouterPaiement()
    {
        if (_devisId is null) { Message = "⚠ Sélectionnez un devis."; return; }
        if (PaiementMontant <= 0) { Message = "⚠ Montant invalide."; return; }
        using (var db = _factory.CreateDbContext())
        {
            var d = db.Devis.Find(_devisId.Value);
            // The payment method is always "Espèces". Paid and remaining amounts are summed from
            // these rows in ChargerDetail.
            db.Paiements.Add(new Paiement { DevisId = _devisId.Value, PatientId = d?.PatientId ?? 0, Montant = PaiementMontant, Moyen = "Espèces", Date = DateTime.Now });
            db.SaveChanges();
        }
        // Logs the amount before the next line resets PaiementMontant to 0.
        _audit.Log("Paiement devis", $"{PaiementMontant:N0} DA — D-{_devisId:0000}");
        PaiementMontant = 0;
        Message = "✓ Paiement enregistré.";
        Refresh();
    }

    [RelayCommand]
    private void DecompterStock()
    {
        if (_devisId is null) { Message = "⚠ Sélectionnez un devis."; return; }
        // StockService decides whether stock is deducted. Its message is shown either way, and the
        // view is refreshed only when a deduction happened.
        var r = _stock.DecompterDevis(_devisId.Value);
        Message = r.Message;
        if (!r.Effectue) return;
        Refresh(); // affiche le coût matière désormais décompté
    }

    [RelayCommand]
    private void ExporterPdf()
    {
        if (_devisId is null) { Message = "⚠ Sélectionnez un devis."; return; }
        try
        {
            // GenererDevis returns a file path, which is opened with the shell's associated
            // application. Any exception from generating or opening the file ends up in Message.
            var path = _pdf.GenererDevis(_devisId.Value);
            Message = "✓ PDF généré (ouverture…).";
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Message = "⚠ Erreur PDF : " + ex.Message; }
    }

    /// <summary>
    /// Any status other than Accepte or Refuse, EnAttente included, shows as pending.
    /// </summary>
    private static string StatutLabel(StatutDevis s) => s switch
    { StatutDevis.Accepte => "✓ Accepté", StatutDevis.Refuse => "✗ Refusé", _ => "⏳ En attente" };
}
