/*
 * Immutable listing summary of a catalog product; positional fields are required, while the
 * init-only extras default to null, empty tags and zero.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogProductSummary(
    string ParentKey,
    string Kind,
    string Name,
    string Brand,
    string PhcFamily,
    int VariantCount,
    int MissingPhotoColors,
    string MediaState)
{
    public string? SubFamily { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = [];

    public int PhotoCount { get; init; }

    public int TotalStock { get; init; }
}
