/*
 * Immutable per-product outcome of a pilot sync: status, nullable Woo product id, variation and
 * image counts, warnings, optional error.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogPilotSyncProductResult(
    string ParentKey,
    string Name,
    string Status,
    long? WooProductId,
    int VariationsCreated,
    int VariationsUpdated,
    int VariationsUnchanged,
    int UploadedImages,
    IReadOnlyList<string> Warnings,
    string? Error);
