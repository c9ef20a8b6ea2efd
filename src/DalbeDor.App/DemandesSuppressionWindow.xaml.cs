/*
 * Shows the deletion requests still pending, oldest first, and lets the user approve or refuse
 * each one through SuppressionService. Each row's buttons carry the request id in their Tag. After
 * either action the list is reloaded, so processed requests drop out and the empty-list notice is
 * updated.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalbeDor.App.Services;
using Microsoft.EntityFrameworkCore;

namespace DalbeDor.App;

public partial class DemandesSuppressionWindow : Window
{
    private readonly IDbContextFactory<Data.DalbeDorDbContext> _factory;
    private readonly SuppressionService _suppression;

    public DemandesSuppressionWindow(IDbContextFactory<Data.DalbeDorDbContext> factory, SuppressionService suppression)
    {
        InitializeComponent();
        _factory = factory;
        _suppression = suppression;
    }

    private void Fenetre_Loaded(object sender, RoutedEventArgs e) => Charger();

    /// <summary>
    /// Reads through a short-lived context that is disposed when the method ends, so each reload
    /// reflects the current database rather than entities held from an earlier load.
    /// </summary>
    private void Charger()
    {
        using var db = _factory.CreateDbContext();
        var demandes = db.DemandesSuppression.Where(d => d.Statut == Domain.Enums.StatutDemandeSuppression.EnAttente)
            .OrderBy(d => d.DateDemande).ToList();

        var lignes = demandes.Select(d => new Ligne(
            d.Id,
            SuppressionService.Libelle(d.Cible),
            d.Description,
            $"Demandé par {d.Demandeur} le {d.DateDemande:dd/MM/yyyy à HH:mm}" +
                (string.IsNullOrWhiteSpace(d.Motif) ? "" : $" — « {d.Motif} »"))).ToList();

        LstDemandes.ItemsSource = lignes;
        TxtVide.Visibility = lignes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns 0 when the sender is not a Button or its Tag is not an int; both click handlers
    /// treat 0 as no request and do nothing.
    /// </summary>
    private static int IdDe(object sender) => sender is Button b && b.Tag is int id ? id : 0;

    private void Approuver_Click(object sender, RoutedEventArgs e)
    {
        var id = IdDe(sender);
        if (id == 0) return;
        if (MessageBox.Show("Approuver cette suppression ? L'élément sera définitivement effacé.",
                "DalbeDor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        TxtMessage.Text = _suppression.Approuver(id)
            ? "✓ Suppression approuvée et effectuée."
            : "⚠ Impossible de traiter cette demande.";
        Charger();
    }

    private void Refuser_Click(object sender, RoutedEventArgs e)
    {
        var id = IdDe(sender);
        if (id == 0) return;
        TxtMessage.Text = _suppression.Refuser(id, null)
            ? "Demande refusée. Rien n'a été effacé."
            : "⚠ Impossible de traiter cette demande.";
        Charger();
    }

    private void Fermer_Click(object sender, RoutedEventArgs e) => Close();

    public record Ligne(int Id, string TypeLibelle, string Description, string Origine);
}
