/*
 * Shows reception the appointment requests left on the patient kiosk, together with whether the
 * kiosk answers. Load starts the kiosk, derives a status line, then reads every request, pending
 * ones first and newest first within each group, and counts the pending ones. Traiter marks one
 * request as handled in the database, logs it when an audit service is present, and reloads the
 * list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalbeDor.App.Services;
using DalbeDor.Data;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App.ViewModels;

/// <summary>Une demande de rendez-vous laissée par un patient sur le kiosque.</summary>
public class DemandeRdvItem
{
    /// <summary>
    /// The DemandesRdv key that Traiter uses to find the row again.
    /// </summary>
    public int Id { get; set; }
    public string NomPatient { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Motif { get; set; } = "";
    public string DateSouhaitee { get; set; } = "";
    public string DateDemande { get; set; } = "";
    public bool Traitee { get; set; }
    public string Statut { get; set; } = "";
}

/// <summary>Demandes de rendez-vous du kiosque patient : celles en attente d'abord, à traiter par l'accueil.</summary>
public partial class ListeAttenteViewModel : ObservableObject
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly KiosqueService _kiosque;
    private readonly AuditService? _audit;

    [ObservableProperty] private ObservableCollection<DemandeRdvItem> demandes = new();
    [ObservableProperty] private int nbEnAttente;
    [ObservableProperty] private string etatKiosque = "";
    [ObservableProperty] private string message = "";

    public ListeAttenteViewModel(IDbContextFactory<DalbeDorDbContext> factory, KiosqueService kiosque, AuditService? audit = null)
    { _factory = factory; _kiosque = kiosque; _audit = audit; }

    public void Load()
    {
        // Le kiosque répond-il ?
        _kiosque.Demarrer();
        // There are three cases: the kiosk is running; it is stopped with no address; or it has an
        // address but does not answer. Each case is judged after the Demarrer call above.
        EtatKiosque = _kiosque.EnMarche
            ? $"✓ Kiosque patient en marche : {_kiosque.Adresse}"
            : string.IsNullOrEmpty(_kiosque.Adresse)
                ? "⚠ Kiosque patient arrêté : aucune adresse IP du PC principal dans les Paramètres."
                : $"⚠ Le kiosque patient ne répond pas ({_kiosque.Adresse}).";

        using var db = _factory.CreateDbContext();
        // Because false sorts before true, pending requests come first; within each group the most
        // recent request comes first.
        var liste = db.DemandesRdv.AsNoTracking()
            .OrderBy(d => d.Traitee).ThenByDescending(d => d.DateDemande).ToList();
        Demandes = new ObservableCollection<DemandeRdvItem>(liste.Select(d => new DemandeRdvItem
        {
            Id = d.Id,
            NomPatient = d.NomPatient,
            Telephone = d.Telephone,
            Motif = d.Motif ?? "",
            DateSouhaitee = d.DateSouhaitee?.ToString("dd/MM/yyyy") ?? "—",
            DateDemande = d.DateDemande.ToString("dd/MM/yyyy HH:mm"),
            Traitee = d.Traitee,
            Statut = d.Traitee ? "Traitée" : "En attente"
        }));
        // Counted from the same snapshot as the list, so the two always agree.
        NbEnAttente = liste.Count(d => !d.Traitee);
    }

    /// <summary>Marque la demande comme traitée (le patient a été rappelé, le rendez-vous posé).</summary>
    [RelayCommand]
    private void Traiter(DemandeRdvItem? item)
    {
        // Clicking a request that is already handled, or an empty selection, does nothing.
        if (item is null || item.Traitee) return;
        using (var db = _factory.CreateDbContext())
        {
            var d = db.DemandesRdv.Find(item.Id);
            // The row may be gone. Reloading removes the stale entry, and the message stays
            // visible because Load never resets Message.
            if (d is null) { Message = "⚠ Demande introuvable (supprimée depuis un autre poste ?)."; Load(); return; }
            d.Traitee = true;
            db.SaveChanges();
        }
        // Logged only after the save succeeds; without an audit service nothing is recorded.
        _audit?.Log("Demande de rendez-vous traitée", $"{item.NomPatient} — {item.Telephone}");
        Message = $"✓ Demande de {item.NomPatient} traitée.";
        Load();
    }
}
