/*
 * Asks for an identifier and a PIN; the caller reads both properties once ShowDialog returns true.
 */
using System.Windows;

namespace DalbeDor.App;

public partial class ConfirmationGerantWindow : Window
{
    public ConfirmationGerantWindow(string explication, string identifiant)
    {
        InitializeComponent();
        TxtInfo.Text = explication;
        TxtIdentifiant.Text = identifiant;
    }

    public string Identifiant => TxtIdentifiant.Text.Trim();

    public string Pin => TxtPin.Password;

    private void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        // A prefilled identifier sends focus straight to the PIN.
        if (string.IsNullOrEmpty(TxtIdentifiant.Text))
            TxtIdentifiant.Focus();
        else
            TxtPin.Focus();
    }

    private void Valider_Click(object sender, RoutedEventArgs e)
    {
        // An empty trimmed identifier or a PIN under 4 characters leaves the dialog open.
        if (Identifiant.Length == 0 || Pin.Length < 4)
            return;
        DialogResult = true;
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
