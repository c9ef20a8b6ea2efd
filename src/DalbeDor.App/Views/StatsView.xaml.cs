/*
 * Code-behind for the statistics view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class StatsView : UserControl
{
    public StatsView()
    {
        InitializeComponent();
    }
}
