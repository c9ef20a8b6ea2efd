/*
 * Startup tests check three things: the seeded manager account logs in with the initial PIN and
 * must change it; an assistant's session shows only the shell tabs her permissions allow; and
 * every shell navigation command swaps the current screen to the expected view model. Each test
 * builds its own BaseDeTest and takes services from its container. Where the shell is involved, a
 * SessionService session is opened before the ShellViewModel is resolved, because the tabs and
 * screens it exposes depend on who is logged in.
 */
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalbeDor.Tests.App;

public class DemarrageTests
{
    [Fact]
    public void Le_gerant_amorce_se_connecte_avec_son_pin_et_doit_le_changer()
    {
        using var b = new BaseDeTest("connexion");
        var session = b.Services.GetRequiredService<SessionService>();
        Utilisateur gerant;
        // Single throws unless the fresh base holds exactly one active user, the account seeded by
        // DbInitializer.
        using (var db = b.Db()) gerant = db.Utilisateurs.Single(u => u.Actif);

        // A wrong PIN is rejected before the right one is tried, so the true result below cannot
        // come from a check that accepts anything.
        Assert.False(session.VerifierPin(gerant, "1234"));
        Assert.True(session.VerifierPin(gerant, DbInitializer.PinInitial));
        Assert.True(gerant.DoitChangerPin);
        // Empreinte salée : le même PIN n'a pas deux fois la même ; celles des bases existantes restent lues.
        Assert.NotEqual(Securite.HashPin(DbInitializer.PinInitial), gerant.CodePinHash);
        // Replaces the stored salted value with an unsalted SHA-256 hex digest of the prefixed
        // PIN, the form the next assertion expects VerifierPin still to accept.
        gerant.CodePinHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("DalbeDor|pin|" + DbInitializer.PinInitial)));
        Assert.True(session.VerifierPin(gerant, DbInitializer.PinInitial));
        session.Ouvrir(gerant);
        Assert.Equal("Gérant", session.RoleLibelle);
        Assert.True(session.Peut("utilisateurs"));
    }

    [Fact]
    public void Une_assistante_ne_voit_que_les_onglets_de_ses_permissions()
    {
        using var b = new BaseDeTest("assistante");
        // The assistant is built in memory and never saved; the session only needs her role and
        // her role's default permissions.
        b.Services.GetRequiredService<SessionService>().Ouvrir(new Utilisateur
        {
            Nom = "Samia", Role = RoleUtilisateur.Assistante, Actif = true,
            Permissions = Securite.PermissionsParDefaut(RoleUtilisateur.Assistante),
        });
        // The shell is resolved after the session is open, so its visibility flags reflect the
        // assistant's permissions.
        var shell = b.Services.GetRequiredService<ShellViewModel>();
        Assert.True(shell.VoitAgenda && shell.VoitPatients && shell.VoitCaisse);
        Assert.False(shell.VoitParametres);
        Assert.False(shell.VoitStatistiques);
    }

    [Fact]
    public void Chaque_onglet_du_gerant_charge_son_ecran()
    {
        using var b = new BaseDeTest("onglets");
        // Single without a filter relies on the fresh base holding only the seeded manager.
        using (var db = b.Db())
            b.Services.GetRequiredService<SessionService>().Ouvrir(db.Utilisateurs.Single());
        var shell = b.Services.GetRequiredService<ShellViewModel>();
        Assert.IsType<DashboardViewModel>(shell.CurrentViewModel);

        // Each command is paired with the screen type it must show. The dashboard comes last, so
        // the loop also proves it can return to the starting screen after leaving it.
        var attendus = new (CommunityToolkit.Mvvm.Input.IRelayCommand Commande, Type Ecran)[]
        {
            (shell.ShowAgendaCommand, typeof(AgendaViewModel)), (shell.ShowPatientsCommand, typeof(PatientsViewModel)),
            (shell.ShowDevisCommand, typeof(DevisViewModel)), (shell.ShowOrdonnancesCommand, typeof(OrdonnancesViewModel)),
            (shell.ShowStockCommand, typeof(StockViewModel)), (shell.ShowLaboCommand, typeof(LaboViewModel)),
            (shell.ShowCaisseCommand, typeof(CaisseViewModel)), (shell.ShowStatsCommand, typeof(StatsViewModel)),
            (shell.ShowDemandesCommand, typeof(ListeAttenteViewModel)), (shell.ShowParametresCommand, typeof(ParametresViewModel)),
            (shell.ShowDashboardCommand, typeof(DashboardViewModel)),
        };
        foreach (var (commande, ecran) in attendus)
        {
            // The navigation commands take no parameter, hence null.
            commande.Execute(null);
            Assert.IsType(ecran, shell.CurrentViewModel);
        }
    }
}
