/*
 * Tracks prosthesis work sent to outside laboratories as it moves between the Envoye, Recu and
 * Pose statuses. Load fills the patient picker and the job list. Each command opens its own
 * short-lived context from the factory, saves, and then rebuilds the whole list and its counters
 * through Recharger instead of editing rows in place. Every amount goes through Somme, so costs
 * show as a dash when there is no session or Peut("finances") returns false.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class LaboViewModel : ObservableObject
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    // Session pour masquer les montants selon la permission "finances"
    private readonly SessionService? _session;
    /// <summary>
    /// Without a session, amounts are hidden rather than shown.
    /// </summary>
    public bool PeutFinances => _session?.Peut("finances") ?? false;
    /// <summary>
    /// N0 removes decimals from the displayed text only; the stored cost keeps them.
    /// </summary>
    private string Somme(decimal montant)
        => PeutFinances ? $"{montant:N0} DA" : "—";

    [ObservableProperty] private ObservableCollection<LaboItem> travaux = new();
    [ObservableProperty] private int nbEnCours;
    [ObservableProperty] private int nbRetards;
    [ObservableProperty] private string coutTotalEnCours = "0 DA";

    // Formulaire d'envoi
    [ObservableProperty] private ObservableCollection<Patient> patients = new();
    [ObservableProperty] private Patient? nouveauPatient;
    [ObservableProperty] private string nouveauLabo = "";
    [ObservableProperty] private string nouvelleNature = "";
    [ObservableProperty] private string nouveauCout = "0";
    /// <summary>
    /// Defaults to one week after the day the view model is created.
    /// </summary>
    [ObservableProperty] private DateTime? nouvelleDateRetour = DateTime.Today.AddDays(7);
    [ObservableProperty] private string message = "";

    public LaboViewModel(IDbContextFactory<DalbeDorDbContext> factory, SessionService? session = null)
    {
        _factory = factory;
        _session = session;
    }

    public void Load()
    {
        using var db = _factory.CreateDbContext();
        Patients = new ObservableCollection<Patient>(db.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList());
        ChargerListe(db);
    }

    private void ChargerListe(DalbeDorDbContext db)
    {
        // Sorts by the enum value of Statut first, so jobs in the same status are grouped
        // together, then by expected return date.
        var all = db.TravauxLabo.Include(t => t.Patient).OrderBy(t => t.Statut).ThenBy(t => t.DateRetourPrevue).ToList();
        Travaux = new ObservableCollection<LaboItem>(all.Select(t =>
        {
            // A job is late only while it is still Envoye and its expected date is strictly before
            // today. A job due today is not late, and a Recu job with a past date is not late
            // either.
            bool retard = t.Statut == StatutLabo.Envoye && t.DateRetourPrevue is { } r && r.Date < DateTime.Today;
            return new LaboItem
            {
                Id = t.Id,
                Patient = t.Patient?.NomComplet ?? "—",
                Laboratoire = t.Laboratoire,
                Nature = t.Nature,
                Envoi = t.DateEnvoi.ToString("dd/MM/yyyy"),
                RetourPrevu = t.DateRetourPrevue?.ToString("dd/MM/yyyy") ?? "—",
                Cout = Somme(t.Cout),
                Statut = StatutLabel(t.Statut),
                EnRetard = retard,
                PeutRecevoir = t.Statut == StatutLabo.Envoye,
                PeutPoser = t.Statut == StatutLabo.Recu,
            };
        }));
        // "In progress" means anything not yet fitted, so both sent and received jobs count. The
        // cost total below uses the same filter.
        NbEnCours = all.Count(t => t.Statut != StatutLabo.Pose);
        // Counts the items built above, so it uses the same EnRetard rule.
        NbRetards = Travaux.Count(t => t.EnRetard);
        CoutTotalEnCours = Somme(all.Where(t => t.Statut != StatutLabo.Pose).Sum(t => t.Cout));
    }

    private void Recharger()
    {
        using var db = _factory.CreateDbContext();
        ChargerListe(db);
    }

    [RelayCommand]
    private void Envoyer()
    {
        if (NouveauPatient is null) { Message = "⚠ Choisissez un patient."; return; }
        if (string.IsNullOrWhiteSpace(NouvelleNature)) { Message = "⚠ Précisez la nature du travail (ex. : Couronne 26)."; return; }
        // The comma becomes a dot before an invariant parse, so "12000,50" reads as 12000.50. A
        // blank field passes this check and leaves cout at 0.
        if (!decimal.TryParse((NouveauCout ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var cout)
            && !string.IsNullOrWhiteSpace(NouveauCout))
        { Message = "⚠ Coût invalide (ex. : 12000,50)."; return; }

        using var db = _factory.CreateDbContext();
        db.TravauxLabo.Add(new TravailLabo
        {
            PatientId = NouveauPatient.Id,
            Laboratoire = (NouveauLabo ?? "").Trim(),
            Nature = NouvelleNature.Trim(),
            Cout = Math.Max(0, cout),
            DateEnvoi = DateTime.Today,
            DateRetourPrevue = NouvelleDateRetour,
            Statut = StatutLabo.Envoye,
        });
        db.SaveChanges();
        // Only nature and cost are reset; patient, laboratory and return date stay filled for the
        // next entry.
        NouvelleNature = "";
        NouveauCout = "0";
        Message = "✓ Travail envoyé au laboratoire.";
        Recharger();
    }

    private void SetStatut(LaboItem? item, StatutLabo statut)
    {
        if (item is null) return;
        using var db = _factory.CreateDbContext();
        var t = db.TravauxLabo.Find(item.Id);
        // If the row is missing, nothing is saved, and the reload drops it from the list.
        if (t is not null) { t.Statut = statut; db.SaveChanges(); }
        // Any status other than Recu or Envoye gets the "fitted" message.
        Message = statut switch { StatutLabo.Recu => "✓ Marqué reçu du labo.", StatutLabo.Envoye => "✓ Marqué envoyé au labo.", _ => "✓ Prothèse posée — dossier clôturé." };
        Recharger();
    }

    /// <summary>
    /// These commands set the status whatever its previous value; the LaboItem flags only describe
    /// which change matches the current status.
    /// </summary>
    [RelayCommand] private void MarquerEnvoye(LaboItem? i) => SetStatut(i, StatutLabo.Envoye);
    [RelayCommand] private void MarquerRecu(LaboItem? i) => SetStatut(i, StatutLabo.Recu);
    [RelayCommand] private void MarquerPose(LaboItem? i) => SetStatut(i, StatutLabo.Pose);

    /// <summary>
    /// Any value other than Recu or Pose, including Envoye, is shown as sent.
    /// </summary>
    private static string StatutLabel(StatutLabo s) => s switch
    {
        StatutLabo.Recu => "📥 Reçu",
        StatutLabo.Pose => "✓ Posé",
        _ => "📤 Envoyé",
    };
}
