/*
 * Immutable records describing sync runs: one holds a run's timing, mode, status, last error and
 * outcome tallies, the other a scan's planned items with matching seen, created, updated,
 * unchanged and failed counts.
 */
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Models;

public sealed record SyncRunRecord(
    string Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    SyncMode Mode,
    int ItemsSeen,
    int CreatedCount,
    int UpdatedCount,
    int UnchangedCount,
    int FailedCount,
    string Status,
    string? LastError);

public sealed record SyncScanResult(
    string RunId,
    SyncMode Mode,
    IReadOnlyList<SyncPlanItem> Items,
    int Seen,
    int Created,
    int Updated,
    int Unchanged,
    int Failed);
