using System.Windows;
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class AgendaView : UserControl
{
    public AgendaView()
    {
        InitializeComponent();
    }

    /// <summary>Ouvre le menu d'actions d'un rendez-vous à la position de la souris.</summary>
    private void MenuLigne_Click(object sender, RoutedEventArgs e)
    {
        // Only a button that has a context menu reacts, so a left click opens the same menu.
        if (sender is Button b && b.ContextMenu is not null)
        {
            // Target and placement are set before IsOpen, so the menu opens at the pointer.
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            b.ContextMenu.IsOpen = true;
        }
    }
}
