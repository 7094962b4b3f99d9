/*
 * Registers the connector's dependency graph in one extension method: persistence stores as
 * singletons over a single database object, read adapters and sync services scoped per operation,
 * typed HTTP clients with redirects disabled, and the hosted services that drive initialization,
 * protection, catalogue reads, automatic sync, queued commands and remote monitoring. Singletons
 * hold shared state such as the command queue and the catalogue coordinator's gate, while scoped
 * services are resolved inside the scopes those singletons create. StartupTrace is a separate
 * helper that appends timestamped stage lines to a size-capped diagnostic log and never lets a
 * disk error escape.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Jobs;
using GALRALIX.Connector.Application.Media;
using GALRALIX.Connector.Application.Media.Suppliers;
using GALRALIX.Connector.Application.Products;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using GALRALIX.Connector.Infrastructure.Persistence.Stores;
using GALRALIX.Connector.Infrastructure.PHC.Profiles;
using GALRALIX.Connector.Infrastructure.PHC.Sql;
using GALRALIX.Connector.Infrastructure.WooCommerce;
using GALRALIX.Connector.Infrastructure.WordPress;
using GALRALIX.Connector.Service.Commands;
using GALRALIX.Connector.Service.HostedServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Service.Media;
using GALRALIX.Connector.Service.Licensing;
using GALRALIX.Connector.Service.Protection;
using GALRALIX.Connector.Service.RemoteMonitor;
using GALRALIX.Connector.Service.Security;

namespace GALRALIX.Connector.Service.Hosting;

public static class ServiceRegistration
{
    public static IServiceCollection AddConnectorServices(this IServiceCollection services)
    {
        // Hosted services are started in registration order, so this one starts before every
        // hosted service registered below.
        services.AddHostedService<ConnectorInitializationHostedService>();

        // One instance, built now with the database path and shared by every store that depends on
        // it.
        services.AddSingleton(new ConnectorDb(ConnectorPaths.Database));
        services.AddSingleton<IProductMappingStore, ProductMappingStore>();
        services.AddSingleton<ICatalogStore, CatalogStore>();
        services.AddSingleton<ITaxonomyStore, TaxonomyStore>();
        services.AddSingleton<IMediaStore, MediaStore>();
        services.AddSingleton<ISyncJobStore, SyncJobStore>();
        services.AddSingleton<ISyncRunStore, SyncRunStore>();
        services.AddSingleton<ISettingsStore, SettingsStore>();
        // Registered as a factory, so the store is created on first resolution rather than at
        // registration.
        services.AddSingleton<ISecretStore>(_ => new DpapiSecretStore(ConnectorPaths.Secrets));
        services.AddSingleton<PhcQueryProfileValidator>();
        services.AddSingleton(sp => new PhcQueryProfileLoader(
            ConnectorPaths.Profiles,
            sp.GetRequiredService<PhcQueryProfileValidator>()));
        services.AddSingleton<PhcPermissionInspector>();
        // Scoped, so each scope (for example one created by the catalogue coordinator) gets its
        // own adapter.
        services.AddScoped<IPhcAdapter, PhcSqlReadOnlyAdapter>();
        // WooCommerceClient is registered as a typed client under two interfaces, each with its
        // own pipeline. Write requests pass through LicensedWriteHandler, and with
        // AllowAutoRedirect false a redirect comes back as the response instead of being followed.
        services.AddHttpClient<IWooCommerceAdapter, WooCommerceClient>()
            .AddHttpMessageHandler<LicensedWriteHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false });

        services.AddHttpClient<IWooCatalogAdapter, WooCommerceClient>()
            .AddHttpMessageHandler<LicensedWriteHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false });
        services.AddHttpClient<IWordPressMediaAdapter, WordPressMediaClient>()
            .AddHttpMessageHandler<LicensedWriteHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false });
        // The supplier reader gets no LicensedWriteHandler, and its primary handler comes from its
        // own factory method.
        services.AddHttpClient<ISupplierHttpReader, SupplierHttpReader>()
            .ConfigurePrimaryHttpMessageHandler(SupplierHttpReader.CreateHandler);
        services.AddSingleton(TimeProvider.System);
        // The PEM public key text is passed as the last constructor argument.
        services.AddSingleton(sp => new CommercialLicenseService(
            sp.GetRequiredService<ISecretStore>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<TimeProvider>(),
            "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsICIK0J6FxNOaneqQ+Kq\nnpW5LlXISEVRyNAKAQj0M6xqLZv/jA00YQ5i/PKRszNSBRS4jS8gnrrQXxb7CH1Y\nB+dtkFXzmJmlDpDFBin7Up0aodiR02SV3ALVf3ok1P8ViTshr+xJ9QPoRWHjWcxq\nUjrEfuD5C1s/w6KGXunNdz8fTeWAGlhdxsh1gjFtA5PMd6Twn3JTNYGZxQp5TL4V\nQQmvqkfZM/vfLFQsjwy8WkG1wy7u4li5wJdWcztON3wOuaIj3LrxDqpp/fSzItb7\nRVzM2x5FwyHYcZ3DX6IUd8tg2XKSEFXFPYOCP5sTfiysUD9Dy8DNNe4ZTjEeBvKG\n9fnVt5OD+HJV8QbJRqsy3COAqaPMAiz+7d++q41BmS758wNztoDr/upDXrmXS7yZ\nMDKOTIS95yV7NRHYe5+VowTU7WzuXfM0YWVJ9ndRBGR3/y+rBdsgcJFkz8LySwgD\n/PJtCrTpb52kQr5eMERcPtN3CcOQZmWEB2dh8zqrMEgxAgMBAAE=\n-----END PUBLIC KEY-----"));
        // The HTTP client factory resolves delegating handlers from the container, so this
        // registration must exist for the AddHttpMessageHandler calls above.
        services.AddTransient<LicensedWriteHandler>();
        services.AddSingleton<SupplierPhotoService>();

        services.AddScoped<ProductSyncPlanner>();
        services.AddScoped<CatalogTaxonomyEnricher>();
        services.AddScoped<CatalogSyncPlanner>();
        services.AddScoped<PublicationRulesService>();
        services.AddScoped<V1CatalogMigrationService>();
        services.AddScoped<CatalogScanService>();
        services.AddScoped<CatalogPilotSyncService>();
        services.AddScoped<CatalogAutomaticSyncService>();
        // Singleton, built with the media store and the two media directories.
        services.AddSingleton(sp => new MediaUploadService(sp.GetRequiredService<IMediaStore>(), ConnectorPaths.MediaOriginals, ConnectorPaths.MediaWeb));
        services.AddScoped<MediaSyncService>();
        services.AddScoped<ExistingMediaImportService>();
        services.AddScoped<GALRALIX.Connector.Application.Runs.SyncRunCoordinator>();
        services.AddScoped<ProductScanService>();
        services.AddScoped<SyncJobProcessor>();
        // Singleton so the code that enqueues commands and SyncCommandWorker share one queue.
        services.AddSingleton<ISyncCommandQueue, SyncCommandQueue>();
        // Must stay a singleton: its semaphore is the only thing keeping reads and syncs from
        // overlapping, and a scoped instance would give each scope its own gate.
        services.AddSingleton<CatalogAutoSyncCoordinator>();

        services.AddSingleton(sp => new ProtectionBackupService(
            sp.GetRequiredService<ConnectorDb>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<TimeProvider>(),
            ConnectorPaths.Root));
        services.AddSingleton<IProtectionEmailSender, ProtectionEmailSender>();
        services.AddSingleton<ProtectionService>();
        services.AddHostedService<ProtectionHostedService>();
        services.AddHostedService<CatalogReadHostedService>();
        services.AddHostedService<CatalogAutoSyncHostedService>();
        services.AddHostedService<SyncCommandWorker>();

        // Named client with a 15-second limit per request and a 5-second limit on opening the
        // connection.
        services.AddHttpClient("RemoteMonitor", o =>
        {
            o.Timeout = TimeSpan.FromSeconds(15);
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5)
        });
        services.AddSingleton<RemoteMonitorService>();
        services.AddHostedService<RemoteMonitorHostedService>();
        return services;
    }
}

/// <summary>
/// Records startup stages to a file independent of the logging pipeline.
/// </summary>
internal static class StartupTrace
{
    private static readonly object Gate = new();

    public static void Write(string stage)
    {
        try
        {
            // The lock serializes writers inside this process, so the size check, rotation and
            // append happen as one step.
            lock (Gate)
            {
                Directory.CreateDirectory(ConnectorPaths.Logs);
                var path = Path.Combine(ConnectorPaths.Logs, "startup-stages.log");
                // Once the file passes 64 KiB it is renamed to ".previous", replacing any older
                // copy. A 70,000-byte log is moved aside, and the next line starts a new file.
                if (File.Exists(path) && new FileInfo(path).Length > 65536)
                {
                    File.Move(path, path + ".previous", true);
                }

                // Each line holds the local time in round-trip "O" format, the process id and the
                // stage text.
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} pid={Environment.ProcessId} {stage}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // O arranque não pode depender do disco de diagnóstico.
        }
    }
}
