namespace GALRALIX.Connector.Domain.Catalog;

// One WooCommerce product card: (brand, family, sub_family, season_year) -> Product_Variable.
public sealed record CatalogParent(
    string ParentKey,
    CatalogProductKind Kind,
    string Name,
    string Brand,
    string? PhcFamily,
    string? Material,
    string? CareInstructions,
    bool IsFeatured,
    IReadOnlyList<CatalogVariant> Variants)
{
    // sibling source rows folded into this card
    public IReadOnlyList<string> SourceBrands { get; init; } = [];
    /// <summary>
    /// These lists default to empty rather than null, so a card with no folded sibling rows still
    /// reads as empty.
    /// </summary>
    public IReadOnlyList<string> SourceNames { get; init; } = [];
    public IReadOnlyList<string> SourceWebNames { get; init; } = [];
    /// <summary>
    /// Defaults to false and is not derived from SourceWebNames.
    /// </summary>
    public bool HasMissingWebName { get; init; }
    // PDM semantic fields
    public string? Gender { get; init; }
    public string? Family { get; init; }
    public string? SubFamily { get; init; }
    public string? SeasonYear { get; init; }
}
