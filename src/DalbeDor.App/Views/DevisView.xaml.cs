/*
 * Code-behind for the quotes view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class DevisView : UserControl
{
    public DevisView()
    {
        InitializeComponent();
    }
}
