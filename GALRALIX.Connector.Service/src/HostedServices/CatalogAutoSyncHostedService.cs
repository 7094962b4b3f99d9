/*
 * Every five seconds this reads the automatic-sync settings and, if sync is enabled and no run is
 * in progress, checks the stored initial-sync state and the coordinator's next run time before
 * asking the coordinator for a scheduled cycle. Consecutive failed cycles are counted in memory.
 * When the count reaches the configured threshold, the setting is switched off and a paused state
 * is stored with the reason.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Service.HostedServices;

/// <summary>
/// Runs the automatic cycles that are due while the automatic sync is enabled, and disables it
/// after FailurePauseThreshold failed cycles in a row, giving the reason in the state.
/// </summary>
public sealed class CatalogAutoSyncHostedService(
    CatalogAutoSyncCoordinator coordinator,
    ISettingsStore settings,
    TimeProvider time,
    ILogger<CatalogAutoSyncHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This is an instance field, so a restart resets the count to zero. It is also reset when sync
    /// is disabled, after a non-failed cycle and after pausing.
    /// </summary>
    private int _failedInRow;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => PeriodicLoop.RunAsync(time, Tick, TickAsync, logger, "Agendamento da sincronização automática falhou.", stoppingToken);

    private async Task TickAsync(CancellationToken ct)
    {
        var config = CatalogAutomaticSyncSettings.Normalize(
            await settings.GetAsync<CatalogAutomaticSyncSettings>(ConnectorSettingKeys.CatalogAutomaticSync, ct));
        if (!config.Enabled || coordinator.IsRunning)
        {
            if (!config.Enabled) _failedInRow = 0;
            return;
        }

        // An initial sync that was never started waits for the user to start it from the settings.
        var initial = await settings.GetAsync<CatalogInitialSyncState>(ConnectorSettingKeys.CatalogInitialSyncState, ct)
            ?? CatalogInitialSyncState.Empty;
        var state = await coordinator.GetStateAsync(ct);
        if (string.Equals(initial.Status, "not_started", StringComparison.OrdinalIgnoreCase)
            || state.NextRunAt > time.GetUtcNow())
        {
            return;
        }

        var (started, after) = await coordinator.TryRunAsync("scheduled", ct);
        // If the coordinator did not start this cycle, the failure count is left unchanged.
        if (!started) return;
        // Example with a threshold of 3: failed, failed gives 2, and a success drops it to 0.
        // Three failures in a row reach 3 and trigger the pause.
        _failedInRow = after.Status == "failed" ? _failedInRow + 1 : 0;
        if (_failedInRow < config.FailurePauseThreshold) return;

        _failedInRow = 0;
        // The settings are read again so that the stored values are kept and only Enabled changes.
        // The message still uses the threshold read at the start of the tick.
        var current = CatalogAutomaticSyncSettings.Normalize(
            await settings.GetAsync<CatalogAutomaticSyncSettings>(ConnectorSettingKeys.CatalogAutomaticSync, ct));
        await settings.SetAsync(ConnectorSettingKeys.CatalogAutomaticSync, current with { Enabled = false }, time.GetUtcNow(), ct);
        var reason = $"Sincronização automática pausada após {config.FailurePauseThreshold} ciclo(s) falhado(s) seguido(s). Último erro: {after.LastError}";
        // The reason is cut to 500 characters before it is stored as LastError.
        await settings.SetAsync(ConnectorSettingKeys.CatalogAutomaticSyncState, after with
        {
            Status = "paused",
            NextRunAt = null,
            LastError = reason.Length <= 500 ? reason : reason[..500]
        }, time.GetUtcNow(), ct);
        logger.LogWarning("{Reason}", reason);
    }
}
