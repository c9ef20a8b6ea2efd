/*
 * Builds the single dependency container for a workstation, shared by the application and the
 * tests. It registers the data layer on the connection source derived from the server
 * configuration, then the configuration object itself. Services are registered as single shared
 * instances and screen view models as fresh instances, and the provider is built last.
 */
using DalbeDor.App.Services;
using DalbeDor.App.ViewModels;
using DalbeDor.Commun;
using DalbeDor.Data;
using Microsoft.Extensions.DependencyInjection;

namespace DalbeDor.App;

/// <summary>
/// Racine de composition : les services et les écrans du poste, reliés à la base du cabinet
/// que désigne sa configuration. L'application et les tests construisent le même conteneur.
/// </summary>
public static class Composition
{
    public static ServiceProvider Construire(ConfigServeur config)
    {
        var services = new ServiceCollection();
        // The data layer receives the source that the configuration creates here, so every context
        // produced by the container targets the database that this configuration names.
        services.AddDalbeDorData(config.CreerSource());
        services.AddSingleton(config);

        // Singletons are shared by every consumer. This lets the licence state, or the events
        // raised by NavigationService, be seen by every screen that resolves them.
        services.AddSingleton<SessionService>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<ParametresService>();
        services.AddSingleton<LogoService>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<AuditService>();
        services.AddSingleton<SuppressionService>();
        services.AddSingleton<StockService>();
        services.AddSingleton<PdfService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<KiosqueService>();

        // Transient means each resolution yields a new view model, so no screen state carries over
        // between two openings.
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<AgendaViewModel>();
        services.AddTransient<PatientsViewModel>();
        services.AddTransient<DevisViewModel>();
        services.AddTransient<OrdonnancesViewModel>();
        services.AddTransient<StockViewModel>();
        services.AddTransient<CaisseViewModel>();
        services.AddTransient<LaboViewModel>();
        services.AddTransient<StatsViewModel>();
        services.AddTransient<ListeAttenteViewModel>();
        services.AddTransient<ParametresViewModel>();
        services.AddTransient<ShellViewModel>();
        // The caller owns the returned provider; disposing it also disposes the singletons it
        // created.
        return services.BuildServiceProvider();
    }
}
