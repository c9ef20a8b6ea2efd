/*
 * Drives a WPF daily agenda: it loads patients, active praticiens and one day's rendez-vous, and
 * offers commands to add, re-status, delete and send reminders. Every database operation opens and
 * disposes its own context from the factory, so the grid shows detached AgendaItem snapshots
 * rather than tracked entities. Load must run first to fill the patient and praticien pickers;
 * after that, date changes and commands only reload the day through RechargerJour. Changing
 * DateSelectionnee through its generated setter triggers OnDateSelectionneeChanged, which
 * refreshes the label, the retroactive flag and the list.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

public partial class AgendaViewModel : ObservableObject
{
    /// <summary>
    /// Each method creates a short-lived context from this factory, and no context outlives a
    /// single operation.
    /// </summary>
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;

    /// <summary>
    /// When no service is injected, PeutSupprimer is false and EffacerRendezVous refuses every
    /// deletion.
    /// </summary>
    private readonly SuppressionService? _suppression;
    [ObservableProperty] private Patient?  nouveauPatient;
    [ObservableProperty] private Praticien? nouveauPraticien;
    private readonly AuditService? _audit;
    [ObservableProperty] private bool saisieRetroactive; // date passée choisie → saisie manuelle

    [RelayCommand]
    private void SupprimerRendezVous(AgendaItem item)
    {
        if (item is null) return;
        // The permission check runs before the dialog, so a user without rights never sees a
        // confirmation prompt.
        if (!PeutSupprimer) { Message = "⚠ Vous n'avez pas l'autorisation de supprimer un rendez-vous."; return; }

        // The approver flag only changes the wording here; whether the row is actually erased is
        // decided inside SuppressionService.Traiter.
        bool approbateur = _suppression?.EstApprobateur ?? false;
        var texte = approbateur
            ? "Supprimer définitivement ce rendez-vous ?"
            : "Demander au gérant la suppression de ce rendez-vous ?";

        var choix = MessageBox.Show(
            $"{texte}\n\n{item.Heure} — {item.Patient}\n{item.Motif}\n\n" +
            (approbateur
                ? "Cette suppression sera enregistrée dans le journal d'activité."
                : "Rien ne sera effacé tant que le gérant n'aura pas approuvé."),
            "DalbeDor — rendez-vous", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Closing the dialog or answering No both leave the agenda untouched.
        if (choix != MessageBoxResult.Yes) return;

        EffacerRendezVous(item);
    }

    // Appelé notamment par SupprimerRendezVous, après confirmation.
    internal bool EffacerRendezVous(AgendaItem item)
    {
        if (_suppression is null) { Message = "⚠ Autorisation refusée."; return false; }

        var libelle = $"{DateSelectionnee:dd/MM/yyyy} {item.Heure} · {item.Patient} · {item.Motif}";
        // Traiter returns whether the row was erased, whether a request was recorded instead, and
        // a user message; the label gives the service a readable description of the target.
        var (effacee, demande, msg) = _suppression.Traiter(
            DalbeDor.Domain.Enums.CibleSuppression.RendezVous, item.Id, libelle);

        Message = msg;
        // The list is reloaded only on a real deletion, because a pending request leaves the
        // rendez-vous in place.
        if (effacee) RechargerJour();
        return effacee || demande;
    }

    /// <summary>
    /// This is recomputed on every read and raises no change notification of its own.
    /// </summary>
    public bool PeutSupprimer => _suppression?.PeutDemander ?? false;
    public string LibelleSuppression =>
        (_suppression?.EstApprobateur ?? false) ? "🗑  Supprimer ce rendez-vous" : "🗑  Demander la suppression au gérant";
    [ObservableProperty] private DateTime dateSelectionnee = DateTime.Today;
    [ObservableProperty] private string jourLabel = "";
    [ObservableProperty] private ObservableCollection<AgendaItem> rendezVous = new();
    [ObservableProperty] private ObservableCollection<Patient> patientsDisponibles = new();
    [ObservableProperty] private ObservableCollection<Praticien> praticiensDisponibles = new();

    [ObservableProperty] private string nouvelleHeure = "09:00";
    /// <summary>
    /// The duration is in minutes, and zero or negative values are replaced by 30 when the
    /// appointment is saved.
    /// </summary>
    [ObservableProperty] private int nouvelleDuree = 30;
    [ObservableProperty] private string nouveauMotif = "";
    [ObservableProperty] private string message = "";

    public AgendaViewModel(IDbContextFactory<DalbeDorDbContext> factory, SuppressionService? suppression = null, AuditService? audit = null)
    { _factory = factory; _suppression = suppression; _audit = audit; }

    public void Load()
    {
        using var db = _factory.CreateDbContext();
        PatientsDisponibles  = new(db.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList());
        PraticiensDisponibles = new(db.Praticiens.Where(p => p.Actif).ToList());
        // ??= keeps a praticien the user already picked when Load runs again, and falls back to
        // the first active one otherwise.
        NouveauPraticien ??= PraticiensDisponibles.FirstOrDefault();
        ChargerJour(db);
        JourLabel = DateSelectionnee.ToString("dddd d MMMM yyyy");
    }

    private void ChargerJour(DalbeDorDbContext db)
    {
        // The range is half-open, from midnight to the next midnight, so an appointment starting
        // exactly at the next midnight belongs to the following day.
        var d0 = DateSelectionnee.Date;
        var d1 = d0.AddDays(1);
        var items = db.RendezVous.Include(r => r.Patient).Include(r => r.Praticien)
                      .Where(r => r.Debut >= d0 && r.Debut < d1)
                      .OrderBy(r => r.Debut)
                      .ToList();
        // The whole collection is replaced rather than mutated, so the bound grid receives one
        // property-change notification.
        RendezVous = new(items.Select(ToItem));
    }

    partial void OnDateSelectionneeChanged(DateTime value)
    {
        JourLabel = value.ToString("dddd d MMMM yyyy");
        // When today's date is later than the chosen day (for example, the chosen day is
        // yesterday), the flag becomes true and the form can show a manual-entry hint.
        SaisieRetroactive = value.Date < DateTime.Today;
        RechargerJour();
    }

    // Re-fetches rendez-vous for DateSelectionnee without re-loading dropdowns.
    private void RechargerJour()
    {
        using var db = _factory.CreateDbContext();
        ChargerJour(db);
    }

    /// <summary>
    /// A missing navigation property shows "—" instead of failing, and missing phone or motif
    /// become empty strings.
    /// </summary>
    private static AgendaItem ToItem(RendezVous r) => new()
    {
        Id        = r.Id,
        Heure     = r.Debut.ToString("HH:mm"),
        Patient   = r.Patient?.NomComplet ?? "—",
        Telephone = r.Patient?.Telephone ?? "",
        Praticien = r.Praticien?.NomComplet ?? "—",
        Motif     = r.Motif ?? "",
        Statut    = StatutLabel(r.Statut),
    };

    /// <summary>
    /// The date commands go through the property setter so that the generated change hook reloads
    /// the day.
    /// </summary>
    [RelayCommand]
    private void JourPrecedent() => DateSelectionnee = DateSelectionnee.AddDays(-1);

    [RelayCommand]
    private void JourSuivant() => DateSelectionnee = DateSelectionnee.AddDays(1);

    [RelayCommand]
    private void Aujourdhui() => DateSelectionnee = DateTime.Today;

    [RelayCommand]
    private void AjouterRendezVous()
    {
        if (NouveauPatient is null || NouveauPraticien is null)
        { Message = "⚠ Choisissez un patient et un praticien."; return; }

        // TryParse accepts "9:30" as 09:30. It also parses values such as "1.02:00" or "-01:00",
        // which the range check rejects so the time stays within the chosen day.
        if (!TimeSpan.TryParse(NouvelleHeure, out var heure) || heure < TimeSpan.Zero || heure >= TimeSpan.FromDays(1))
        { Message = "⚠ Heure invalide (format HH:mm)."; return; }

        // For example, with 14:30 on the selected day, debut is that day at 14:30.
        var debut = DateSelectionnee.Date + heure;
        using (var db = _factory.CreateDbContext())
        {
            db.RendezVous.Add(new RendezVous
            {
                PatientId   = NouveauPatient.Id,
                PraticienId = NouveauPraticien.Id,
                Debut       = debut,
                Fin         = debut.AddMinutes(NouvelleDuree <= 0 ? 30 : NouvelleDuree),
                Motif       = string.IsNullOrWhiteSpace(NouveauMotif) ? null : NouveauMotif.Trim(),
                Statut      = StatutRendezVous.Planifie,
            });
            db.SaveChanges();
        }
        // The audit entry is written only after SaveChanges succeeds, because a failing save
        // throws first.
        _audit?.Log("Rendez-vous planifié", JournalRdv.Details(debut, NouveauPatient.NomComplet, NouveauMotif));
        Message = debut.Date < DateTime.Today
            ? "✓ Rendez-vous ajouté (saisie rétroactive consignée au journal)."
            : "✓ Rendez-vous ajouté.";
        // Only the motif is cleared; patient, praticien, hour and duration stay filled for the
        // next entry.
        NouveauMotif = "";
        RechargerJour();
    }

    private void SetStatut(AgendaItem item, StatutRendezVous statut)
    {
        if (item is null) return;
        using (var db = _factory.CreateDbContext())
        {
            // If the row no longer exists, nothing is saved, but the day is still reloaded so the
            // stale line disappears.
            var rdv = db.RendezVous.Find(item.Id);
            if (rdv is not null)
            {
                rdv.Statut = statut;
                db.SaveChanges();
            }
        }
        RechargerJour();
    }

    [RelayCommand]
    private void MarquerConfirme(AgendaItem i) => SetStatut(i, StatutRendezVous.Confirme);

    [RelayCommand]
    private void MarquerHonore(AgendaItem i) => SetStatut(i, StatutRendezVous.Honore);

    [RelayCommand]
    private void MarquerAbsent(AgendaItem i) => SetStatut(i, StatutRendezVous.Absent);

    // Ouvre WhatsApp avec un message de rappel — sans l'envoi automatique :
    // la secrétaire relit et appuie sur envoyer.
    [RelayCommand]
    private void RappelWhatsApp(AgendaItem item)
    {
        if (item is null) return;

        var tel = NormaliserTelDz(item.Telephone);
        if (string.IsNullOrEmpty(tel)) { Message = "⚠ Aucun numéro pour ce patient."; return; }

        var msg = $"Bonjour {item.Patient}, nous vous rappelons votre rendez-vous au cabinet " +
                  $"le {DateSelectionnee:dddd d MMMM} à {item.Heure}. Merci de confirmer votre présence.";
        // EscapeDataString percent-encodes spaces, accents and punctuation so the text survives as
        // a query parameter.
        var url = "https://wa.me/" + tel + "?text=" + System.Uri.EscapeDataString(msg);

        try
        {
            // UseShellExecute is required to hand a URL to the default browser or handler on .NET;
            // any launch failure ends up in Message.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Message = "✓ WhatsApp ouvert pour " + item.Patient;
        }
        catch (System.Exception ex) { Message = "⚠ " + ex.Message; }
    }

    // Formats acceptés :
    //   0555XXXXXX       → 213555XXXXXX
    //   0655XXXXXX       → 213655XXXXXX
    //   0770XXXXXX       → 213770XXXXXX
    //   213555XXXXXX     → inchangé
    //   +213555XXXXXX    → 213555XXXXXX
    private static string NormaliserTelDz(string? tel)
    {
        if (string.IsNullOrWhiteSpace(tel)) return "";
        // Only digits are kept, so "+213 555 12-34-56" becomes "213555123456", and input made only
        // of symbols returns "".
        var digits = new string(tel.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("213")) return digits;
        if (digits.StartsWith("0"))   return "213" + digits[1..];
        // A number with neither prefix gets 213 prepended, so "555123456" becomes "213555123456".
        return digits.Length > 0 ? "213" + digits : "";
    }

    /// <summary>
    /// Planifie and any unlisted enum value both display as "Planifié".
    /// </summary>
    private static string StatutLabel(StatutRendezVous s) => s switch
    {
        StatutRendezVous.Confirme => "Confirmé",
        StatutRendezVous.Honore   => "Honoré",
        StatutRendezVous.Absent   => "Absent",
        StatutRendezVous.Annule   => "Annulé",
        _                         => "Planifié",
    };
}

/// <summary>Une ligne de l'agenda du jour.</summary>
public class AgendaItem
{
    /// <summary>
    /// The primary key of the rendez-vous, used by SetStatut and by the deletion service.
    /// </summary>
    public int Id { get; set; }
    public string Heure { get; set; } = "";
    public string Patient { get; set; } = "";
    public string Praticien { get; set; } = "";
    public string Motif { get; set; } = "";
    /// <summary>
    /// The raw phone number as stored; it is normalised only when a reminder is sent.
    /// </summary>
    public string Telephone { get; set; } = "";
    /// <summary>
    /// The French display label from StatutLabel, not the enum value.
    /// </summary>
    public string Statut { get; set; } = "";
}
