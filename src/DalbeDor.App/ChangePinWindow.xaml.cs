/*
 * Makes a user set a personal PIN: the typed code must be at least 4 digits, match its
 * confirmation and not be "0000" or "1234", then its hash replaces the stored one and the change
 * flag is cleared.
 */
using System.Linq;
using System.Windows;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DalbeDor.App;

public partial class ChangePinWindow : Window
{
    private readonly IDbContextFactory<DalbeDorDbContext> _factory;
    private readonly int _userId;

    public ChangePinWindow(IDbContextFactory<DalbeDorDbContext> factory, int userId, string nom)
    {
        InitializeComponent();
        _factory = factory;
        _userId = userId;
        TxtInfo.Text = "Bienvenue " + nom + ". Pour votre sécurité, définissez un code PIN personnel (au moins 4 chiffres) avant de continuer.";
    }

    private void Fenetre_Loaded(object sender, RoutedEventArgs e)
    {
        Activate();
        TxtPin1.Focus();
    }

    private void Valider_Click(object sender, RoutedEventArgs e)
    {
        var p1 = TxtPin1.Password; var p2 = TxtPin2.Password;
        // The checks run in order and stop at the first failure, so "12a4" gets the digits message
        // even when the second box differs.
        if (p1.Length < 4 || !p1.All(char.IsDigit)) { TxtMessage.Text = "⚠ Le PIN doit contenir au moins 4 chiffres."; return; }
        if (p1 != p2) { TxtMessage.Text = "⚠ Les deux codes ne correspondent pas."; return; }
        if (p1 == "0000" || p1 == "1234") { TxtMessage.Text = "⚠ Choisissez un code moins évident."; return; }

        using (var db = _factory.CreateDbContext())
        {
            // If no user row has this id, nothing is saved, but the dialog still closes as
            // accepted.
            var u = db.Utilisateurs.Find(_userId);
            if (u != null) { u.CodePinHash = Securite.HashPin(p1); u.DoitChangerPin = false; db.SaveChanges(); }
        }
        DialogResult = true;
    }
}
