namespace GALRALIX.Connector.Domain.Catalog;

// One concrete sellable (color, size) row -> WooCommerce Variation. TaxRate 0-1, TaxClass null = explicit no tax.
public sealed record CatalogVariant(
    string Sku,
    string Color,
    string Size,
    decimal RegularPrice,
    int StockQuantity,
    decimal TaxRate,
    string? TaxClass,
    bool IsActive)
{
    /// <summary>
    /// Null unless set at construction; record equality still compares it, so otherwise identical
    /// variants differ.
    /// </summary>
    public string? PhcReference { get; init; }
    public string? PhcVariantCode { get; init; }
    // PDM's own spelling of the colour
    public string? RawColor { get; init; }
}
