using GALRALIX.Connector.Infrastructure.Persistence.Database;
using GALRALIX.Connector.Service.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GALRALIX.Connector.Service.HostedServices;

/// <summary>
/// Prepares the data root before the other hosted services start: folders, the database schema and
/// the PHC query profiles shipped beside the program. The work runs in StartAsync so the host does
/// not accept requests before it is done.
/// </summary>
public sealed class ConnectorInitializationHostedService(ConnectorDb db, ILogger<ConnectorInitializationHostedService> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        StartupTrace.Write("init: start root=" + ConnectorPaths.Root);
        try
        {
            foreach (var folder in new[] { ConnectorPaths.Root, Path.GetDirectoryName(ConnectorPaths.Database)!, ConnectorPaths.Profiles, ConnectorPaths.MediaOriginals, ConnectorPaths.MediaWeb, ConnectorPaths.Logs })
            {
                Directory.CreateDirectory(folder);
            }
            StartupTrace.Write("init: folders");

            // The first connection runs the schema script.
            await using (await db.OpenAsync(cancellationToken))
            {
            }
            StartupTrace.Write("init: database");

            CopyShippedProfiles();
            StartupTrace.Write("init: profiles");
        }
        catch (Exception exception)
        {
            StartupTrace.Write("init: failed " + exception.GetType().Name);
            logger.LogCritical(exception, "Falha ao preparar a pasta de dados {Root}.", ConnectorPaths.Root);
            throw;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    // A profile already in the data folder is left as it is: the customer may have adapted it.
    private void CopyShippedProfiles()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "profiles");
        if (!Directory.Exists(shipped)) return;
        foreach (var source in Directory.EnumerateFiles(shipped, "*.json"))
        {
            var target = Path.Combine(ConnectorPaths.Profiles, Path.GetFileName(source));
            if (File.Exists(target)) continue;
            File.Copy(source, target);
            logger.LogInformation("Perfil PHC {Profile} copiado para a pasta de perfis.", Path.GetFileName(source));
        }
    }
}
