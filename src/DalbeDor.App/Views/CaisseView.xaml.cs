/*
 * Code-behind for the cash desk view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class CaisseView : UserControl
{
    public CaisseView()
    {
        InitializeComponent();
    }
}
