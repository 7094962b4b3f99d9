/*
 * Implements a persistent job queue on the sync_jobs table. A job is enqueued as pending and
 * leased by LeaseNextAsync into processing. CompleteAsync then ends it, RetryAsync sends it back
 * to pending, or DeadLetterAsync parks it. RecoverExpiredLeasesAsync returns processing jobs whose
 * lease has lapsed. Attempt counts and retry times are computed by the caller and only stored
 * here.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Infrastructure.Persistence.Database;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

/// <summary>
/// Job statuses: pending, processing (leased), completed and dead_letter.
/// </summary>
public sealed class SyncJobStore(ConnectorDb db) : ISyncJobStore
{
    /// <summary>
    /// The insert-select skips the row while an identical job (same type, entity and payload hash)
    /// is still pending, and the method returns true only when a row was written. A job already
    /// processing does not block a new one, so a change arriving during a run is queued again.
    /// </summary>
    public async Task<bool> EnqueueAsync(NewSyncJob job, CancellationToken ct) =>
        await db.ExecuteAsync(
            """
            INSERT INTO sync_jobs (job_type, entity_key, payload_snapshot, payload_hash, status, attempts, next_attempt_at, created_at)
            SELECT $type, $entity, $payload, $hash, 'pending', 0, $next, $now
            WHERE NOT EXISTS (SELECT 1 FROM sync_jobs WHERE status = 'pending' AND job_type = $type AND entity_key = $entity AND payload_hash = $hash)
            """,
            [
                ("$type", job.JobType), ("$entity", job.EntityKey), ("$payload", job.PayloadSnapshot), ("$hash", job.PayloadHash),
                ("$next", Sql.Time(job.NextAttemptAt)), ("$now", Sql.Time(DateTimeOffset.UtcNow)),
            ],
            ct) == 1;

    // One UPDATE picks and leases the job, so two workers can never lease the same one.
    public async Task<SyncJob?> LeaseNextAsync(DateTimeOffset now, TimeSpan leaseDuration, CancellationToken ct) =>
        (await db.QueryAsync(
            """
            UPDATE sync_jobs SET status = 'processing', lease_expires_at = $expires
            WHERE id = (SELECT id FROM sync_jobs WHERE status = 'pending' AND next_attempt_at <= $now ORDER BY next_attempt_at, id LIMIT 1)
            RETURNING id, job_type, entity_key, payload_snapshot, payload_hash, status, attempts, next_attempt_at, lease_expires_at, last_error
            """,
            [("$now", Sql.Time(now)), ("$expires", Sql.Time(now + leaseDuration))],
            r => new SyncJob(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                r.GetInt32(6), r.ReadTime(7), r.ReadTimeOrNull(8), r.ReadStringOrNull(9)),
            ct)).FirstOrDefault();

    /// <summary>
    /// Clears the lease and stamps finished_at; attempts and last_error are left as they were.
    /// </summary>
    public Task CompleteAsync(long id, DateTimeOffset now, CancellationToken ct) =>
        db.ExecuteAsync(
            "UPDATE sync_jobs SET status = 'completed', lease_expires_at = NULL, finished_at = $now WHERE id = $id",
            [("$id", id), ("$now", Sql.Time(now))],
            ct);

    /// <summary>
    /// Puts the job back to pending with the caller's attempt count and due time; LeaseNextAsync
    /// will not pick it before nextAttemptAt.
    /// </summary>
    public Task RetryAsync(long id, int attempts, DateTimeOffset nextAttemptAt, string sanitizedError, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            UPDATE sync_jobs SET status = 'pending', attempts = $attempts, next_attempt_at = $next, last_error = $error, lease_expires_at = NULL
            WHERE id = $id
            """,
            [("$id", id), ("$attempts", attempts), ("$next", Sql.Time(nextAttemptAt)), ("$error", sanitizedError)],
            ct);

    public Task DeadLetterAsync(long id, int attempts, string sanitizedError, DateTimeOffset now, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            UPDATE sync_jobs SET status = 'dead_letter', attempts = $attempts, last_error = $error, lease_expires_at = NULL, finished_at = $now
            WHERE id = $id
            """,
            [("$id", id), ("$attempts", attempts), ("$error", sanitizedError), ("$now", Sql.Time(now))],
            ct);

    /// <summary>
    /// Returns how many jobs were reset. Attempts are not increased and next_attempt_at is kept;
    /// because a job is leased only once that time has passed, a recovered job is due again at
    /// once.
    /// </summary>
    public Task<int> RecoverExpiredLeasesAsync(DateTimeOffset now, CancellationToken ct) =>
        db.ExecuteAsync(
            "UPDATE sync_jobs SET status = 'pending', lease_expires_at = NULL WHERE status = 'processing' AND lease_expires_at <= $now",
            [("$now", Sql.Time(now))],
            ct);

    public async Task<int> CountByStatusAsync(string status, CancellationToken ct) =>
        (await db.QueryAsync("SELECT COUNT(*) FROM sync_jobs WHERE status = $status", [("$status", status)], r => r.GetInt32(0), ct))[0];

    /// <summary>
    /// A null status matches every row through $status IS NULL; results are newest id first, capped
    /// at limit.
    /// </summary>
    public async Task<IReadOnlyList<SyncJobSummary>> ListAsync(string? status, int limit, CancellationToken ct) =>
        await db.QueryAsync(
            """
            SELECT id, job_type, entity_key, status, attempts, next_attempt_at, last_error FROM sync_jobs
            WHERE $status IS NULL OR status = $status ORDER BY id DESC LIMIT $limit
            """,
            [("$status", status), ("$limit", limit)],
            r => new SyncJobSummary(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.ReadTime(5), r.ReadStringOrNull(6)),
            ct);
}
