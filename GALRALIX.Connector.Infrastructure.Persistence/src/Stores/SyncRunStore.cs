/*
 * Records sync runs in sync_runs. CreateAsync writes the whole row, UpdateCountsAsync overwrites
 * the counters, and FinishAsync sets the final status, end time and error. Reads return runs
 * newest first by start time.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Sync;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

public sealed class SyncRunStore(ConnectorDb db) : ISyncRunStore
{
    private const string Select =
        "SELECT id, started_at, finished_at, mode, items_seen, created_count, updated_count, unchanged_count, failed_count, status, last_error FROM sync_runs";

    /// <summary>
    /// Mode is stored as its enum name and Map parses it back with Enum.Parse, so renaming a
    /// SyncMode member makes older rows throw on read.
    /// </summary>
    public Task CreateAsync(SyncRunRecord run, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO sync_runs (id, started_at, finished_at, mode, items_seen, created_count, updated_count, unchanged_count, failed_count, status, last_error)
            VALUES ($id, $started, $finished, $mode, $seen, $created, $updated, $unchanged, $failed, $status, $error)
            """,
            [
                ("$id", run.Id), ("$started", Sql.Time(run.StartedAt)), ("$finished", Sql.Time(run.FinishedAt)), ("$mode", run.Mode.ToString()),
                ("$seen", run.ItemsSeen), ("$created", run.CreatedCount), ("$updated", run.UpdatedCount), ("$unchanged", run.UnchangedCount),
                ("$failed", run.FailedCount), ("$status", run.Status), ("$error", run.LastError),
            ],
            ct);

    /// <summary>
    /// Counters are set to the given totals, not added to; e.g. a call with seen 10 then one with
    /// seen 25 leaves 25.
    /// </summary>
    public Task UpdateCountsAsync(string runId, int seen, int created, int updated, int unchanged, int failed, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            UPDATE sync_runs SET items_seen = $seen, created_count = $created, updated_count = $updated,
                unchanged_count = $unchanged, failed_count = $failed WHERE id = $id
            """,
            [("$id", runId), ("$seen", seen), ("$created", created), ("$updated", updated), ("$unchanged", unchanged), ("$failed", failed)],
            ct);

    /// <summary>
    /// Status and error are written as given; the counters are untouched.
    /// </summary>
    public Task FinishAsync(string runId, string status, DateTimeOffset finishedAt, string? sanitizedError, CancellationToken ct) =>
        db.ExecuteAsync(
            "UPDATE sync_runs SET status = $status, finished_at = $finished, last_error = $error WHERE id = $id",
            [("$id", runId), ("$status", status), ("$finished", Sql.Time(finishedAt)), ("$error", sanitizedError)],
            ct);

    public async Task<SyncRunRecord?> GetLatestAsync(CancellationToken ct) => (await ListAsync(1, ct)).FirstOrDefault();

    /// <summary>
    /// rowid breaks ties between runs with the same started_at, so the later-inserted one comes
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<SyncRunRecord>> ListAsync(int limit, CancellationToken ct) =>
        await db.QueryAsync(Select + " ORDER BY started_at DESC, rowid DESC LIMIT $limit", [("$limit", limit)], Map, ct);

    /// <summary>
    /// Ordinals follow the column order of the Select constant; mode at 3 must hold a SyncMode
    /// name.
    /// </summary>
    private static SyncRunRecord Map(SqliteDataReader r) => new(
        r.GetString(0), r.ReadTime(1), r.ReadTimeOrNull(2), Enum.Parse<SyncMode>(r.GetString(3)),
        r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7), r.GetInt32(8), r.GetString(9), r.ReadStringOrNull(10));
}
