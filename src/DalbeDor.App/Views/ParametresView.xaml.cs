/*
 * Handles the settings screen: managing the cabinet logo, row menus, and opening the
 * deletion-request and access-request dialogs. Logo actions go through LogoService, and
 * RafraichirLogo then syncs the preview, the placeholder text and the remove button. After a
 * change, the main window is asked to redraw its logo. The dialogs receive a database context
 * factory and the matching service, both taken from the application's service container.
 */
using DalbeDor.App.Services;
using DalbeDor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalbeDor.App.Views;

public partial class ParametresView : UserControl
{
    public ParametresView()
    {
        InitializeComponent();
        // The preview refreshes on each Loaded event, so it reflects the current logo every time
        // the view is shown again.
        Loaded += (_, _) => RafraichirLogo();
    }

    /// <summary>
    /// Resolved on every access; null when the container or the logo service is unavailable.
    /// </summary>
    private LogoService? Logo => App.Services?.GetService<LogoService>();

    /// <summary>
    /// Exactly one of the preview and the "no logo" text is visible, and the remove button is
    /// enabled only while a logo exists.
    /// </summary>
    private void RafraichirLogo()
    {
        var image = Logo?.Image;
        ApercuLogo.Source = image;
        ApercuLogo.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        TxtSansLogo.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
        BtnRetirerLogo.IsEnabled = image is not null;
    }

    private void ChoisirLogo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choisir le logo du cabinet",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        // A cancelled dialog or a missing logo service stops here, before any import is attempted.
        if (dlg.ShowDialog() != true || Logo is null) return;

        var (ok, message) = Logo.Importer(dlg.FileName);
        // The message colour comes from the Success or Danger brush resource, depending on whether
        // the import succeeded.
        TxtLogoMessage.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Success" : "Danger");
        TxtLogoMessage.Text = message;
        RafraichirLogo();

        // The main window header is updated only after a successful import.
        if (ok) (Window.GetWindow(this) as MainWindow)?.AfficherLogo();
    }

    private void RetirerLogo_Click(object sender, RoutedEventArgs e)
    {
        Logo?.Supprimer();
        TxtLogoMessage.Foreground = (System.Windows.Media.Brush)FindResource("Ink2");
        TxtLogoMessage.Text = "Logo retiré.";
        RafraichirLogo();
        (Window.GetWindow(this) as MainWindow)?.AfficherLogo();
    }

    /// <summary>
    /// Ouvre le menu d'un poste à la position de la souris.
    /// </summary>
    private void MenuLigne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.ContextMenu is not null)
        {
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = PlacementMode.MousePoint;
            b.ContextMenu.IsOpen = true;
        }
    }

    private void DemandesSuppression_Click(object sender, RoutedEventArgs e)
    {
        // Without a service container, the button silently does nothing.
        if (App.Services is null) return;
        // GetRequiredService throws if the factory or the service is not registered; the dialog is
        // modal and owned by this view's window.
        new DemandesSuppressionWindow(
            App.Services.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>(),
            App.Services.GetRequiredService<SuppressionService>())
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void DemandesAcces_Click(object sender, RoutedEventArgs e)
    {
        if (App.Services is null) return;
        new DemandesAccesWindow(
            App.Services.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>(),
            App.Services.GetRequiredService<AuditService>())
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
