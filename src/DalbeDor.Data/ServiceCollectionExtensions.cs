using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace DalbeDor.Data;

/// <summary>
/// Extensions d'injection de dépendance pour DalbeDor.Data.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Enregistre le DbContext PostgreSQL via une chaîne de connexion.
    /// </summary>
    public static IServiceCollection AddDalbeDorData(this IServiceCollection services, string chaineConnexion)
    {
        // The factory is a singleton. Each caller creates and disposes its own short-lived
        // context, so no context is shared.
        services.AddDbContextFactory<DalbeDorDbContext>(options =>
            options.UseNpgsql(chaineConnexion, Reprise),
            lifetime: ServiceLifetime.Singleton);
        return services;
    }

    /// <summary>
    /// Enregistre le DbContext PostgreSQL avec un NpgsqlDataSource.
    /// </summary>
    public static IServiceCollection AddDalbeDorData(this IServiceCollection services, NpgsqlDataSource source)
    {
        // The data source is registered as well, so other services resolve the same instance that
        // the contexts use.
        services.AddSingleton(source);
        services.AddDbContextFactory<DalbeDorDbContext>(options =>
            options.UseNpgsql(source, Reprise),
            lifetime: ServiceLifetime.Singleton);
        return services;
    }

    /// <summary>
    /// Both PostgreSQL registrations share this retry strategy. Contexts opened by OuvrirBaseSqlite
    /// below do not use it.
    /// </summary>
    private static void Reprise(NpgsqlDbContextOptionsBuilder o)
        => o.ExecutionStrategy(d => new RepriseSure(d));

    /// <summary>
    /// Crée un contexte SQLite sur un fichier local.
    /// </summary>
    public static DalbeDorDbContext OuvrirBaseSqlite(string cheminFichier)
    {
        // The context is built outside dependency injection. The caller owns it and must dispose
        // it.
        var options = new DbContextOptionsBuilder<DalbeDorDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder("Data Source=" + cheminFichier).ToString())
            .Options;
        return new DalbeDorDbContext(options);
    }
}
