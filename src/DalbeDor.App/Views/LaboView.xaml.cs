/*
 * Code-behind for the lab view, which loads its XAML and opens row menus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalbeDor.App.Views;

public partial class LaboView : UserControl
{
    public LaboView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the clicked button's own context menu at the mouse pointer; nothing happens if the
    /// button has none.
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
}
