using System.Collections.Concurrent;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GALRALIX.Connector.Service.HostedServices;

public sealed class CatalogAutoSyncCoordinator
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ISettingsStore _settings;
    private readonly ILogger<CatalogAutoSyncCoordinator> _logger;
    private readonly SemaphoreSlim _gate;
    private volatile bool _sending;

    public CatalogAutoSyncCoordinator(
        IServiceScopeFactory scopes,
        ISettingsStore settings,
        ILogger<CatalogAutoSyncCoordinator> logger)
    {
        _scopes = scopes;
        _settings = settings;
        _logger = logger;
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// True while the single gate slot is taken, meaning a sync is in progress.
    /// </summary>
    public bool IsRunning => _gate.CurrentCount == 0;
    public bool IsSending => _sending;

    /// <summary>
    /// Recovering drafts and recreating missing originals cannot be combined; asking for both
    /// throws ArgumentException once the gate is taken.
    /// </summary>
    public async Task<(bool Started, CatalogPilotSyncResult? Result)> TryRetryFailedAsync(IReadOnlyList<string> parentKeys, CancellationToken ct, bool recoverDrafts = false, bool recreateMissingOriginal = false)
        => await TrySyncSelectedAsync(parentKeys, ct, recoverDrafts, pilot: false, recreateMissingOriginal);

    public async Task<(bool Started, CatalogPilotSyncResult? Result)> TryPilotAsync(IReadOnlyList<string> parentKeys, CancellationToken ct)
        => await TrySyncSelectedAsync(parentKeys, ct, recoverDrafts: false, pilot: true);

    private async Task<(bool Started, CatalogPilotSyncResult? Result)> TrySyncSelectedAsync(IReadOnlyList<string> parentKeys, CancellationToken ct, bool recoverDrafts, bool pilot, bool recreateMissingOriginal = false)
    {
        ArgumentNullException.ThrowIfNull(parentKeys);
        // Non-blocking try: a zero timeout makes a second caller get (false, null) at once instead
        // of queuing behind a running sync, so only one sync of any kind runs at a time.
        if (!await _gate.WaitAsync(0, ct))
        {
            return (false, null);
        }

        _sending = true;
        try
        {
            // Each run gets its own DI scope, because the sync service and the adapters behind it
            // are scoped while this coordinator is a singleton.
            using var scope = _scopes.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<CatalogPilotSyncService>();
            // This check sits inside the try so the finally still clears the sending flag and
            // releases the gate when it throws.
            if (recoverDrafts && recreateMissingOriginal)
            {
                throw new ArgumentException("Escolha apenas uma modalidade de recuperação.");
            }

            // Precedence when several flags are set: draft recovery, then recreating missing
            // originals, then pilot, and otherwise the automatic sync.
            var result = recoverDrafts
                ? await service.RecoverFailedAsDraftsAsync(parentKeys, ct)
                : recreateMissingOriginal
                    ? await service.RecreateMissingOriginalsAsync(parentKeys, ct)
                : pilot
                    ? await service.SyncSelectedAsync(parentKeys, ct)
                    : await service.SyncAutomaticAsync(parentKeys, ct);
            _logger.LogInformation("Reprocessamento manual concluído: produtos={Products}, sucesso={Succeeded}, falhas={Failed}.", parentKeys.Count, result.Succeeded, result.Failed);
            return (true, result);
        }
        finally
        {
            _sending = false;
            _gate.Release();
        }
    }

    /// <summary>
    /// When no state has been stored yet, CatalogAutomaticSyncState.Empty is returned instead of
    /// null.
    /// </summary>
    public async Task<CatalogAutomaticSyncState> GetStateAsync(CancellationToken ct)
        => await _settings.GetAsync<CatalogAutomaticSyncState>("catalog.automatic_sync.state", ct) ?? CatalogAutomaticSyncState.Empty;

    private Task SaveStateAsync(CatalogAutomaticSyncState state, CancellationToken ct)
        => _settings.SetAsync("catalog.automatic_sync.state", state, DateTimeOffset.UtcNow, ct);
}
