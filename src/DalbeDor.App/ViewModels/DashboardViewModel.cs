using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace DalbeDor.App.ViewModels;

/// <summary>Tableau de bord d'accueil — chiffres clés du jour, tous calculés depuis la base.</summary>
public partial class DashboardViewModel : ObservableObject
{
    private readonly IDbContextFactory<Data.DalbeDorDbContext> _factory;
    private readonly ParametresService _param;
    private readonly SessionService _session;
    private readonly NavigationService? _navigation;

    // Les montants (chiffre du jour, devis en attente) ne s'affichent que pour les rôles à `finances` :
    // pour les autres, ils apparaissent comme « — ».
    public bool PeutFinances => _session.Peut("finances");
    [ObservableProperty] private string salutation = "Bonjour, Docteur";
    [ObservableProperty] private string caDuJour = "0 DA";
    [ObservableProperty] private int rdvDuJour;
    [ObservableProperty] private int devisEnAttenteCount;
    [ObservableProperty] private string devisEnAttenteMontant = "0 DA";
    [ObservableProperty] private string tauxNoShow = "0 %";
    [ObservableProperty] private int patientsTotal;
    [ObservableProperty] private int stockBas;

    public DashboardViewModel(IDbContextFactory<Data.DalbeDorDbContext> factory, ParametresService param, SessionService session,
        NavigationService? navigation = null)
    { _factory = factory; _param = param; _session = session; _navigation = navigation; }

    /// <summary>Ouvre l'onglet dont la clé est passée en paramètre.</summary>
    [RelayCommand]
    private void Ouvrir(string? onglet)
    {
        // A blank key is ignored, and nothing happens when no NavigationService was supplied.
        if (!string.IsNullOrWhiteSpace(onglet)) _navigation?.Ouvrir(onglet);
    }

    /// <summary>Ouvre la fiche du patient d'un rendez-vous de l'agenda.</summary>
    [RelayCommand]
    private void OuvrirPatient(RdvJour? rdv)
    {
        if (rdv != null) _navigation?.OuvrirPatient(rdv.PatientId);
    }

    public void Load()
    {
        using var c = _factory.CreateDbContext();
        var today = DateTime.Today;
        var demain = today.AddDays(1);

        // The day is the half-open range [today, demain), the same range the agenda uses.
        var paiements = c.Paiements.Where(p => p.Date >= today && p.Date < demain).ToList();
        CaDuJour = Format(paiements.Sum(p => p.Montant));

        RdvDuJour = c.RendezVous.Count(r => r.Debut >= today && r.Debut < demain);

        // Lignes is included with each devis before Total is read in memory.
        var devisEnAttente = c.Devis.Include(d => d.Lignes).Where(d => d.Statut == StatutDevis.EnAttente).ToList();
        DevisEnAttenteCount = devisEnAttente.Count;
        DevisEnAttenteMontant = Format(devisEnAttente.Sum(d => d.Total));

        var maintenant = DateTime.Now;
        var rdvPasses = c.RendezVous.Where(r => r.Debut < maintenant).ToList();
        var absents = rdvPasses.Count(r => r.Statut == StatutRendezVous.Absent);
        // The rate covers every appointment that has already started, whatever its status. For
        // example, 2 absents out of 30 gives "7 %". With no past appointment it shows "0 %"
        // instead of dividing by zero.
        TauxNoShow = rdvPasses.Count == 0 ? "0 %" : $"{absents * 100.0 / rdvPasses.Count:0} %";

        PatientsTotal = c.Patients.Count();
        // The comparison runs in memory on the two projected columns. An article exactly at its
        // threshold counts as low.
        StockBas = c.Articles.Select(a => new { a.QuantiteStock, a.SeuilAlerte })
                             .AsEnumerable().Count(x => x.QuantiteStock <= x.SeuilAlerte);

        var p = _param.Courant;
        Salutation = string.IsNullOrWhiteSpace(p.Praticien) ? "Bonjour, Docteur" : $"Bonjour {p.Praticien}";

        ChargerAgendaDuJour(c, today, demain);
        ChargerAlertes(c, devisEnAttente);
    }

    /// <summary>L'agenda de la journée, trié par heure, avec le libellé et la couleur du statut de chaque rendez-vous.</summary>
    private void ChargerAgendaDuJour(Data.DalbeDorDbContext db, DateTime today, DateTime demain)
    {
        // Load can run again, so the list is cleared before it is refilled to avoid duplicates.
        AgendaDuJour.Clear();
        var rendezVous = db.RendezVous.Include(r => r.Patient).Include(r => r.Praticien)
                           .Where(r => r.Debut >= today && r.Debut < demain)
                           .OrderBy(r => r.Debut).ToList();
        foreach (var r in rendezVous)
        {
            var (statut, couleur) = r.Statut switch
            {
                StatutRendezVous.Honore  => ("Honoré",   "#1FA971"),
                StatutRendezVous.Confirme => ("Confirmé", "#44557E"),
                StatutRendezVous.Absent   => ("Absent",   "#D9534F"),
                StatutRendezVous.Annule   => ("Annulé",   "#9AA0B4"),
                _ => ("Planifié", "#B4903F"),
            };
            AgendaDuJour.Add(new RdvJour(
                r.Debut.ToString("HH:mm"),
                r.Patient?.NomComplet ?? "—",
                r.Motif ?? "",
                r.Praticien is null ? "" : $"Dr {r.Praticien.Prenom} {r.Praticien.Nom}",
                statut, couleur, r.PatientId));
        }
    }

    /// <summary>Ce qui demande votre attention aujourd'hui : labo pas rentré, stock bas, devis impayés.
    ///  Les impayés ne sont chargés que pour qui a la permission `finances`.</summary>
    private void ChargerAlertes(Data.DalbeDorDbContext db, List<Devis> devisAttente)
    {
        Alertes.Clear();
        // The overdue check uses the date of the day, so a return due today is not yet late.
        var today = DateTime.Today;

        // Travaux de labo non rentrés (statut Envoye)
        var labosRetard = db.TravauxLabo.Include(t => t.Patient)
            .Where(t => t.Statut == StatutLabo.Envoye && t.DateRetourPrevue < today)
            .OrderBy(t => t.DateRetourPrevue).ToList();
        foreach (var t in labosRetard)
            Alertes.Add(new Alerte("🔬", $"Labo en retard — {t.Patient?.NomComplet}",
                $"{t.Nature} · retour prévu le {t.DateRetourPrevue:dd/MM}", "#D9534F"));

        // Articles à seuil atteint ou dépassé
        foreach (var a in db.Articles.Select(a => new { a.Nom, a.QuantiteStock, a.SeuilAlerte, a.Unite })
                                     .AsEnumerable().Where(a => a.QuantiteStock <= a.SeuilAlerte))
            Alertes.Add(new Alerte("📦", $"Stock bas — {a.Nom}",
                $"Il reste {a.QuantiteStock:0.##} {a.Unite} (seuil : {a.SeuilAlerte:0.##})", "#B4903F"));

        // Without "finances" the labo and stock alerts still show, and the unpaid items stop here.
        if (!PeutFinances) return;

        var devisAcceptes = db.Devis.Include(d => d.Lignes).Include(d => d.Patient)
            .Where(d => d.Statut == StatutDevis.Accepte).ToList();

        // Impayés : un seul appel (au lieu d'un aller-retour par devis)
        var paiementsParDevis = db.Paiements.Where(p => p.DevisId != null).AsEnumerable()
            .GroupBy(p => p.DevisId!.Value).ToDictionary(g => g.Key, g => g.Sum(p => p.Montant));

        foreach (var d in devisAcceptes)
        {
            // A devis with no payment owes its whole Total. A devis paid in full or overpaid gives
            // zero or less and raises no alert.
            var reste = d.Total - (paiementsParDevis.TryGetValue(d.Id, out var p) ? p : 0m);
            if (reste > 0)
                Alertes.Add(new Alerte("💰", $"Impayé — {d.Patient?.NomComplet}",
                    $"Reste {reste:N0} DA sur {d.Total:N0} DA", "#D9534F"));
        }
    }

    /// <summary>
    /// This matches the masking in CaisseViewModel, where "—" replaces every amount without
    /// "finances".
    /// </summary>
    private string Format(decimal montant) => PeutFinances ? $"{montant:N0} DA" : "—";

    /// <summary>Une ligne de l'agenda du jour pour le tableau de bord. `PatientId` permet d'ouvrir la fiche.</summary>
    public record RdvJour(string Heure, string Patient, string Motif, string Praticien,
                          string Statut, string CouleurStatut, int PatientId);

    /// <summary>Une des alertes du tableau de bord (impayé, labo en retard, stock bas).</summary>
    public record Alerte(string Icone, string Titre, string Detail, string Couleur);

    /// <summary>L'agenda de la journée, affiché dans le tableau de bord.</summary>
    public ObservableCollection<RdvJour> AgendaDuJour { get; } = new();

    /// <summary>Ce qui demande votre attention aujourd'hui (impayés, labo en retard, stock bas…).</summary>
    public ObservableCollection<Alerte> Alertes { get; } = new();
}
