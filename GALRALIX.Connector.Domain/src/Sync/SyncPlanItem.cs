/*
 * One planned sync step per reference, with its action, optional WooProductId, hash, optional
 * normalized product and intervention reason.
 */
namespace GALRALIX.Connector.Domain.Sync;

using GALRALIX.Connector.Domain.Products;

public sealed record SyncPlanItem(
    string Reference,
    SyncAction Action,
    long? WooProductId,
    string ProductHash,
    NormalizedProduct? Product,
    string? InterventionReason);
