using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

/// <summary>Chiffre d'affaires d'un mois de l'année en cours.</summary>
public class CaMoisItem
{
    public string Mois { get; set; } = "";
    public string Montant { get; set; } = "";
}

/// <summary>Un devis accepté qui n'est pas encore entièrement réglé.</summary>
public class ImpayeItem
{
    public string Patient { get; set; } = "";
    public string Total { get; set; } = "";
    public string Paye { get; set; } = "";
    public string Reste { get; set; } = "";
}

/// <summary>Statistiques : chiffre d'affaires (mois, année, détail par mois) et devis acceptés impayés.</summary>
public partial class StatsViewModel : ObservableObject
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly SessionService _session;

    // Les montants ne s'affichent que pour les rôles à `finances` : pour les autres, « — ».
    public bool PeutFinances => _session.Peut("finances");

    [ObservableProperty] private string caMois = "0 DA";
    [ObservableProperty] private string caAnnee = "0 DA";
    [ObservableProperty] private ObservableCollection<CaMoisItem> caParMois = new();
    [ObservableProperty] private ObservableCollection<ImpayeItem> impayes = new();
    [ObservableProperty] private string totalImpayes = "0 DA";

    public StatsViewModel(IDbContextFactory<DalbeDorDbContext> factory, SessionService session)
    { _factory = factory; _session = session; }

    public void Load()
    {
        using var db = _factory.CreateDbContext();
        var today = DateTime.Today;
        // The year runs from a0 = 1 January, inclusive, to a1 = next 1 January, exclusive. A
        // payment on 31 December at 23:59 is still counted.
        var a0 = new DateTime(today.Year, 1, 1);
        var a1 = a0.AddYears(1);

        // Chiffre d'affaires = les paiements encaissés, de janvier au mois en cours.
        var paiements = db.Paiements.Where(p => p.Date >= a0 && p.Date < a1)
            .Select(p => new { p.Date, p.Montant }).ToList();
        CaAnnee = Format(paiements.Sum(p => p.Montant));
        // Filtering on the month alone is enough because paiements is already limited to the
        // current year.
        CaMois = Format(paiements.Where(p => p.Date.Month == today.Month).Sum(p => p.Montant));
        // Range(1, today.Month) in March gives January, February and March, and later months are
        // left out. Month names use the current culture.
        CaParMois = new ObservableCollection<CaMoisItem>(Enumerable.Range(1, today.Month).Select(m => new CaMoisItem
        {
            Mois = new DateTime(today.Year, m, 1).ToString("MMMM yyyy"),
            Montant = Format(paiements.Where(p => p.Date.Month == m).Sum(p => p.Montant))
        }));

        // Impayés : devis acceptés dont les règlements n'atteignent pas le total.
        // Comme au tableau de bord, ils ne sont chargés que pour qui a la permission `finances`.
        Impayes = new ObservableCollection<ImpayeItem>();
        TotalImpayes = Format(0m);
        // The lists are reset before this return, so a role without finances gets an empty list
        // and "—" instead of figures from an earlier load.
        if (!PeutFinances) return;

        // All payments of a devis are summed, whatever their date. Payments with no DevisId are
        // left out. The grouping is done in memory.
        var paiementsParDevis = db.Paiements.Where(p => p.DevisId != null).AsEnumerable()
            .GroupBy(p => p.DevisId!.Value).ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));
        var devisAcceptes = db.Devis.Include(d => d.Lignes).Include(d => d.Patient)
            .Where(d => d.Statut == StatutDevis.Accepte).OrderBy(d => d.DateCreation).ToList();

        decimal totalReste = 0m;
        foreach (var d in devisAcceptes)
        {
            var paye = paiementsParDevis.TryGetValue(d.Id, out var p) ? p : 0m;
            var reste = d.Total - paye;
            // A devis that is fully paid or overpaid is skipped, so an overpayment never lowers
            // the total.
            if (reste <= 0) continue;
            totalReste += reste;
            Impayes.Add(new ImpayeItem
            {
                Patient = d.Patient?.NomComplet ?? "—",
                Total = Format(d.Total), Paye = Format(paye), Reste = Format(reste)
            });
        }
        TotalImpayes = Format(totalReste);
    }

    /// <summary>
    /// N0 rounds to whole dinars. For example, 12500.6 is shown as 12 501 DA, with a separator that
    /// depends on the culture.
    /// </summary>
    private string Format(decimal montant) => PeutFinances ? $"{montant:N0} DA" : "—";
}
