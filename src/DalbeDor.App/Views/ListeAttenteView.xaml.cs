/*
 * Code-behind for the waiting list view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class ListeAttenteView : UserControl
{
    public ListeAttenteView()
    {
        InitializeComponent();
    }
}
