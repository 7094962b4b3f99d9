/*
 * Records carried by the catalog sync API: auto-sync settings, requests to retry failed products
 * or run a pilot sync on chosen parent keys, and a summary of each failed product.
 */
using GALRALIX.Connector.Application.Configuration;

namespace GALRALIX.Connector.Service.Api;

public sealed record CatalogAutoSyncSettingsRequest(
    bool Enabled,
    int IntervalMinutes,
    int MaxProductsPerCycle,
    int FailurePauseThreshold,
    CatalogIneligibleProductPolicy IneligibleProductPolicy);

public sealed record CatalogRetryFailedRequest(
    IReadOnlyList<string> ParentKeys,
    bool RecoverAsDraft = false,
    bool RecreateMissingOriginal = false);

public sealed record CatalogFailedProductSummary(
    string ParentKey,
    long? WooProductId,
    string? Detail,
    DateTimeOffset OccurredAt,
    int Attempts,
    DateTimeOffset NextRetryAt,
    bool Due)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so it stays false unless set in an object
    /// initializer.
    /// </summary>
    public bool WaitsForChanges { get; init; }
}

public sealed record CatalogPilotSyncRequest(IReadOnlyList<string> ParentKeys);
