/*
 * Immutable records for a queued sync job and a lighter summary of one.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record SyncJob(long Id, string JobType, string EntityKey, string PayloadSnapshot, string PayloadHash, string Status, int Attempts, DateTimeOffset NextAttemptAt, DateTimeOffset? LeaseExpiresAt, string? LastError);
/// <summary>
/// Drops the payload snapshot, its hash and the lease expiry that the full job record carries.
/// </summary>
public sealed record SyncJobSummary(long Id, string JobType, string EntityKey, string Status, int Attempts, DateTimeOffset NextAttemptAt, string? LastError);
