using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;

namespace DalbeDor.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Le logo et le nom du cabinet s'adaptent à ce qui est enregistré.
        Loaded += (_, _) => { AfficherLogo(); SuivreOnglet(); };
    }

    /// <summary>
    /// Coche le bon bouton du menu quand l'onglet actif change.
    /// </summary>
    private void SuivreOnglet()
    {
        // Without a ShellViewModel as DataContext, the menu is never checked or kept in sync with
        // the active tab.
        if (DataContext is not ShellViewModel shell) return;

        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.OngletActif))
                Cocher(shell.OngletActif);
        };
        // Checks once now, because PropertyChanged only reports later changes.
        Cocher(shell.OngletActif);
    }

    private void Cocher(string onglet)
    {
        // Any unknown or empty tab name falls back to the dashboard button.
        RadioButton? bouton = onglet switch
        {
            "agenda"      => NavAgenda,
            "patients"    => NavPatients,
            "devis"       => NavDevis,
            "stock"       => NavStock,
            "caisse"      => NavCaisse,
            "statistiques" => NavStats,
            "labo"        => NavLabo,
            "demandes"    => NavDemandes,
            "ordonnances" => NavOrdonnances,
            "parametres"  => NavParametres,
            _             => NavDashboard,
        };
        if (bouton is not null) bouton.IsChecked = true;
    }

    /// <summary>Affiche le logo du cabinet s'il y en a un, sinon le nom écrit.</summary>
    public void AfficherLogo()
    {
        var image = App.Services?.GetService<LogoService>()?.Image;
        // If either service is missing, the subtitle is left empty and the method does not throw.
        SousTitreCabinet.Text = App.Services?.GetService<ParametresService>()?.Courant.NomCabinet ?? "";

        if (image is null)
        {
            CadreLogo.Visibility = Visibility.Collapsed;
            TitreCabinet.Visibility = Visibility.Visible;
        }
        else
        {
            LogoCabinet.Source = image;
            CadreLogo.Visibility = Visibility.Visible;
            TitreCabinet.Visibility = Visibility.Collapsed;
        }
    }
}
