using DalbeDor.Commun;
using DalbeDor.Data;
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
        Nom = Config.CreerBaseJetable(etiquette);
        Config.Base = Nom;
        Services = DalbeDor.App.Composition.Construire(Config);
        if (initialiser)
            using (var db = Factory.CreateDbContext())
                DbInitializer.InitialiserServeur(db, true, false);
    }

    public DalbeDorDbContext Db() => Factory.CreateDbContext();

    public void Dispose()
    {
        Services.Dispose();
        Config.SupprimerBase(Nom);
    }
}
