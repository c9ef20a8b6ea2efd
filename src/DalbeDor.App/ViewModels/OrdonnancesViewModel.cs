/*
 * Drives the prescription screen: the list, the detail panel, creating prescriptions, adding and
 * removing their lines, exporting to PDF and deleting. Each operation opens its own short-lived
 * DbContext from the factory and then rebuilds the bound collections from the database.
 * _ordonnanceId holds the open prescription; OnSelectionChanged sets it, and Load and Refresh use
 * it to restore the selection after a rebuild. Deleting asks for confirmation first, then hands
 * the request to SuppressionService, which either deletes at once or records a request for the
 * manager.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class OrdonnancesViewModel : ObservableObject
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly PdfService _pdf;
    /// <summary>
    /// Id of the open prescription, or null when none is open; the line commands and the PDF export
    /// refuse to run while it is null.
    /// </summary>
    private int? _ordonnanceId;

    public OrdonnancesViewModel(IDbContextFactory<DalbeDorDbContext> factory, PdfService pdf,
        SuppressionService? suppression = null)
    {
        _factory = factory;
        _pdf = pdf;
        // The service is optional; when it is absent, PeutSupprimer is false and EffacerOrdonnance
        // refuses.
        _suppression = suppression;
    }
    // ---- Suppression sécurisée ----
    private readonly SuppressionService? _suppression;
    /// <summary>
    /// Comparing with true turns a missing service into false.
    /// </summary>
    public bool PeutSupprimer => _suppression?.PeutDemander == true;
    public string LibelleSuppression => _suppression?.EstApprobateur == true ? "🗑 Supprimer" : "🗑 Demander la suppression";

    [RelayCommand]
    private void SupprimerOrdonnance()
    {
        if (Selection is null) { Message = "⚠ Sélectionnez une ordonnance."; return; }
        if (!PeutSupprimer) { Message = "⚠ Vous n'avez pas l'autorisation de supprimer une ordonnance."; return; }

        var o = Selection;
        // Only chooses the wording of the dialog; whether anything is really deleted is decided by
        // Traiter.
        var approb = _suppression?.EstApprobateur == true;

        var confirmer = System.Windows.MessageBox.Show(
            (approb
                ? "Supprimer définitivement cette ordonnance ?"
                : "Demander au gérant la suppression de cette ordonnance ?")
            + "\n\n" + $"{o.Numero} — {o.Patient}\nDu {o.Date} · {o.NbLignes} médicament(s)\n\n"
            + (approb
                ? "Cette suppression sera enregistrée dans le journal d'activité."
                : "Rien ne sera effacé tant que le gérant n'aura pas approuvé."),
            "DalbeDor — ordonnance", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

        if (confirmer != System.Windows.MessageBoxResult.Yes) return;
        // Passes o, which was captured before the modal dialog opened.
        EffacerOrdonnance(o);
    }

    /// <summary>Suppression effective, ou demande de suppression transmise au gérant,
    /// selon les droits de l'utilisateur.</summary>
    internal bool EffacerOrdonnance(OrdonnanceItem item)
    {
        if (_suppression is null) { Message = "⚠ Autorisation refusée."; return false; }
        var resume = $"{item.Numero} · {item.Patient} · du {item.Date} · {item.NbLignes} médicament(s)";
        // Traiter returns whether the item was deleted, whether a request is now pending, and a
        // message that is shown in every case.
        var (supprime, enAttente, msg) = _suppression.Traiter(DalbeDor.Domain.Enums.CibleSuppression.Ordonnance, item.Id, resume);
        Message = msg;
        // Only a real deletion resets the state: the id is cleared before Load so that Load does
        // not try to reopen the removed prescription.
        if (supprime) { _ordonnanceId = null; Selection = null; DetailVisible = false; Load(); }
        // True when the prescription was deleted or a request is pending; false when the request
        // was refused.
        return supprime || enAttente;
    }

    [ObservableProperty] private ObservableCollection<OrdonnanceItem> ordonnances = new();
    [ObservableProperty] private OrdonnanceItem? selection;

    partial void OnSelectionChanged(OrdonnanceItem? value)
    {
        // Clearing the selection also forgets the id, which disables the line commands and the PDF
        // export.
        if (value is null) { DetailVisible = false; _ordonnanceId = null; return; }
        _ordonnanceId = value.Id;
        ChargerDetail(value.Id);
    }

    // --- Création ---
    [ObservableProperty] private ObservableCollection<Patient> patients = new();
    [ObservableProperty] private ObservableCollection<Praticien> praticiens = new();
    [ObservableProperty] private Patient? nouveauPatient;
    [ObservableProperty] private Praticien? nouveauPraticien;
    [ObservableProperty] private bool detailVisible;
    [ObservableProperty] private string detailTitre = "";
    [ObservableProperty] private string detailPatient = "";
    [ObservableProperty] private ObservableCollection<LigneOrdonnanceItem> lignes = new();

    // --- Ajout de lignes ---
    [ObservableProperty] private string ligneMedicament = "";
    [ObservableProperty] private string lignePosologie = "";
    [ObservableProperty] private string ligneDuree = "";

    // --- Modèles ---
    [ObservableProperty] private ObservableCollection<ModeleRx> modeles = new();
    [ObservableProperty] private ModeleRx? modeleSel;

    [ObservableProperty] private string message = "";

    public void Load()
    {
        using var db = _factory.CreateDbContext();
        Patients = new ObservableCollection<Patient>(db.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList());
        Praticiens = new ObservableCollection<Praticien>(db.Praticiens.Where(p => p.Actif).ToList());
        // The ??= keeps the practitioner already chosen across reloads; the first active one is
        // picked only when none is set.
        NouveauPraticien ??= Praticiens.FirstOrDefault();
        Modeles = new ObservableCollection<ModeleRx>(db.ModelesRx.OrderBy(m => m.Medicament).ToList());
        ChargerListe(db);
        // Reopens the detail panel for the prescription still tracked after the list was rebuilt.
        if (_ordonnanceId.HasValue) ChargerDetail(_ordonnanceId.Value);
    }

    private void ChargerListe(DalbeDorDbContext db)
    {
        // Copied before the rebuild, because setting Selection below runs OnSelectionChanged,
        // which rewrites _ordonnanceId.
        var idSelectionne = _ordonnanceId;
        var liste = db.Ordonnances.Include(o => o.Patient).Include(o => o.Lignes)
            .OrderByDescending(o => o.Date).ToList();
        Ordonnances = new ObservableCollection<OrdonnanceItem>(liste.Select(o => new OrdonnanceItem
        {
            Id = o.Id, Numero = $"O-{o.Id:0000}",
            Patient = o.Patient?.NomComplet ?? "—",
            Date = o.Date.ToString("dd/MM/yyyy"),
            NbLignes = o.Lignes.Count
        }));
        // Restores the selection by id; if the prescription is gone, FirstOrDefault returns null
        // and OnSelectionChanged hides the detail and clears the id.
        if (idSelectionne.HasValue)
            Selection = Ordonnances.FirstOrDefault(x => x.Id == idSelectionne.Value);
    }

    private void ChargerDetail(int id)
    {
        using var db = _factory.CreateDbContext();
        var o = db.Ordonnances.Include(x => x.Patient).Include(x => x.Lignes).FirstOrDefault(x => x.Id == id);
        // An unknown id hides the panel but leaves _ordonnanceId unchanged.
        if (o is null) { DetailVisible = false; return; }
        DetailVisible = true;
        DetailTitre = $"Ordonnance O-{o.Id:0000} — {o.Date:dd/MM/yyyy}";
        DetailPatient = o.Patient?.NomComplet ?? "—";
        Lignes = new ObservableCollection<LigneOrdonnanceItem>(o.Lignes.Select(l => new LigneOrdonnanceItem
        {
            Id = l.Id, Medicament = l.Medicament,
            Posologie = l.Posologie ?? "", Duree = l.Duree ?? ""
        }));
    }

    /// <summary>
    /// Like Load, but leaves the patient, practitioner and template lists untouched.
    /// </summary>
    private void Refresh()
    {
        using (var db = _factory.CreateDbContext()) ChargerListe(db);
        if (_ordonnanceId.HasValue) ChargerDetail(_ordonnanceId.Value);
    }

    [RelayCommand]
    private void CreerOrdonnance()
    {
        // A practitioner is optional, so PraticienId may be saved as null.
        if (NouveauPatient is null) { Message = "⚠ Choisissez un patient."; return; }
        int newId;
        using (var db = _factory.CreateDbContext())
        {
            var o = new Ordonnance
            {
                PatientId = NouveauPatient.Id,
                PraticienId = NouveauPraticien?.Id,
                Date = DateTime.Now
            };
            db.Ordonnances.Add(o);
            db.SaveChanges();
            // The id is read after SaveChanges, once EF Core has filled in the new key.
            newId = o.Id;
        }
        Message = "✓ Ordonnance créée — ajoutez les prescriptions.";
        using (var db = _factory.CreateDbContext()) ChargerListe(db);
        // Selecting the new item runs OnSelectionChanged, which sets _ordonnanceId and opens the
        // detail, so lines can be added right away.
        Selection = Ordonnances.FirstOrDefault(x => x.Id == newId);
    }

    [RelayCommand]
    private void AjouterLigne()
    {
        if (!_ordonnanceId.HasValue) { Message = "⚠ Sélectionnez une ordonnance."; return; }
        if (string.IsNullOrWhiteSpace(LigneMedicament)) { Message = "⚠ Saisissez le médicament."; return; }
        using (var db = _factory.CreateDbContext())
        {
            db.LignesOrdonnance.Add(new LigneOrdonnance
            {
                OrdonnanceId = _ordonnanceId.Value,
                Medicament = LigneMedicament.Trim(),
                Posologie = string.IsNullOrWhiteSpace(LignePosologie) ? null : LignePosologie.Trim(),
                Duree = string.IsNullOrWhiteSpace(LigneDuree) ? null : LigneDuree.Trim()
            });
            db.SaveChanges();
        }
        // The input fields are cleared only after the save succeeds.
        LigneMedicament = ""; LignePosologie = ""; LigneDuree = "";
        Message = "✓ Prescription ajoutée.";
        Refresh();
    }

    [RelayCommand]
    private void AjouterDepuisModele()
    {
        if (!_ordonnanceId.HasValue) { Message = "⚠ Sélectionnez une ordonnance."; return; }
        if (ModeleSel is null) { Message = "⚠ Choisissez un modèle."; return; }
        using (var db = _factory.CreateDbContext())
        {
            db.LignesOrdonnance.Add(new LigneOrdonnance
            {
                OrdonnanceId = _ordonnanceId.Value,
                Medicament = ModeleSel.Medicament,
                Posologie = ModeleSel.Posologie,
                Duree = ModeleSel.Duree
            });
            db.SaveChanges();
        }
        Message = "✓ Prescription ajoutée depuis le modèle.";
        Refresh();
    }

    [RelayCommand]
    private void SupprimerLigne(LigneOrdonnanceItem? item)
    {
        if (item is null) return;
        using (var db = _factory.CreateDbContext())
        {
            // Looks the line up by key; if it is already gone, nothing is removed but the list is
            // still refreshed.
            var l = db.LignesOrdonnance.Find(item.Id);
            if (l is not null) { db.LignesOrdonnance.Remove(l); db.SaveChanges(); }
        }
        Refresh();
    }

    [RelayCommand]
    private void ImprimerPdf()
    {
        if (!_ordonnanceId.HasValue) { Message = "⚠ Sélectionnez une ordonnance."; return; }
        // Any exception from generating or opening the PDF is reported in Message instead of being
        // thrown.
        try
        {
            var path = _pdf.GenererOrdonnance(_ordonnanceId.Value);
            Message = "✓ Ordonnance PDF générée (ouverture…).";
            // GenererOrdonnance returns a file path; with UseShellExecute, the shell opens it in
            // the application associated with that file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Message = "⚠ Erreur PDF : " + ex.Message; }
    }
}
