/*
 * Shows a cash-desk journal for one selected day. Each change of DateSelectionnee opens a fresh
 * DbContext from the factory and rebuilds that day's payment rows, the day's total, the payment
 * count and the total for the month containing that day. Every displayed amount goes through
 * Somme, so sessions without the "finances" right see only the mask. Encaisser checks the form,
 * saves a Paiement, logs it to the audit service, then returns to today and reloads. ExporterCsv
 * writes the displayed month to a semicolon-separated file through EcrireMois, then opens that
 * file with the shell.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

/// <summary>Une ligne du journal de caisse.</summary>
public class PaiementJourItem
{
    public string Heure { get; set; } = "";
    public string Patient { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Montant { get; set; } = "";
    public string Moyen { get; set; } = "";
}

/// <summary>Caisse & encaissements : journal du jour + total du mois + encaissement direct. Jamais d'argent sans trace.</summary>
public partial class CaisseViewModel(IDbContextFactory<DalbeDorDbContext> factory,
                                     AuditService audit, SessionService session) : ObservableObject
{
    /// <summary>Montant affiché quand la session n'a pas le droit de voir les données financières.</summary>
    public const string Masque = "—";

    public bool PeutFinances => session.Peut("finances");
    /// <summary>
    /// Masking is applied when the strings are built, so a change of rights shows only after the
    /// next reload. N0 drops the decimals, so 1500.6 displays as 1,501 in an English culture.
    /// </summary>
    private string Somme(decimal montant) => PeutFinances ? $"{montant:N0} DA" : Masque;

    [ObservableProperty]
    private DateTime dateSelectionnee = DateTime.Today;

    [ObservableProperty]
    private string jourLabel = "";

    [ObservableProperty]
    private ObservableCollection<PaiementJourItem> paiements = [];

    [ObservableProperty]
    private string totalJour = "0 DA";

    [ObservableProperty]
    private string totalMois = "0 DA";

    [ObservableProperty]
    private int nbPaiementsJour;

    [ObservableProperty]
    private ObservableCollection<Patient> patientsDisponibles = [];

    // ---- encaissement direct ----
    [ObservableProperty]
    private Patient? encPatient;

    [ObservableProperty]
    private string encMontant = "";

    [ObservableProperty]
    private string encMoyen = "Espèces";

    [ObservableProperty]
    private string message = "";

    /// <summary>
    /// The generated setter calls this only when the value actually changes, which is how the
    /// day-navigation commands trigger a reload.
    /// </summary>
    partial void OnDateSelectionneeChanged(DateTime value) => RechargerJour();

    /// <summary>Charge la liste des patients disponibles puis le journal du jour.</summary>
    public void Load()
    {
        // One context serves both the patient query and ChargerJour, and it is disposed when Load
        // returns.
        using var db = factory.CreateDbContext();
        PatientsDisponibles = new ObservableCollection<Patient>(
            db.Patients.OrderBy(p => p.Nom).ThenBy(p => p.Prenom).ToList());
        ChargerJour(db);
    }

    private void ChargerJour(DalbeDorDbContext db)
    {
        // The ranges are half-open. A date at 14:30 gives a day range from that midnight up to,
        // but not including, the next midnight. The month range runs from the 1st up to, but not
        // including, the 1st of the following month.
        var d0 = DateSelectionnee.Date;
        var d1 = d0.AddDays(1);
        var m0 = new DateTime(d0.Year, d0.Month, 1);
        var m1 = m0.AddMonths(1);

        var jour = db.Paiements.Include(p => p.Patient)
            .Where(p => p.Date >= d0 && p.Date < d1)
            .OrderBy(p => p.Date)
            .ToList();

        Paiements = new ObservableCollection<PaiementJourItem>(jour.Select(p => new PaiementJourItem
        {
            Heure = p.Date.ToString("HH:mm"),
            Patient = p.Patient?.NomComplet ?? "—",
            Reference = p.DevisId is not null ? $"Devis D-{p.DevisId:0000}" : "Encaissement direct",
            Montant = Somme(p.Montant),
            Moyen = p.Moyen ?? ""
        }));
        NbPaiementsJour = jour.Count;
        TotalJour = Somme(jour.Sum(p => p.Montant));

        // Only the amounts are fetched, and AsEnumerable makes the sum run in memory. A month with
        // no payments totals 0.
        var mois = db.Paiements.Where(p => p.Date >= m0 && p.Date < m1).Select(p => p.Montant).AsEnumerable().Sum();
        TotalMois = Somme(mois);
        // Day and month names come from the current culture.
        JourLabel = DateSelectionnee.ToString("dddd d MMMM yyyy");
    }

    private void RechargerJour()
    {
        using var db = factory.CreateDbContext();
        ChargerJour(db);
    }

    [RelayCommand]
    private void JourPrecedent() => DateSelectionnee = DateSelectionnee.AddDays(-1);

    [RelayCommand]
    private void JourSuivant() => DateSelectionnee = DateSelectionnee.AddDays(1);

    [RelayCommand]
    private void Aujourdhui() => DateSelectionnee = DateTime.Today;

    [RelayCommand]
    private void ExporterCsv()
    {
        // The rights check comes before the dialog, so an unauthorised user never picks a file.
        if (!PeutFinances)
        {
            Message = "⚠ Export réservé aux comptes autorisés à voir les données financières.";
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exporter le journal du mois",
            FileName = $"caisse-{DateSelectionnee:yyyy-MM}.csv",
            Filter = "Fichier CSV (*.csv)|*.csv"
        };
        // ShowDialog returns a nullable bool, and both false and null count as a cancel.
        if (dialog.ShowDialog() != true) return;

        try
        {
            EcrireMois(dialog.FileName);
            Message = "✓ Journal du mois exporté.";
            // This runs inside the try, so if the shell cannot open the file the error message
            // replaces the success message, even though the file was already written.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Message = "⚠ Export impossible : " + ex.Message;
        }
    }

    /// <summary>Écrit les paiements du mois affiché dans le fichier CSV.</summary>
    internal void EcrireMois(string fichier)
    {
        var m0 = new DateTime(DateSelectionnee.Year, DateSelectionnee.Month, 1);
        var m1 = m0.AddMonths(1);
        using var db = factory.CreateDbContext();
        var mois = db.Paiements.Include(p => p.Patient)
            .Where(p => p.Date >= m0 && p.Date < m1)
            .OrderBy(p => p.Date)
            .ToList();
        var csv = new StringBuilder();
        csv.AppendLine("Date;Heure;Patient;Reference;Montant (DA);Moyen");
        foreach (var p in mois)
        {
            var reference = p.DevisId is not null ? $"Devis D-{p.DevisId:0000}" : "Encaissement direct";
            // 0.## prints at most two decimals in the current culture, so 1500.50 becomes 1500.5.
            // A missing patient leaves that field empty.
            csv.AppendLine($"{p.Date:dd/MM/yyyy};{p.Date:HH:mm};{p.Patient?.NomComplet};{reference};{p.Montant:0.##};{p.Moyen}");
        }
        csv.AppendLine($";;;TOTAL;{mois.Sum(p => p.Montant):0.##};");
        // Encoding.UTF8 writes a byte-order mark before the text.
        File.WriteAllText(fichier, csv.ToString(), Encoding.UTF8);
    }

    [RelayCommand]
    private void Encaisser()
    {
        if (EncPatient is null) { Message = "⚠ Choisissez un patient."; return; }
        // Commas become dots before an invariant parse, so "1500,50" reads as 1500.50, while
        // "1,500" reads as 1.5. A zero or negative amount is rejected.
        if (!decimal.TryParse((EncMontant ?? "").Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var montant) || montant <= 0)
        { Message = "⚠ Montant invalide."; return; }

        using (var db = factory.CreateDbContext())
        {
            db.Paiements.Add(new Paiement
            {
                PatientId = EncPatient.Id,
                Montant = montant,
                Moyen = string.IsNullOrWhiteSpace(EncMoyen) ? "Espèces" : EncMoyen.Trim(),
                Date = DateTime.Now
            });
            db.SaveChanges();
        }

        // The audit text shows EncMoyen as it was typed, not the trimmed or defaulted value that
        // was saved.
        audit.Log("Encaissement", $"{montant:N0} DA — {EncPatient.NomComplet} ({EncMoyen})");
        EncMontant = "";
        Message = PeutFinances ? $"✓ {montant:N0} DA encaissés." : "✓ Encaissement enregistré.";
        // If the date was already today, setting it changes nothing and no reload happens, so the
        // explicit RechargerJour below is still needed. If the date was different, the journal
        // reloads twice.
        DateSelectionnee = DateTime.Today;
        RechargerJour();
    }
}
