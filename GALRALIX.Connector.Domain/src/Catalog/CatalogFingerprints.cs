/*
 * Turns catalog data into lowercase hex SHA-256 fingerprints, so a change anywhere can be detected
 * by comparing strings. Compute builds one fingerprint per section (parent fields, category path
 * with tags, attributes, variants, media) and returns them together. Each section is flattened to
 * text lines, sorted case-insensitively where order is irrelevant, joined with newlines and
 * hashed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GALRALIX.Connector.Domain.Catalog;

public static class CatalogFingerprints
{
    /// <summary>
    /// Category path keeps its given order because position matters, while tags, attributes,
    /// attribute values and variants are sorted. The parent section records only whether any
    /// variant is active, so activating a second variant leaves it unchanged.
    /// </summary>
    public static CatalogFingerprintSet Compute(
        CatalogParent parent,
        IReadOnlyList<string> categoryPath,
        IReadOnlyList<string> tags,
        IReadOnlyList<CatalogAttribute> attributes,
        IReadOnlyList<CatalogMediaFingerprint> media)
    {
        ArgumentNullException.ThrowIfNull(parent);
        return new(
            HashLines(
            [
                parent.ParentKey.Trim(), parent.Kind.ToString(), parent.Name.Trim(), parent.Brand?.Trim() ?? string.Empty, parent.PhcFamily?.Trim() ?? string.Empty,
                parent.Material?.Trim() ?? string.Empty, parent.CareInstructions?.Trim() ?? string.Empty, parent.IsFeatured ? "1" : "0",
                parent.Variants.Any(x => x.IsActive) ? "active" : "inactive",
            ]),
            HashLines([.. categoryPath, .. tags.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)]),
            HashLines(attributes.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).SelectMany(x => new[]
            {
                x.Name, x.IsVariation ? "1" : "0", x.IsVisible ? "1" : "0",
            }.Concat(x.Values.OrderBy(v => v, StringComparer.OrdinalIgnoreCase)))),
            HashLines(parent.Variants.OrderBy(x => x.Sku, StringComparer.OrdinalIgnoreCase).SelectMany(x => new[]
            {
                x.Sku.Trim(), x.Color.Trim(), x.Size.Trim(), x.RegularPrice.ToString("0.####", CultureInfo.InvariantCulture),
                x.StockQuantity.ToString(CultureInfo.InvariantCulture), x.TaxRate.ToString("0.####", CultureInfo.InvariantCulture), x.TaxClass?.Trim() ?? string.Empty, x.IsActive ? "1" : "0",
            })),
            ComputeMedia(media));
    }

    public static string ComputeMedia(IEnumerable<CatalogMediaFingerprint> media)
    {
        // Ordered by color, then sort order, then asset id; a null color becomes an empty field.
        // Unlike HashLines, these lines are not Unicode-normalized.
        var payload = string.Join('\n', media
            .OrderBy(x => x.Color, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{x.Color?.Trim()}|{x.AssetId.Trim()}|{x.SortOrder.ToString(CultureInfo.InvariantCulture)}|{(x.IsPrimary ? 1 : 0)}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Builds the same per-variant lines as the variants section of Compute. Prices and tax rates
    /// keep up to four decimals with trailing zeros dropped, so 12.50 becomes "12.5" and 3 becomes
    /// "3".
    /// </summary>
    public static string ComputeVariant(CatalogVariant variant) => HashLines(
    [
        variant.Sku.Trim(), variant.Color.Trim(), variant.Size.Trim(), variant.RegularPrice.ToString("0.####", CultureInfo.InvariantCulture),
        variant.StockQuantity.ToString(CultureInfo.InvariantCulture), variant.TaxRate.ToString("0.####", CultureInfo.InvariantCulture), variant.TaxClass?.Trim() ?? string.Empty, variant.IsActive ? "1" : "0",
    ]);

    /// <summary>
    /// NFKC normalization makes compatibility forms such as full-width letters hash the same as
    /// their plain forms.
    /// </summary>
    private static string HashLines(IEnumerable<string> values) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join('\n', values.Select(x => x.Normalize(NormalizationForm.FormKC))))))
        .ToLowerInvariant();
}
