/*
 * Code-behind for the prescriptions view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class OrdonnancesView : UserControl
{
    public OrdonnancesView()
    {
        InitializeComponent();
    }
}
