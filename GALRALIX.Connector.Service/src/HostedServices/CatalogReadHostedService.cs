using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Infrastructure.PHC.Configuration;

namespace GALRALIX.Connector.Service.HostedServices;

/// <summary>
/// Reads the PHC catalogue on the catalog-read schedule once a PHC connection is saved. A cleared
/// NextRunAt (new connection or new settings) is planned again from the last finished read.
/// </summary>
public sealed class CatalogReadHostedService(
    CatalogAutoSyncCoordinator coordinator,
    ISettingsStore settings,
    TimeProvider time,
    ILogger<CatalogReadHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => PeriodicLoop.RunAsync(time, Tick, TickAsync, logger, "Leitura agendada do catálogo PHC falhou.", stoppingToken);

    private async Task TickAsync(CancellationToken ct)
    {
        var config = CatalogReadSettings.Normalize(await settings.GetAsync<CatalogReadSettings>("catalog.read.settings", ct));
        if (!config.Enabled || await settings.GetAsync<PhcSqlOptions>(ConnectorSettingKeys.PhcSql, ct) is null)
        {
            return;
        }

        var now = time.GetUtcNow();
        var state = await settings.GetAsync<CatalogReadState>("catalog.read.state", ct)
            ?? new CatalogReadState("waiting", null, null, null, 0, 0, 0, null);
        if (state.NextRunAt is null)
        {
            var next = state.LastFinishedAt?.AddMinutes(config.IntervalMinutes) ?? now;
            await settings.SetAsync("catalog.read.state", state with { NextRunAt = next }, now, ct);
            if (next > now) return;
        }
        else if (state.NextRunAt > now)
        {
            return;
        }

        // Null while a sync or another read holds the gate; the next tick tries again.
        await coordinator.TryReadCatalogAsync(startFullSync: false, ct);
    }
}
