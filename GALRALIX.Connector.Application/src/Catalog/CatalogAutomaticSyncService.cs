/*
 * Runs one automatic catalog sync cycle. A dry-run scan picks the parent keys whose items would be
 * created or updated, and after the initial load it also adds eligible keys that have a lifecycle
 * state. Keys with a pending draft recovery are removed, and blocks whose source fingerprint is
 * unchanged are respected. Retry backoff from sync history is applied and the batch is capped
 * before the keys go to the pilot sync. After the initial load, any capacity left hides or drafts
 * ineligible products. During the initial load, progress is persisted as CatalogInitialSyncState
 * in the settings store before and after the writes.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Application.Catalog;

/// <summary>
/// Its only fields are the injected dependencies, and nothing changes them after construction. All
/// progress between cycles lives in the settings store and the catalog store, so each cycle
/// rebuilds its view from them.
/// </summary>
public sealed class CatalogAutomaticSyncService
{
    private readonly CatalogScanService _scan;
    /// <summary>
    /// Performs the real writes for the selected parent keys through SyncAutomaticAsync.
    /// </summary>
    private readonly CatalogPilotSyncService _realSync;
    private readonly ISettingsStore _settingsStore;
    private readonly ICatalogStore _catalog;
    private readonly IWooCatalogAdapter _woo;

    public CatalogAutomaticSyncService(
        CatalogScanService scan,
        CatalogPilotSyncService realSync,
        ISettingsStore settingsStore,
        ICatalogStore catalog,
        IWooCatalogAdapter woo)
    {
        _scan = scan;
        _realSync = realSync;
        _settingsStore = settingsStore;
        _catalog = catalog;
        _woo = woo;
    }

    /// <summary>
    /// Returns counters for the cycle: parents scanned, changed, attempted, succeeded, failed,
    /// pending and blocking, plus the attempted keys and failure texts. During the initial load the
    /// cycle can return early, either because nothing is left or because everything is waiting.
    /// </summary>
    public async Task<CatalogAutomaticSyncCycleResult> RunCycleAsync(
        int maxProductsPerCycle,
        CancellationToken ct)
    {
        // Bounds the batch size, so 0 becomes 1 and 250 becomes 100.
        maxProductsPerCycle = Math.Clamp(maxProductsPerCycle, 1, 100);
        var settings = CatalogAutomaticSyncSettings.Normalize(
            await _settingsStore.GetAsync<CatalogAutomaticSyncSettings>(ConnectorSettingKeys.CatalogAutomaticSync, ct));
        // A missing state counts as Empty, and any status that IsCompletedStatus rejects keeps the
        // cycle in initial-sync mode.
        var state = await _settingsStore.GetAsync<CatalogInitialSyncState>(ConnectorSettingKeys.CatalogInitialSyncState, ct)
            ?? CatalogInitialSyncState.Empty;
        var isInitialSync = !CatalogInitialSyncState.IsCompletedStatus(state.Status);
        // A start time saved by an earlier cycle is reused, so only the first initial cycle stamps
        // the current time.
        var initialStartedAt = state.StartedAt ?? (isInitialSync ? DateTimeOffset.UtcNow : null);

        var dryRun = await _scan.DryRunAsync(ct);
        var changedParentKeys = SelectChangedParentKeys(dryRun).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // After the initial load, products with a lifecycle state that are eligible again are
        // re-added even without a write action. This lets a product that was hidden or drafted
        // come back. At most 5000 lifecycle states are read.
        if (!isInitialSync)
        {
            var publicationEligible = dryRun.Items
                .GroupBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
                .Where(group =>
                    group.Any(x => x.PublicationEligible)
                    && group.All(x => x.BlockingIssues.Count == 0))
                .Select(group => group.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var lifecycleState in await _catalog.ListLifecycleStatesAsync(5000, ct))
                if (publicationEligible.Contains(lifecycleState.ParentKey)) changedParentKeys.Add(lifecycleState.ParentKey);
        }

        var recoveries = await CatalogDraftRecovery.ListAsync(_settingsStore, ct);
        var recoveryKeys = recoveries
            .Select(x => x.ParentKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys with a pending draft recovery are left to that recovery path, so this cycle never
        // writes them.
        changedParentKeys.ExceptWith(recoveryKeys);
        var changedKeys = changedParentKeys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var history = await _catalog.ListSyncHistoryAsync(5000, ct);
        var blocks = await CatalogSyncBlock.ListAsync(_settingsStore, ct);
        // Each parent's fingerprint comes from the first item of its group in the dry run.
        var currentFingerprints = dryRun.Items
            .GroupBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.First().SourceFingerprint,
                StringComparer.OrdinalIgnoreCase);
        // A block still applies only while the product's current fingerprint equals the one stored
        // with the block. Blocks for parents missing from the dry run land in neither this set nor
        // the superseded set.
        var blockedKeys = blocks
            .Where(x => currentFingerprints.TryGetValue(x.ParentKey, out var fingerprint)
                && fingerprint == x.SourceFingerprint)
            .Select(x => x.ParentKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blocks whose source has changed since they were recorded are superseded, and those keys
        // are retried this cycle.
        var supersededBlockedKeys = blocks
            .Where(x =>
                currentFingerprints.TryGetValue(x.ParentKey, out var fingerprint)
                && fingerprint != x.SourceFingerprint)
            .Select(x => x.ParentKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Due keys are those past their backoff, followed by superseded blocked keys that the
        // backoff held back. Still-blocked keys are dropped, and Distinct keeps the first
        // occurrence. The sorted order of changedKeys carries through.
        var dueChangedKeys = SelectDueChangedParentKeys(changedKeys, history, DateTimeOffset.UtcNow)
            .Concat(changedKeys.Where(supersededBlockedKeys.Contains))
            .Where(x => !blockedKeys.Contains(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var blockedThisCycle = changedKeys.Count(blockedKeys.Contains);
        // Counts changed keys left out of the due list, whether by backoff or by a block. For
        // example, 10 changed and 7 due gives 3.
        var pendingBeyondLimit = Math.Max(0, changedKeys.Length - dueChangedKeys.Length);
        var selectedKeys = dueChangedKeys
            .Take(maxProductsPerCycle)
            .ToArray();
        // Eligible parents minus blocking ones, floored at zero.
        var progressSucceeded = Math.Max(0, dryRun.EligibleParentCount - dryRun.BlockingCount);
        // With nothing left to write, the initial load is marked finished at once, as
        // completed_with_blocks when the scan still reports blocking products.
        if (isInitialSync && changedKeys.Length == 0)
        {
            var completedState = new CatalogInitialSyncState(
                dryRun.BlockingCount > 0 ? "completed_with_blocks" : "completed",
                initialStartedAt,
                DateTimeOffset.UtcNow,
                dryRun.ParentCount,
                dryRun.EligibleParentCount,
                progressSucceeded,
                0,
                dryRun.BlockingCount,
                0,
                dryRun.BlockingCount > 0
                    ? $"Carga inicial concluída com {dryRun.BlockingCount} produto(s) bloqueado(s)."
                    : null);
            await _settingsStore.SetAsync(ConnectorSettingKeys.CatalogInitialSyncState, completedState, DateTimeOffset.UtcNow, ct);
            return new CatalogAutomaticSyncCycleResult(
                dryRun.ParentCount,
                changedKeys.Length,
                0,
                0,
                0,
                0,
                dryRun.BlockingCount,
                Array.Empty<string>(),
                Array.Empty<string>())
            {
                IsInitialSync = true,
                InitialSyncCompleted = true
            };
        }

        // During the first load, if every changed product is in backoff or blocked, the cycle
        // writes no products. It only records a waiting state. The message names conflicts when
        // any changed product is blocked, otherwise the retry count.
        if (isInitialSync && selectedKeys.Length == 0 && changedKeys.Length > 0)
        {
            // Progress is computed with zero successes, so Succeeded is the total minus the
            // changed count, capped by the total. FailedProducts carries over unchanged.
            var (waitingSucceeded, waitingBlocked) = CalculateInitialProgress(
                dryRun.EligibleParentCount,
                dryRun.BlockingCount,
                changedKeys.Length,
                0);
            var waitingState = new CatalogInitialSyncState(
                "running_with_errors",
                initialStartedAt,
                null,
                dryRun.ParentCount,
                dryRun.EligibleParentCount,
                waitingSucceeded,
                waitingBlocked,
                dryRun.BlockingCount,
                state.FailedProducts,
                blockedThisCycle > 0
                    ? $"{blockedThisCycle} conflito(s) aguardam alteração PHC ou reprocessamento manual."
                    : $"{pendingBeyondLimit} produto(s) aguardam nova tentativa automática.");
            await _settingsStore.SetAsync(ConnectorSettingKeys.CatalogInitialSyncState, waitingState, DateTimeOffset.UtcNow, ct);
            return new CatalogAutomaticSyncCycleResult(
                dryRun.ParentCount,
                changedKeys.Length,
                0,
                0,
                0,
                pendingBeyondLimit,
                dryRun.BlockingCount,
                Array.Empty<string>(),
                Array.Empty<string>())
            {
                IsInitialSync = true,
                InitialSyncCompleted = false,
                WaitingForChangeProducts = blockedThisCycle
            };
        }

        // Writes a running state with no error before the batch, so the stored progress reflects
        // this cycle while the sync is in flight and the earlier message is cleared.
        if (isInitialSync)
        {
            var (initialSucceeded, initialBlocked) = CalculateInitialProgress(
                dryRun.EligibleParentCount,
                dryRun.BlockingCount,
                changedKeys.Length,
                0);
            var processingState = new CatalogInitialSyncState(
                "running",
                initialStartedAt,
                null,
                dryRun.ParentCount,
                dryRun.EligibleParentCount,
                initialSucceeded,
                initialBlocked,
                dryRun.BlockingCount,
                state.FailedProducts,
                null);
            await _settingsStore.SetAsync(ConnectorSettingKeys.CatalogInitialSyncState, processingState, DateTimeOffset.UtcNow, ct);
        }

        // The sync is skipped when nothing is selected, and the counters and failures then stay
        // empty.
        CatalogPilotSyncResult? sync = null;
        if (selectedKeys.Length > 0)
            sync = await _realSync.SyncAutomaticAsync(selectedKeys, ct);

        var syncSucceeded = sync?.Succeeded ?? 0;
        var syncFailed = sync?.Failed ?? 0;
        // Only products that report a non-blank Error become failure lines of the form "key:
        // error".
        var failures = sync?.Products
            .Where(x => !string.IsNullOrWhiteSpace(x.Error))
            .Select(x => $"{x.ParentKey}: {x.Error}")
            .ToList()
            ?? [];

        // Lifecycle changes run only after the initial load and only with leftover capacity. With
        // a limit of 20 and 12 selected, up to 8 products can be hidden or drafted. With 20
        // selected, the capacity is 0 and nothing changes.
        var lifecycle = isInitialSync
            ? LifecycleBatchResult.Empty
            : await ApplyIneligiblePolicyAsync(
                dryRun,
                settings.IneligibleProductPolicy,
                Math.Max(0, maxProductsPerCycle - selectedKeys.Length),
                ct);
        failures.AddRange(lifecycle.Failures);

        var initialCompleted = false;
        if (isInitialSync)
        {
            // Counts this batch's successes. With 50 eligible, 5 blocking, 10 changed and 10
            // succeeded, the total is 45 and the remaining count is 0, giving (45, 0). With no
            // failed products, the status becomes completed_with_blocks.
            var (totalSucceeded, totalBlocked) = CalculateInitialProgress(
                dryRun.EligibleParentCount,
                dryRun.BlockingCount,
                changedKeys.Length,
                syncSucceeded);
            initialCompleted = totalBlocked == 0 && syncFailed == 0;
            var status = initialCompleted
                ? dryRun.BlockingCount > 0 ? "completed_with_blocks" : "completed"
                : syncFailed > 0 ? "running_with_errors" : "running";
            // Only the first three failures are kept in the stored message, joined with " | ".
            var error = failures.Count == 0 ? null : string.Join(" | ", failures.Take(3));
            // FailedProducts accumulates across cycles by adding this batch's failures to the
            // stored count.
            var initialState = new CatalogInitialSyncState(
                status,
                initialStartedAt,
                initialCompleted ? DateTimeOffset.UtcNow : null,
                dryRun.ParentCount,
                dryRun.EligibleParentCount,
                totalSucceeded,
                totalBlocked,
                dryRun.BlockingCount,
                state.FailedProducts + syncFailed,
                error);
            await _settingsStore.SetAsync(ConnectorSettingKeys.CatalogInitialSyncState, initialState, DateTimeOffset.UtcNow, ct);
        }

        // Pending adds three parts: changed keys that were not due, due keys beyond the batch
        // limit, and lifecycle candidates deferred for lack of capacity.
        return new CatalogAutomaticSyncCycleResult(
            dryRun.ParentCount,
            changedKeys.Length,
            selectedKeys.Length + lifecycle.Attempted,
            syncSucceeded + lifecycle.Succeeded,
            syncFailed + lifecycle.Failed,
            pendingBeyondLimit + Math.Max(0, dueChangedKeys.Length - selectedKeys.Length) + lifecycle.Deferred,
            dryRun.BlockingCount,
            selectedKeys.Concat(lifecycle.AttemptedParentKeys).ToArray(),
            failures)
        {
            IsInitialSync = isInitialSync,
            InitialSyncCompleted = initialCompleted,
            WaitingForChangeProducts = blockedThisCycle
        };
    }

    /// <summary>
    /// Applies exponential backoff per key and keeps the input order. A key with no product-sync
    /// history, or whose newest entry is not "failed", is due at once. Otherwise consecutive
    /// failures are counted from the newest entry. For example, failed, failed, then success gives
    /// 2, so a 5-minute delay applies and a failure at 10:00 is due at 10:05.
    /// </summary>
    public static IReadOnlyList<string> SelectDueChangedParentKeys(
        IReadOnlyList<string> changedParentKeys,
        IReadOnlyList<CatalogSyncHistoryEntry> history,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(changedParentKeys);
        ArgumentNullException.ThrowIfNull(history);

        // Lifecycle entries such as "drafted", "hidden", "draft" and "hide" are filtered out here,
        // so they never affect product backoff. Rows are ordered newest first.
        var rows = history
            .Where(IsProductSyncHistoryEntry)
            .GroupBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.OrderByDescending(row => row.OccurredAt).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        var selected = new List<string>(changedParentKeys.Count);
        foreach (var parentKey in changedParentKeys)
        {
            if (!rows.TryGetValue(parentKey, out var productRows)
                || productRows.Length == 0
                || !string.Equals(productRows[0].Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                selected.Add(parentKey);
                continue;
            }

            var consecutiveFailures = 0;
            foreach (var row in productRows)
            {
                // The count stops at the first non-failed row, so older failures before a success
                // are ignored.
                if (!string.Equals(row.Status, "failed", StringComparison.OrdinalIgnoreCase)) break;
                consecutiveFailures++;
            }

            var retryAt = productRows[0].OccurredAt + RetryDelay(consecutiveFailures);
            if (retryAt <= now) selected.Add(parentKey);
        }

        return selected;
    }

    /// <summary>
    /// Matches the action, ignoring case, against the fixed set of actions that record a product
    /// write attempt.
    /// </summary>
    public static bool IsProductSyncHistoryEntry(CatalogSyncHistoryEntry entry) =>
        string.Equals(entry.Action, "sync", StringComparison.OrdinalIgnoreCase)
        || string.Equals(entry.Action, "created", StringComparison.OrdinalIgnoreCase)
        || string.Equals(entry.Action, "unchanged", StringComparison.OrdinalIgnoreCase)
        || string.Equals(entry.Action, "updated", StringComparison.OrdinalIgnoreCase)
        || string.Equals(entry.Action, "draft_recovered", StringComparison.OrdinalIgnoreCase)
        || string.Equals(entry.Action, "review_hold", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps 0 or 1 failures to 1 minute, then 5, 15 and 30 minutes, and 60 minutes for 5 or more
    /// failures.
    /// </summary>
    public static TimeSpan RetryDelay(int consecutiveFailures) => consecutiveFailures switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        4 => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromMinutes(60)
    };

    /// <summary>
    /// A parent counts as changed when any of its items is eligible, none has a blocking issue, and
    /// at least one has a create or update action. The result is sorted ignoring case.
    /// </summary>
    public static IReadOnlyList<string> SelectChangedParentKeys(CatalogDryRunResult dryRun)
    {
        ArgumentNullException.ThrowIfNull(dryRun);

        return dryRun.Items
            .GroupBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Any(x => x.PublicationEligible)
                && group.All(x => x.BlockingIssues.Count == 0))
            .Where(group => group.Any(x => IsWriteAction(x.Action)))
            .Select(group => group.Key)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Every item must be ineligible with no blocking issues. Parents with mixed eligibility, or
    /// with any blocking issue, are excluded.
    /// </summary>
    public static IReadOnlyList<string> SelectPublicationIneligibleParentKeys(CatalogDryRunResult dryRun)
    {
        ArgumentNullException.ThrowIfNull(dryRun);
        return dryRun.Items
            .GroupBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.All(x => !x.PublicationEligible)
                && group.All(x => x.BlockingIssues.Count == 0))
            .Select(group => group.Key)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// For example, with 50 eligible, 5 blocking, 12 changed and 4 succeeded, the total is 45 and
    /// the remaining count is 8, giving (37, 8). Negative inputs are floored, and remaining is
    /// capped at the total, so Succeeded is never negative.
    /// </summary>
    public static (int Succeeded, int Blocked) CalculateInitialProgress(
        int eligibleProducts,
        int blockingProducts,
        int changedProducts,
        int succeededThisBatch)
    {
        var total = Math.Max(0, eligibleProducts - blockingProducts);
        var remaining = Math.Max(0, changedProducts - Math.Max(0, succeededThisBatch));
        remaining = Math.Min(total, remaining);
        return (Math.Clamp(total - remaining, 0, total), remaining);
    }

    /// <summary>
    /// Candidates are ineligible parents that already have a Woo mapping, plus at most 5000
    /// mappings outside the current catalog. Candidates whose stored lifecycle state already
    /// matches the Woo product and policy are skipped, so repeat cycles do not reapply the change.
    /// The rest are processed in key order up to the capacity and the remainder is deferred.
    /// </summary>
    private async Task<LifecycleBatchResult> ApplyIneligiblePolicyAsync(
        CatalogDryRunResult dryRun,
        CatalogIneligibleProductPolicy policy,
        int capacity,
        CancellationToken ct)
    {
        if (policy == CatalogIneligibleProductPolicy.KeepPublished || capacity <= 0)
            return LifecycleBatchResult.Empty;

        var candidates = new Dictionary<string, LifecycleCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var parentKey in SelectPublicationIneligibleParentKeys(dryRun))
        {
            var mapping = await _catalog.FindParentMappingAsync(parentKey, ct);
            if (mapping is null) continue;
            // Collects the distinct exclusion reasons across all items of the parent, with a fixed
            // message when none are given.
            var reasons = dryRun.Items
                .Where(x => string.Equals(x.ParentKey, parentKey, StringComparison.OrdinalIgnoreCase))
                .SelectMany(x => x.PublicationExclusionReasons)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            candidates[parentKey] = new LifecycleCandidate(
                parentKey,
                mapping.WooProductId,
                reasons.Length == 0 ? "Excluído pelas Regras de Publicação." : string.Join(" | ", reasons));
        }
        foreach (var removed in await _catalog.ListParentMappingsOutsideCurrentCatalogAsync(5000, ct))
        {
            // TryAdd keeps the reason from the dry run when a parent shows up in both sources.
            candidates.TryAdd(
                removed.ParentKey,
                new LifecycleCandidate(
                    removed.ParentKey,
                    removed.WooProductId,
                    "O produto deixou de pertencer ao catálogo PHC atual ou deixou de cumprir o filtro de publicação PHC."));
        }
        // Evita a disputa: se o ciclo de edição ainda tem um rascunho pendente,
        // ele continua a ser o caminho de recuperação mais seguro.
        var pendingRecoveryKeys = (await CatalogDraftRecovery.ListAsync(_settingsStore, ct))
            .Select(x => x.ParentKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var recoveryKey in pendingRecoveryKeys) candidates.Remove(recoveryKey);

        var policyName = policy.ToString();
        var pending = new List<LifecycleCandidate>();
        foreach (var candidate in candidates.Values.OrderBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase))
        {
            var state = await _catalog.GetLifecycleStateAsync(candidate.ParentKey, ct);
            // A candidate is still pending when it has no stored state, or the stored state names
            // another Woo product or policy.
            if (state is null
                || state.WooProductId != candidate.WooProductId
                || !string.Equals(state.Policy, policyName, StringComparison.OrdinalIgnoreCase))
                pending.Add(candidate);
        }

        var selected = pending.Take(capacity).ToArray();
        var succeeded = 0;
        var failed = 0;
        var failures = new List<string>();
        foreach (var candidate in selected)
        {
            try
            {
                // Draft maps to Draft, and any other policy that reaches this point maps to
                // Hidden.
                var publicationState = policy == CatalogIneligibleProductPolicy.Draft
                    ? WooParentPublicationState.Draft
                    : WooParentPublicationState.Hidden;
                // The Woo change comes first and the lifecycle state second. If either throws, no
                // matching state is stored and the candidate is pending again in the next cycle.
                await _woo.SetParentPublicationStateAsync(candidate.WooProductId, publicationState, ct);
                await _catalog.UpsertLifecycleStateAsync(
                    new CatalogLifecycleState(
                        candidate.ParentKey,
                        policyName,
                        candidate.WooProductId,
                        DateTimeOffset.UtcNow),
                    ct);
                await _catalog.AddSyncHistoryAsync(new CatalogSyncHistoryEntry(
                    0,
                    candidate.ParentKey,
                    candidate.WooProductId,
                    policy == CatalogIneligibleProductPolicy.Draft
                        ? "drafted"
                        : "hidden",
                    "success",
                    candidate.Reason,
                    DateTimeOffset.UtcNow), ct);
                succeeded++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The exception filter lets a cancellation of this token propagate. Any other
                // exception, including other OperationCanceledExceptions, is counted here as a
                // failure.
                failed++;
                // Limits the stored error to 500 characters.
                var error = ex.Message.Length <= 500 ? ex.Message : ex.Message[..500];
                failures.Add($"{candidate.ParentKey}: {error}");
                try
                {
                    // Failures are recorded as "draft" or "hide", while successes are recorded as
                    // "drafted" or "hidden".
                    await _catalog.AddSyncHistoryAsync(new CatalogSyncHistoryEntry(
                        0,
                        candidate.ParentKey,
                        candidate.WooProductId,
                        policy == CatalogIneligibleProductPolicy.Draft
                            ? "draft"
                            : "hide",
                        "failed",
                        error,
                        DateTimeOffset.UtcNow), ct);
                }
                catch (Exception historyEx) when (historyEx is not OperationCanceledException)
                {
                    // Não suprime a falha original de integração.
                }
            }
        }

        // Deferred counts pending candidates beyond the capacity.
        return new LifecycleBatchResult(
            selected.Length,
            succeeded,
            failed,
            Math.Max(0, pending.Count - selected.Length),
            selected.Select(x => x.ParentKey).ToArray(),
            failures);
    }

    /// <summary>
    /// Summary of one lifecycle pass, merged into the cycle result. Empty is used when the pass is
    /// skipped.
    /// </summary>
    private sealed record LifecycleBatchResult(
        int Attempted,
        int Succeeded,
        int Failed,
        int Deferred,
        IReadOnlyList<string> AttemptedParentKeys,
        IReadOnlyList<string> Failures)
    {
        public static LifecycleBatchResult Empty =>
            new(0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>
    /// Reason is written to the success history entry.
    /// </summary>
    private sealed record LifecycleCandidate(
        string ParentKey,
        long WooProductId,
        string Reason);

    /// <summary>
    /// Matches by prefix ignoring case, so "created" and "updated" count as write actions, and a
    /// blank action never does.
    /// </summary>
    private static bool IsWriteAction(string action) =>
        !string.IsNullOrWhiteSpace(action)
        && (action.StartsWith(
                "create",
                StringComparison.OrdinalIgnoreCase)
            || action.StartsWith(
                "update",
                StringComparison.OrdinalIgnoreCase));
}
