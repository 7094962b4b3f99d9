/*
 * Maps the HTTP endpoints an operator uses to read and change automatic catalog sync: status,
 * settings, manual runs, history, run logs, failed products, draft recoveries and targeted
 * retries. Reads go through ISettingsStore, ICatalogStore and ISyncRunStore. Requests that start
 * work go through the shared CatalogAutoSyncCoordinator, and its IsRunning and IsSending flags
 * shape the state that is reported and saved. Enabling sync or starting a manual run returns 400
 * until ConnectorSetupReadiness reports the connector ready. The three POST endpoints require an
 * antiforgery token, and failed-product summaries are rebuilt from sync history and block records
 * on every request.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Service.HostedServices;
using GALRALIX.Connector.Service.Setup;

namespace GALRALIX.Connector.Service.Api;

public static class CatalogAutoSyncEndpoints
{
    /// <summary>
    /// Registers every route on the given builder and returns that same builder so the call can be
    /// chained during startup.
    /// </summary>
    public static IEndpointRouteBuilder MapCatalogAutoSyncEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/catalog-auto/status", async (
            ISettingsStore settings, ISecretStore secrets, CatalogAutoSyncCoordinator coordinator,
            CancellationToken ct) =>
        {
            // The stored settings go through Normalize before they are reported, the same step the
            // settings POST applies before saving.
            var config = CatalogAutomaticSyncSettings.Normalize(
                await settings.GetAsync<CatalogAutomaticSyncSettings>(
                    ConnectorSettingKeys.CatalogAutomaticSync, ct));
            var state = await coordinator.GetStateAsync(ct);
            var initial = await settings.GetAsync<CatalogInitialSyncState>(
                ConnectorSettingKeys.CatalogInitialSyncState, ct)
                ?? CatalogInitialSyncState.Empty;
            var readiness = await ConnectorSetupReadiness.CheckAsync(settings, secrets, ct);
            var initialNotStarted = string.Equals(
                initial.Status, "not_started", StringComparison.OrdinalIgnoreCase);
            // This override only affects the response and is never saved. When sync is enabled,
            // the initial sync is still not_started and no cycle is running, the client sees
            // initial_sync_waiting_start with no next run time.
            var effective = config.Enabled && initialNotStarted && !coordinator.IsRunning
                ? state with
                {
                    Status = "initial_sync_waiting_start",
                    NextRunAt = null
                }
                : state;
            return Results.Ok(new
            {
                settings = config,
                state = effective,
                initial,
                sending = coordinator.IsSending,
                running = coordinator.IsRunning,
                ready = readiness.IsReady,
                missing = readiness.Missing
            });
        });

        endpoints.MapPost("/api/catalog-auto/settings", async (
            CatalogAutoSyncSettingsRequest request,
            ISettingsStore settings, ISecretStore secrets,
            CatalogAutoSyncCoordinator coordinator, ICatalogStore catalog,
            CancellationToken ct) =>
        {
            var readiness = await ConnectorSetupReadiness.CheckAsync(settings, secrets, ct);
            // Readiness is checked only when enabling, so an incomplete setup can still be
            // switched off.
            if (request.Enabled && !readiness.IsReady)
            {
                return Results.BadRequest(new
                {
                    error = ConnectorSetupReadiness.BuildError(readiness),
                    missing = readiness.Missing
                });
            }

            var normalized = CatalogAutomaticSyncSettings.Normalize(new CatalogAutomaticSyncSettings(
                request.Enabled, request.IntervalMinutes,
                request.MaxProductsPerCycle, request.FailurePauseThreshold,
                request.IneligibleProductPolicy));
            // The settings are saved before the state is recomputed and before the lifecycle
            // states are cleared.
            await settings.SetAsync(
                ConnectorSettingKeys.CatalogAutomaticSync, normalized, DateTimeOffset.UtcNow, ct);
            // Choosing keep-published clears the catalog lifecycle states.
            if (normalized.IneligibleProductPolicy
                    == CatalogIneligibleProductPolicy.KeepPublished)
            {
                await catalog.ClearLifecycleStatesAsync(ct);
            }

            var state = await coordinator.GetStateAsync(ct);
            var initial = await settings.GetAsync<CatalogInitialSyncState>(
                ConnectorSettingKeys.CatalogInitialSyncState, ct)
                ?? CatalogInitialSyncState.Empty;
            if (normalized.Enabled)
            {
                // The first enable moves the initial sync from not_started to running, stamps its
                // start time and saves it before the scheduling state is derived.
                if (string.Equals(
                        initial.Status, "not_started", StringComparison.OrdinalIgnoreCase))
                {
                    initial = initial with
                    {
                        Status = "running",
                        StartedAt = DateTimeOffset.UtcNow
                    };
                    await settings.SetAsync(
                        ConnectorSettingKeys.CatalogInitialSyncState, initial,
                        DateTimeOffset.UtcNow, ct);
                }

                var pendingInitial =
                    !CatalogInitialSyncState.IsCompletedStatus(initial.Status);
                var initialNotStarted = string.Equals(
                    initial.Status, "not_started", StringComparison.OrdinalIgnoreCase);
                // While a cycle is sending, the state reads running. Otherwise it reads
                // initial_sync_pending until the initial sync status counts as completed, and
                // scheduled after that. NextRunAt keeps the coordinator's value while a cycle runs
                // and is otherwise set to now, so the next cycle is due at once. Any previous
                // error is cleared on enable.
                state = state with
                {
                    Status = coordinator.IsSending
                        ? "running"
                        : initialNotStarted
                            ? "initial_sync_waiting_start"
                            : pendingInitial ? "initial_sync_pending" : "scheduled",
                    NextRunAt = coordinator.IsRunning
                        ? state.NextRunAt
                        : initialNotStarted ? null : DateTimeOffset.UtcNow,
                    LastError = null
                };
            }
            else
            {
                // Disabling mid-send reports pausing rather than paused, and it clears the next
                // run so nothing further is scheduled.
                state = state with
                {
                    Status = coordinator.IsSending ? "pausing" : "paused",
                    NextRunAt = null
                };
            }

            // The recomputed state is saved under the automatic-sync state key whether sync was
            // enabled or disabled.
            await settings.SetAsync(
                ConnectorSettingKeys.CatalogAutomaticSyncState, state,
                DateTimeOffset.UtcNow, ct);

            return Results.Ok(new
            {
                settings = normalized,
                state,
                sending = coordinator.IsSending,
                running = coordinator.IsRunning
            });
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/catalog-auto/run-now", async (
            ISettingsStore settings, ISecretStore secrets,
            CatalogAutoSyncCoordinator coordinator, CancellationToken ct) =>
        {
            var readiness = await ConnectorSetupReadiness.CheckAsync(settings, secrets, ct);
            if (!readiness.IsReady)
            {
                return Results.BadRequest(new
                {
                    error = ConnectorSetupReadiness.BuildError(readiness),
                    missing = readiness.Missing
                });
            }

            // The manual trigger is tagged manual. When the coordinator reports it did not start,
            // the reply is 409 with the current state instead of 200.
            var (started, state) = await coordinator.TryRunAsync("manual", ct);
            return started
                ? Results.Ok(new { started, state })
                : Results.Conflict(new
                {
                    started,
                    error = "Já existe um ciclo automático em execução.",
                    state
                });
        }).ValidateAntiforgery();

        endpoints.MapGet("/api/catalog-auto/history", async (
            int? limit, ICatalogStore catalog, CancellationToken ct) =>
        {
            // The limit defaults to 50 and is clamped to 1..200. For example, 500 becomes 200 and
            // 0 becomes 1.
            var entries = await catalog.ListSyncHistoryAsync(
                Math.Clamp(limit ?? 50, 1, 200), ct);
            return Results.Ok(new { entries });
        });

        // Same pattern for run records, with a default of 30 and a maximum of 100.
        endpoints.MapGet("/api/catalog-auto/runs", async (
            int? limit, ISyncRunStore runs, CancellationToken ct) =>
            Results.Ok(new
            {
                entries = await runs.ListAsync(
                    Math.Clamp(limit ?? 30, 1, 100), ct)
            }));

        endpoints.MapGet("/api/catalog-auto/failures", async (
            int? limit, ICatalogStore catalog, ISettingsStore settings,
            CancellationToken ct) =>
        {
            // Failures are derived from a history read with a limit of 5000, so only failures
            // inside that read can appear.
            var history = await catalog.ListSyncHistoryAsync(5000, ct);
            var blocks = await CatalogSyncBlock.ListAsync(settings, ct);
            var now = DateTimeOffset.UtcNow;
            var failures = new List<CatalogFailedProductSummary>();
            // Only product sync entries are kept, grouped by parent key with case ignored, so keys
            // that differ only in case merge.
            foreach (var group in history
                .Where(CatalogAutomaticSyncService.IsProductSyncHistoryEntry)
                .GroupBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase))
            {
                // Newest first. A product whose latest entry is not failed is skipped, because it
                // has since recovered.
                var rows = group.OrderByDescending(x => x.OccurredAt).ToArray();
                var latest = rows[0];
                if (!string.Equals(
                        latest.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Counts the unbroken run of failures back from the newest entry. For example,
                // failed, failed, success, failed (newest to oldest) gives 2.
                var consecutive = 0;
                foreach (var row in rows)
                {
                    if (!string.Equals(row.Status, "failed",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    consecutive++;
                }

                // The next retry time is the latest failure plus RetryDelay for that count. The
                // final constructor argument is true once that time is at or before now.
                var next = latest.OccurredAt
                    + CatalogAutomaticSyncService.RetryDelay(consecutive);
                failures.Add(new CatalogFailedProductSummary(
                    latest.ParentKey, latest.WooProductId,
                    latest.Detail, latest.OccurredAt, consecutive, next,
                    next <= now)
                {
                    WaitsForChanges = blocks.Any(x =>
                        x.ParentKey.Equals(
                            latest.ParentKey,
                            StringComparison.OrdinalIgnoreCase)
                        && x.Detail == latest.Detail)
                });
            }

            // Sorting and the limit (default 100, clamped to 1..200) are applied after all groups
            // are summarised.
            return Results.Ok(new
            {
                entries = failures
                    .OrderByDescending(x => x.OccurredAt)
                    .Take(Math.Clamp(limit ?? 100, 1, 200))
                    .ToArray()
            });
        });

        endpoints.MapGet("/api/catalog-auto/draft-recoveries", async (
            ISettingsStore settings, CancellationToken ct) =>
        {
            var recoveries = await CatalogDraftRecovery.ListAsync(settings, ct);
            // Each recovery is projected to a fixed set of fields instead of returning the stored
            // record as-is.
            return Results.Ok(new
            {
                entries = recoveries.Select(x => new
                {
                    parentKey = x.ParentKey,
                    wooSku = x.WooSku,
                    wooProductId = x.WooProductId,
                    completed = x.Completed,
                    startedAt = x.StartedAt
                })
            });
        });

        endpoints.MapPost("/api/catalog-auto/retry-failed", async (
            CatalogRetryFailedRequest request, CatalogAutoSyncCoordinator coordinator,
            CancellationToken ct) =>
        {
            // Keys are trimmed, nulls and blanks are dropped, and duplicates are removed with case
            // ignored. Take(21) keeps one more than the maximum so the check below can tell 20
            // from too many; for example, 25 distinct keys yield 21 and are rejected.
            var keys = (request.ParentKeys ?? Array.Empty<string>())
                .Select(x => x?.Trim() ?? string.Empty)
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(21)
                .ToArray();
            if (keys.Length == 0)
                return Results.BadRequest(new
                {
                    error = "Selecione pelo menos um produto com falha."
                });
            if (keys.Length > 20)
                return Results.BadRequest(new
                {
                    error = "Pode reprocessar no máximo 20 produtos de cada vez."
                });
            // The draft recovery and the recreate-original recovery are mutually exclusive, so a
            // request asking for both is rejected before the coordinator is called.
            if (request.RecoverAsDraft && request.RecreateMissingOriginal)
                return Results.BadRequest(new
                {
                    error = "Escolha apenas uma modalidade de recuperação."
                });
            var result = await coordinator.TryRetryFailedAsync(
                keys, ct, request.RecoverAsDraft, request.RecreateMissingOriginal);
            // The coordinator refuses while another sync or retry is in progress, and that refusal
            // becomes a 409. Otherwise its result is returned.
            if (!result.Started)
                return Results.Conflict(new
                {
                    error = "Já existe uma sincronização ou reprocessamento em execução."
                });
            return Results.Ok(new { result.Result });
        }).ValidateAntiforgery();

        return endpoints;
    }
}
