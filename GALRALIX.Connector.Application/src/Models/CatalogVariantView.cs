/*
 * Immutable view of one variant with price, stock, tax and active flag.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogVariantView(
    string Sku,
    string Color,
    string Size,
    decimal RegularPrice,
    int StockQuantity,
    decimal TaxRate,
    string TaxClass,
    bool IsActive);
