/*
 * Code-behind for the stock view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalbeDor.App.Views;

public partial class StockView : UserControl
{
    public StockView()
    {
        InitializeComponent();
    }
}
