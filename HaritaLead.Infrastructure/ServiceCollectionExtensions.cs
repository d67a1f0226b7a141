/*
 * Registers the infrastructure services for dependency injection: one HaritaLeadOptions object is
 * built, changed by the optional configure delegate, and registered as that same instance, and its
 * DatabasePath feeds the SQLite connection string. Apart from the DbContext factory and the two
 * named HttpClients, every type here is registered as a singleton.
 */
using HaritaLead.Core.Domain;
using HaritaLead.Core.Interfaces;
using HaritaLead.Infrastructure.Export;
using HaritaLead.Infrastructure.Licensing;
using HaritaLead.Infrastructure.Persistence;
using HaritaLead.Infrastructure.Scraping;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace HaritaLead.Infrastructure;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddHaritaLeadInfrastructure(this IServiceCollection services, Action<HaritaLeadOptions>? configure = null)
    {
        var options = new HaritaLeadOptions();
        configure?.Invoke(options);
        services.AddSingleton(options);

        // The connection string is fixed here from DatabasePath as configure left it, so changing
        // the options object later does not move the database.
        services.AddDbContextFactory<LocalSqliteDbContext>(builder => builder
            .UseSqlite($"Data Source={options.DatabasePath}")
            .AddInterceptors(new SqlitePragmaInterceptor()));
        services.AddSingleton<IJobRepository, JobRepository>();
        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();

        services.AddSingleton<ILocalLeaseStore, LocalLeaseCache>();
        services.AddSingleton<IHwidCollector, HwidCollector>();
        services.AddSingleton<IEd25519Verifier, Ed25519SignatureVerifier>();
        // A named client with a 20-second timeout; Project06LicenseClient has to ask the factory
        // for this same name to get these settings.
        services.AddHttpClient(Project06LicenseClient.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(20));
        services.AddSingleton<ILicenseClient, Project06LicenseClient>();

        services.AddSingleton<IPlaywrightBrowserManager, PlaywrightBrowserManager>();
        services.AddSingleton<IMapsScraperEngine, PlaywrightMapsScraperEngine>();
        // Yönlendirmeleri istemci değil zenginleştirici izler; her adım OutboundUrlGuard'dan geçer.
        services.AddHttpClient(WebsiteContactEnricher.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(15))
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All
            });
        services.AddSingleton<IWebsiteEnricher, WebsiteContactEnricher>();

        // Registered by its concrete class, so consumers take TurkeyLocationCatalog itself rather
        // than an interface.
        services.AddSingleton<TurkeyLocationCatalog>();
        services.AddSingleton<IJobExecutionOrchestrator, JobExecutionOrchestrator>();
        services.AddSingleton<IExcelExporter, ClosedXmlExcelExporter>();
        services.AddSingleton<ICsvExporter, CsvExporter>();
        return services;
    }
}
