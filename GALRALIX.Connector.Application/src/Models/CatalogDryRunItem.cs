/*
 * Immutable record for one row of a catalog dry run: mapped product values, optional Woo ids, the
 * chosen action, and its warning and blocking lists.
 */
using System.Collections.Generic;

namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogDryRunItem(
    string ParentKey,
    string Sku,
    string Name,
    string Brand,
    string? CategoryPath,
    IReadOnlyList<string> Tags,
    string ProductType,
    string Color,
    string Size,
    string? Material,
    int ImageCount,
    decimal? Price,
    int? Stock,
    string? TaxClass,
    long? WooProductId,
    long? WooVariationId,
    string Action,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> BlockingIssues)
{
    public string? SourceFingerprint { get; init; } = null;
    public string? Gender { get; init; } = null;
    public string? Family { get; init; } = null;
    public string? SubFamily { get; init; } = null;
    /// <summary>
    /// Defaults to true, so an item counts as eligible unless whoever creates it sets this to
    /// false.
    /// </summary>
    public bool PublicationEligible { get; init; } = true;
    /// <summary>
    /// These default to empty arrays rather than null, so callers can enumerate them without null
    /// checks.
    /// </summary>
    public IReadOnlyList<string> PublicationExclusionReasons { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> TagsToSync { get; init; } = System.Array.Empty<string>();
}
