/*
 * Immutable records for catalog sync state, linking parent keys, SKUs and asset ids to WooCommerce
 * product, variation and media ids, plus lifecycle policy and a history log.
 */
namespace GALRALIX.Connector.Application.Models;

/// <summary>
/// Keeps a separate hash for each part of a parent, so each part can be compared on its own.
/// </summary>
public sealed record CatalogParentState(
    string ParentKey,
    string CoreHash,
    string TaxonomyHash,
    string AttributeHash,
    string CommerceHash,
    string MediaHash,
    string MediaState,
    DateTimeOffset UpdatedAt);

public sealed record WooParentMapping(
    string ParentKey,
    long WooProductId,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Ties a variant's Sku to its parent through ParentKey.
/// </summary>
public sealed record WooVariantMapping(
    string Sku,
    string ParentKey,
    long WooVariationId,
    string LastHash,
    DateTimeOffset UpdatedAt);

public sealed record MediaWooMapping(
    string AssetId,
    long WooMediaId,
    DateTimeOffset UpdatedAt);

public sealed record CatalogLifecycleState(
    string ParentKey,
    string Policy,
    long WooProductId,
    DateTimeOffset UpdatedAt);

/// <summary>
/// WooProductId is nullable, so an entry can exist without a product id.
/// </summary>
public sealed record CatalogSyncHistoryEntry(
    long Id,
    string ParentKey,
    long? WooProductId,
    string Action,
    string Status,
    string? Detail,
    DateTimeOffset OccurredAt);
