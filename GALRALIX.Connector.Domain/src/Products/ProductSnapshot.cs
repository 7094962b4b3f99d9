/*
 * Two immutable records describe a product: one as read from the source system, with many optional
 * descriptive attributes, and one as a reduced form with whole-number stock and a named tax class.
 */
namespace GALRALIX.Connector.Domain.Products;

using System.Security.Cryptography;

public sealed record PhcProductSnapshot(
    string Reference,
    string FallbackName,
    string? WebName,
    string? ParentReference,
    string? Brand,
    string? Color,
    string? Size,
    string? Material,
    string? CareInstructions,
    bool IsFeatured,
    decimal Price,
    decimal Stock,
    decimal TaxRate,
    bool IsActive,
    string? Category)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so callers set them with
    /// an object initializer and they stay null otherwise.
    /// </summary>
    public string? SeasonYear { get; init; }

    public string? Gender { get; init; }

    public string? Family { get; init; }

    public string? SubFamily { get; init; }

    public string? VariantCode { get; init; }
}

public sealed record NormalizedProduct(
    string Reference,
    string Name,
    decimal RegularPrice,
    int StockQuantity,
    string TaxClass,
    bool IsActive,
    string? Category);
