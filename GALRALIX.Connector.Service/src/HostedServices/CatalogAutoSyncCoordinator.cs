/*
 * Serializes every catalogue operation (manual retries, pilot syncs, automatic cycles and
 * catalogue reads) behind one single-slot semaphore that is only ever tried, never waited on, so a
 * busy gate turns a call away at once instead of queueing it. Each operation creates its own DI
 * scope to reach the sync and scan services, and reports progress and outcome as records in the
 * settings store, which other code polls via GetStateAsync. A catalogue read may chain straight
 * into an automatic cycle while still holding the gate. The volatile sending flag is raised only
 * around work that pushes products, so it can be false while the gate is held by a plain read.
 */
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
    /// <summary>
    /// Needed because the sync and scan services are scoped while this coordinator lives for the
    /// whole process; each operation builds and disposes its own scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly ISettingsStore _settings;
    private readonly ILogger<CatalogAutoSyncCoordinator> _logger;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Volatile because IsSending is read from other threads without taking the gate.
    /// </summary>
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
    /// True while any gated operation runs, including a read that sends nothing.
    /// </summary>
    public bool IsRunning => _gate.CurrentCount == 0;
    public bool IsSending => _sending;

    /// <summary>
    /// With both flags false this runs the automatic sync path over the given keys, not the pilot
    /// path.
    /// </summary>
    public async Task<(bool Started, CatalogPilotSyncResult? Result)> TryRetryFailedAsync(IReadOnlyList<string> parentKeys, CancellationToken ct, bool recoverDrafts = false, bool recreateMissingOriginal = false)
        => await TrySyncSelectedAsync(parentKeys, ct, recoverDrafts, pilot: false, recreateMissingOriginal);

    public async Task<(bool Started, CatalogPilotSyncResult? Result)> TryPilotAsync(IReadOnlyList<string> parentKeys, CancellationToken ct)
        => await TrySyncSelectedAsync(parentKeys, ct, recoverDrafts: false, pilot: true);

    private async Task<(bool Started, CatalogPilotSyncResult? Result)> TrySyncSelectedAsync(IReadOnlyList<string> parentKeys, CancellationToken ct, bool recoverDrafts, bool pilot, bool recreateMissingOriginal = false)
    {
        ArgumentNullException.ThrowIfNull(parentKeys);
        // A zero timeout makes this a non-blocking attempt: it returns false at once when the gate
        // is held, and throws instead if ct is already cancelled.
        if (!await _gate.WaitAsync(0, ct))
        {
            return (false, null);
        }

        _sending = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<CatalogPilotSyncService>();
            // Checked after the gate is taken, so the finally below still releases it when this
            // throws.
            if (recoverDrafts && recreateMissingOriginal)
            {
                throw new ArgumentException("Escolha apenas uma modalidade de recuperação.");
            }

            // Priority is recovery as drafts, then recreating originals, then pilot, then
            // automatic. For example, TryRetryFailedAsync(keys, ct) with default flags ends in
            // SyncAutomaticAsync, and TryPilotAsync ends in SyncSelectedAsync.
            var result = recoverDrafts
                ? await service.RecoverFailedAsDraftsAsync(parentKeys, ct)
                : recreateMissingOriginal
                    ? await service.RecreateMissingOriginalsAsync(parentKeys, ct)
                : pilot
                    ? await service.SyncSelectedAsync(parentKeys, ct)
                    : await service.SyncAutomaticAsync(parentKeys, ct);
            // The product count logged is the number of requested keys, not a figure from the
            // result.
            _logger.LogInformation("Reprocessamento manual concluído: produtos={Products}, sucesso={Succeeded}, falhas={Failed}.", parentKeys.Count, result.Succeeded, result.Failed);
            return (true, result);
        }
        finally
        {
            // Cleared before the release so a caller that acquires the gate next and sets the flag
            // cannot have it reset by this one.
            _sending = false;
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs one automatic cycle unless another read or sync holds the gate; a refused start
    /// returns the stored state unchanged.
    /// </summary>
    public async Task<(bool Started, CatalogAutomaticSyncState State)> TryRunAsync(string trigger, CancellationToken ct)
    {
        if (!await _gate.WaitAsync(0, ct))
        {
            return (false, await GetStateAsync(ct));
        }

        try
        {
            return (true, await RunCycleAsync(trigger, ct));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads the PHC catalogue (the dry run) under the same gate as the syncs and keeps
    /// catalog.read.state current; startFullSync runs an automatic cycle right after a good read.
    /// Null means the gate was busy. A failed read is recorded and rethrown.
    /// </summary>
    public async Task<CatalogDryRunResult?> TryReadCatalogAsync(bool startFullSync, CancellationToken ct)
    {
        if (!await _gate.WaitAsync(0, ct))
        {
            return null;
        }

        try
        {
            // Read before the scan so the success and failure paths can both schedule NextRunAt
            // from the same interval.
            var interval = TimeSpan.FromMinutes(CatalogReadSettings.Normalize(
                await _settings.GetAsync<CatalogReadSettings>("catalog.read.settings", ct)).IntervalMinutes);
            // With nothing stored, the starting record is "waiting" with zero counts and no times.
            var state = await _settings.GetAsync<CatalogReadState>("catalog.read.state", ct)
                ?? new CatalogReadState("waiting", null, null, null, 0, 0, 0, null);
            state = state with { Status = "reading", LastStartedAt = DateTimeOffset.UtcNow, LastError = null };
            // Written before the scan so anyone polling sees "reading" while it is in progress.
            await _settings.SetAsync("catalog.read.state", state, DateTimeOffset.UtcNow, ct);
            CatalogDryRunResult result;
            try
            {
                using var scope = _scopes.CreateScope();
                result = await scope.ServiceProvider.GetRequiredService<CatalogScanService>().DryRunAsync(ct);
            }
            catch (Exception exception)
            {
                // With a 30-minute interval, a failure finishing at time T records NextRunAt = T +
                // 30 minutes, the same spacing as a success.
                var finished = DateTimeOffset.UtcNow;
                // CancellationToken.None: a stopping service still leaves a readable state behind.
                await _settings.SetAsync("catalog.read.state", state with
                {
                    Status = "failed",
                    LastFinishedAt = finished,
                    NextRunAt = finished + interval,
                    LastError = Truncate(exception.Message)
                }, finished, CancellationToken.None);
                throw;
            }

            var done = DateTimeOffset.UtcNow;
            // Built fresh rather than with a with-expression, so the previous error is dropped and
            // LastStartedAt is carried from the "reading" record.
            await _settings.SetAsync("catalog.read.state", new CatalogReadState(
                "completed", state.LastStartedAt, done, done + interval,
                result.ParentCount, result.Items.Count, result.BlockingCount, null), done, ct);
            _logger.LogInformation("Leitura do catálogo PHC concluída: produtos={Products}, variantes={Variants}, bloqueios={Blocking}.", result.ParentCount, result.Items.Count, result.BlockingCount);
            if (startFullSync)
            {
                // Runs the cycle directly because the gate is still held; going through
                // TryRunAsync would be refused by this same gate. The cycle records its own
                // outcome under the automatic sync key, and its return value is not used here.
                await RunCycleAsync("read", ct);
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    // Called with the gate held. A failing cycle ends as status "failed" with its error instead of
    // throwing, so callers (and the failure pause) read the outcome from the state.
    private async Task<CatalogAutomaticSyncState> RunCycleAsync(string trigger, CancellationToken ct)
    {
        var config = CatalogAutomaticSyncSettings.Normalize(
            await _settings.GetAsync<CatalogAutomaticSyncSettings>(ConnectorSettingKeys.CatalogAutomaticSync, ct));
        // Saved as "running" before any work so pollers see the cycle start.
        var state = await GetStateAsync(ct) with { Status = "running", LastStartedAt = DateTimeOffset.UtcNow };
        await SaveStateAsync(state, ct);
        _sending = true;
        try
        {
            using var scope = _scopes.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<CatalogAutomaticSyncService>()
                .RunCycleAsync(config.MaxProductsPerCycle, ct);
            var initial = await _settings.GetAsync<CatalogInitialSyncState>(ConnectorSettingKeys.CatalogInitialSyncState, ct)
                ?? CatalogInitialSyncState.Empty;
            var finished = DateTimeOffset.UtcNow;
            // Disabled settings give "paused" with no NextRunAt; enabled with a completed initial
            // sync gives "scheduled"; otherwise "initial_sync_pending". With a 15-minute interval,
            // finishing at T gives NextRunAt = T + 15 minutes. LastError keeps at most the first
            // three failure summaries joined by " | ".
            state = state with
            {
                Status = !config.Enabled ? "paused"
                    : CatalogInitialSyncState.IsCompletedStatus(initial.Status) ? "scheduled" : "initial_sync_pending",
                LastFinishedAt = finished,
                NextRunAt = config.Enabled ? finished.AddMinutes(config.IntervalMinutes) : null,
                LastCatalogProducts = result.CatalogProducts,
                LastChangedProducts = result.ChangedProducts,
                LastAttemptedProducts = result.AttemptedProducts,
                LastSucceededProducts = result.SucceededProducts,
                LastFailedProducts = result.FailedProducts,
                LastDeferredProducts = result.DeferredProducts,
                LastBlockingProducts = result.BlockingProducts,
                LastError = result.FailureSummaries.Count == 0 ? null : Truncate(string.Join(" | ", result.FailureSummaries.Take(3)))
            };
            _logger.LogInformation("Ciclo automático ({Trigger}) concluído: tentados={Attempted}, sucesso={Succeeded}, falhas={Failed}.", trigger, result.AttemptedProducts, result.SucceededProducts, result.FailedProducts);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogError(exception, "Ciclo automático ({Trigger}) falhou.", trigger);
            var finished = DateTimeOffset.UtcNow;
            state = state with
            {
                Status = "failed",
                LastFinishedAt = finished,
                NextRunAt = config.Enabled ? finished.AddMinutes(config.IntervalMinutes) : null,
                LastError = Truncate(exception.Message)
            };
        }
        finally
        {
            _sending = false;
        }

        // CancellationToken.None lets the finished outcome be stored even if ct is cancelled after
        // the cycle completes.
        await SaveStateAsync(state, CancellationToken.None);
        return state;
    }

    /// <summary>
    /// An 800-character message keeps its first 500 characters; shorter ones pass through
    /// unchanged.
    /// </summary>
    private static string Truncate(string message) => message.Length <= 500 ? message : message[..500];

    /// <summary>
    /// Falls back to the Empty state when nothing has been stored yet.
    /// </summary>
    public async Task<CatalogAutomaticSyncState> GetStateAsync(CancellationToken ct)
        => await _settings.GetAsync<CatalogAutomaticSyncState>(ConnectorSettingKeys.CatalogAutomaticSyncState, ct) ?? CatalogAutomaticSyncState.Empty;

    private Task SaveStateAsync(CatalogAutomaticSyncState state, CancellationToken ct)
        => _settings.SetAsync(ConnectorSettingKeys.CatalogAutomaticSyncState, state, DateTimeOffset.UtcNow, ct);
}
