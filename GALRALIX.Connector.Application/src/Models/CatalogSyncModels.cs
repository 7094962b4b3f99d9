/*
 * Immutable value records for catalog synchronization: one describes a sync request, and the other
 * snapshots the automatic sync's last run and its product counters.
 */
namespace GALRALIX.Connector.Application.Models;

/// <summary>
/// Every parameter has a default, so an argument-free construction is valid.
/// </summary>
public sealed record CatalogSyncRequest(
    IReadOnlyCollection<int>? Ids = null,
    bool Force = false,
    int? MaxProducts = null,
    bool ResyncReclassificationBound = false);

public sealed record CatalogAutomaticSyncState(
    string Status,
    DateTimeOffset? LastStartedAt,
    DateTimeOffset? LastFinishedAt,
    DateTimeOffset? NextRunAt,
    int LastCatalogProducts,
    int LastChangedProducts,
    int LastAttemptedProducts,
    int LastSucceededProducts,
    int LastFailedProducts,
    int LastDeferredProducts,
    int LastBlockingProducts,
    string? LastError)
{
    /// <summary>
    /// The expression-bodied property builds a new instance on each access, but record value
    /// equality still makes those instances compare equal.
    /// </summary>
    public static CatalogAutomaticSyncState Empty => new(
        Status: "never",
        LastStartedAt: null,
        LastFinishedAt: null,
        NextRunAt: null,
        LastCatalogProducts: 0,
        LastChangedProducts: 0,
        LastAttemptedProducts: 0,
        LastSucceededProducts: 0,
        LastFailedProducts: 0,
        LastDeferredProducts: 0,
        LastBlockingProducts: 0,
        LastError: null);
}
