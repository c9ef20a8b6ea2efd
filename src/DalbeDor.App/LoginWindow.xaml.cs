/*
 * Lets a user pick an active account and sign in with a PIN. The static Comptes query supplies the
 * list that the constructor binds. Connexion_Click checks the PIN through SessionService and, if
 * the account is flagged, requires a ChangePinWindow dialog to succeed first. It then opens the
 * session and ends the dialog with a true result. Pressing Enter in the PIN box takes the same
 * path as the button.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using DalbeDor.App.Services;
using DalbeDor.Data;
using DalbeDor.Domain.Entities;

namespace DalbeDor.App;

/// <summary>
/// Fenêtre d'ouverture de session : on choisit un compte et on entre son PIN.
/// Le praticien peut exiger de changer le code à la première connexion.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly SessionService _session;

    public LoginWindow(IDbContextFactory<DalbeDorDbContext> factory,
                       SessionService session,
                       IReadOnlyList<Utilisateur> comptes)
    {
        InitializeComponent();
        _factory = factory;
        _session = session;

        CboUsers.ItemsSource = comptes;
        // Index 0 is the first account in Comptes order, by Role then Nom. With an empty list
        // nothing is selected, and Connexion_Click returns at once.
        CboUsers.SelectedIndex = 0;
    }

    /// <summary>Les comptes pouvant se connecter, praticien en premier.</summary>
    public static List<Utilisateur> Comptes(IDbContextFactory<DalbeDorDbContext> factory)
    {
        using var db = factory.CreateDbContext();
        return db.Utilisateurs
            .Where(u => u.Actif)
            .OrderBy(u => u.Role)
            .ThenBy(u => u.Nom)
            .ToList();
    }

    private void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        Activate();
        TxtPin.Focus();
    }

    private void User_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clearing on each account change keeps a PIN typed for one account from being submitted
        // for another.
        TxtPin.Clear();
        TxtMessage.Text = "";
        TxtPin.Focus();
    }

    private void Pin_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Connexion_Click(sender, e);
    }

    private void Connexion_Click(object sender, RoutedEventArgs e)
    {
        if (CboUsers.SelectedItem is not Utilisateur user) return;

        if (!_session.VerifierPin(user, TxtPin.Password))
        {
            TxtMessage.Text = "⚠ Code PIN incorrect.";
            TxtPin.Clear();
            TxtPin.Focus();
            return;
        }

        if (user.DoitChangerPin)
        {
            var fenetre = new ChangePinWindow(_factory, user.Id, user.Nom) { Owner = this };
            // A cancelled or unconfirmed PIN change opens no session and leaves the user on this
            // window.
            if (fenetre.ShowDialog() != true)
            {
                TxtPin.Clear();
                return;
            }
        }

        _session.Ouvrir(user);
        DialogResult = true;
    }
}
