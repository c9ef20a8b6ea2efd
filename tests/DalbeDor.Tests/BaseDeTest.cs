using DalbeDor.App.Services;
using DalbeDor.Commun;
using DalbeDor.Data;
using DalbeDor.Domain;
using DalbeDor.Domain.Entities;
using DalbeDor.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace DalbeDor.Tests;

/// <summary>
/// Base PostgreSQL jetable (préfixe df_test_), créée et supprimée par les outils du programme.
/// Le serveur est donné par la variable DALBEDOR_TEST_PG (chaîne de connexion Npgsql).
/// </summary>
public sealed class BaseDeTest : IDisposable
{
    public ConfigServeur Config { get; }
    public string Nom { get; }
    public ServiceProvider Services { get; }
    /// <summary>
    /// Each Db() call gives a new context that the caller must dispose.
    /// </summary>
    public IDbContextFactory<DalbeDorDbContext> Factory => Services.GetRequiredService<IDbContextFactory<DalbeDorDbContext>>();

    public BaseDeTest(string etiquette, bool initialiser = true)
    {
        var chaine = Environment.GetEnvironmentVariable("DALBEDOR_TEST_PG")
            ?? throw new InvalidOperationException("DALBEDOR_TEST_PG n'est pas définie (voir README).");
        var b = new NpgsqlConnectionStringBuilder(chaine);
        Config = new ConfigServeur
        {
            Hote = b.Host ?? "127.0.0.1", Port = b.Port, Utilisateur = b.Username ?? "postgres",
            MotDePasseProtege = ConfigServeur.Proteger(b.Password ?? ""),
        };
        // The throwaway base must be set on the config before the container is built, so every
        // service connects to it.
        Nom = Config.CreerBaseJetable(etiquette);
        Config.Base = Nom;
        Services = DalbeDor.App.Composition.Construire(Config);
        // With initialiser false the base stays uninitialised.
        if (initialiser)
            using (var db = Factory.CreateDbContext())
                DbInitializer.InitialiserServeur(db, true, false);
    }

    public DalbeDorDbContext Db() => Factory.CreateDbContext();

    /// <summary>Ouvre la session du gérant amorcé, ou d'un utilisateur créé (droits par défaut du rôle, ou ceux donnés).</summary>
    public Utilisateur Connecter(RoleUtilisateur role = RoleUtilisateur.Gerant, string? permissions = null)
    {
        using var db = Db();
        // Given permissions always create a new user; otherwise the first active user of the role
        // is reused.
        var u = permissions is null ? db.Utilisateurs.FirstOrDefault(x => x.Role == role && x.Actif) : null;
        if (u is null)
        {
            db.Utilisateurs.Add(u = new Utilisateur
            {
                Nom = permissions is null ? role.ToString() : $"{role} {db.Utilisateurs.Count()}", Role = role, Actif = true,
                DateCreation = DateTime.Now, CodePinHash = Securite.HashPin("1234"), Permissions = permissions ?? Securite.PermissionsParDefaut(role),
            });
            db.SaveChanges();
        }
        Services.GetRequiredService<SessionService>().Ouvrir(u);
        return u;
    }

    /// <summary>Un montant tel que les écrans l'affichent.</summary>
    public static string Da(decimal montant) => $"{montant:N0} DA";

    public void Dispose()
    {
        // Services are released before the base is dropped, so none of their contexts still uses
        // it.
        Services.Dispose();
        Config.SupprimerBase(Nom);
    }
}
