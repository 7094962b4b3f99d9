/*
 * Immutable value carrying a job's type, entity key, payload snapshot, hash and next attempt time.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record NewSyncJob(
    string JobType,
    string EntityKey,
    string PayloadSnapshot,
    string PayloadHash,
    DateTimeOffset NextAttemptAt);
