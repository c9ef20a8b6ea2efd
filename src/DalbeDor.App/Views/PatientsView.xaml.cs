/*
 * Code-behind for the patients view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class PatientsView : UserControl
{
    public PatientsView()
    {
        InitializeComponent();
    }
}
