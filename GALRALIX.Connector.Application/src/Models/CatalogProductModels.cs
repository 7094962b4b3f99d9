
/*
 * Immutable records for catalog product data: a search query with optional text filters and
 * paging, a result holding the total and one page of summaries, the values offered for filtering,
 * one product's detail with its variants, and a per-subfamily product count.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogProductSearchQuery(
    string? Query,
    string? Brand,
    string? Family,
    string? SubFamily,
    string? Kind,
    string? Tag,
    string? PhotoStatus,
    string? StockStatus,
    int Limit,
    int Offset);

public sealed record CatalogProductSearchResult(
    int Total,
    IReadOnlyList<CatalogProductSummary> Items);

public sealed record CatalogProductFilterOptions(
    int TotalProducts,
    IReadOnlyList<string> Brands,
    IReadOnlyList<string> Families,
    IReadOnlyList<string> SubFamilies,
    IReadOnlyList<string> Kinds,
    IReadOnlyList<string> Tags);

public sealed record CatalogProductDetail(
    string ParentKey,
    string Kind,
    string Name,
    string Brand,
    string? PhcFamily,
    string? Material,
    string? CareInstructions,
    bool IsFeatured,
    string MediaState,
    IReadOnlyList<CatalogVariantView> Variants)
{
    /// <summary>
    /// SubFamily sits outside the positional parameters, so callers set it only through an object
    /// initializer and deconstruction does not return it.
    /// </summary>
    public string? SubFamily { get; init; }
}

public sealed record CatalogSubFamilySummary(
    string SubFamily,
    int ProductCount);
