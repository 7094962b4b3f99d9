/*
 * Turns flat product snapshots into catalog parents, each holding its variants. Build groups the
 * rows by trimmed reference and returns the parents sorted by key. BuildParent then merges each
 * group's descriptive fields, building a SKU from each row's reference, colour and size. Rows that
 * share a SKU become one variant, with pooled stock and one representative row. All text
 * comparisons ignore case and run in ordinal order.
 */
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Products;

namespace GALRALIX.Connector.Application.Catalog;

public static class CatalogAggregator
{
    /// <summary>
    /// Throws on a null list; an empty list gives an empty array. References that differ only in
    /// case or surrounding spaces fall into the same parent.
    /// </summary>
    public static IReadOnlyList<CatalogParent> Build(IReadOnlyList<PhcProductSnapshot> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);

        return snapshots
            .GroupBy(x => x.Reference.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(BuildParent)
            .OrderBy(x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Each group has at least one row, so rows[0] is always present. Sorting by colour then size
    /// fixes which value wins wherever FirstOrDefault picks from the distinct lists below.
    /// </summary>
    private static CatalogParent BuildParent(IGrouping<string, PhcProductSnapshot> group)
    {
        var rows = group
            .OrderBy(x => x.Color ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Size ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var first = rows[0];
        var distinctWebNames = rows
            .Select(x => x.WebName?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var distinctSourceNames = rows
            .Select(x => CatalogNameNormalizer.Resolve(x.FallbackName, x.WebName, x.Brand))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var distinctBrandNames = Distinct(rows.Select(x => x.Brand));
        var distinctMaterialNames = Distinct(rows.Select(x => x.Material));
        var distinctCareInstructions = Distinct(rows.Select(x => x.CareInstructions));
        var distinctFamilyNames = Distinct(rows.Select(x => CatalogCategoryNormalizer.NormalizeFamily(x.Family)));
        var distinctSubFamilyNames = Distinct(rows.Select(x => CatalogCategoryNormalizer.NormalizeSubFamily(x.SubFamily)));
        var distinctGenderNames = Distinct(rows.Select(x => x.Gender));
        var distinctSeasonYearNames = Distinct(rows.Select(x => x.SeasonYear));
        // If no row has a colour or size, each SKU is built from the reference alone, so every row
        // collapses into a single variant.
        var variable = rows.Any(x => !string.IsNullOrWhiteSpace(x.Color) || !string.IsNullOrWhiteSpace(x.Size));

        var variants = rows
            .Select(x => new
            {
                Snapshot = x,
                Sku = CatalogVariantSku.Build(first.Reference, variable ? x.Color : null, variable ? x.Size : null)
            })
            .GroupBy(x => x.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The representative supplies size, price, tax rate and raw colour. Rows with a
                // variant code win first, then higher stock, then colour and size order.
                var representative = group
                    .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.Snapshot.VariantCode))
                    .ThenByDescending(x => x.Snapshot.Stock)
                    .ThenBy(x => x.Snapshot.Color ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Snapshot.Size ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .First()
                    .Snapshot;
                var activeRows = group
                    .Where(x => x.Snapshot.IsActive)
                    .Select(x => x.Snapshot)
                    .ToArray();
                // Only active rows count toward stock. For example, active stocks of 2.7 and 1.5
                // sum to 4.2 and floor to 4, while a negative sum becomes 0. A variant with no
                // active row has zero stock and is not purchasable.
                var stock = Math.Max(0, (int)Math.Floor(activeRows.Sum(x => x.Stock)));
                var purchasable = activeRows.Length > 0;
                var variantCode = group
                    .Select(x => x.Snapshot.VariantCode?.Trim())
                    .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                // Among the distinct display names, the one with the most non-ASCII characters is
                // preferred. For example, "Café" beats "Cafe" because it scores 1; ties fall back
                // to alphabetical order.
                var sourceColor = group
                    .Select(x => CatalogColorNormalizer.DisplayName(x.Snapshot.Color))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(DiacriticScore)
                    .ThenBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault()
                    ?? string.Empty;
                return new CatalogVariant(
                    group.Key,
                    sourceColor,
                    representative.Size?.Trim() ?? string.Empty,
                    Math.Round(representative.Price, 2, MidpointRounding.AwayFromZero),
                    stock,
                    representative.TaxRate,
                    string.Empty,
                    purchasable)
                {
                    PhcReference = first.Reference.Trim(),
                    PhcVariantCode = variantCode,
                    RawColor = representative.Color?.Trim()
                };
            })
            .OrderBy(x => x.Color, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Size, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Sku, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The name is the first web name, else the first resolved source name, else the first
        // row's trimmed fallback name. Featured is set if any row in the group is featured.
        return new CatalogParent(
            first.Reference.Trim(),
            variable ? CatalogProductKind.Variable : CatalogProductKind.Simple,
            distinctWebNames.FirstOrDefault() ?? distinctSourceNames.FirstOrDefault() ?? first.FallbackName.Trim(),
            distinctBrandNames.FirstOrDefault(),
            distinctFamilyNames.FirstOrDefault(),
            distinctMaterialNames.FirstOrDefault(),
            distinctCareInstructions.FirstOrDefault(),
            rows.Any(x => x.IsFeatured),
            variants)
        {
            SourceBrands = distinctBrandNames,
            SourceNames = distinctSourceNames,
            SourceWebNames = distinctWebNames,
            HasMissingWebName = rows.Any(x => string.IsNullOrWhiteSpace(x.WebName)),
            Gender = distinctGenderNames.FirstOrDefault(),
            Family = distinctFamilyNames.FirstOrDefault(),
            SubFamily = distinctSubFamilyNames.FirstOrDefault(),
            SeasonYear = distinctSeasonYearNames.FirstOrDefault()
        };
    }

    /// <summary>
    /// Counts characters above code 127, that is, characters outside ASCII.
    /// </summary>
    private static int DiacriticScore(string value)
        => value.Count(ch => ch > 127);

    /// <summary>
    /// Trims each value and drops nulls and blanks. It removes case-insensitive duplicates, keeping
    /// the first spelling in input order.
    /// </summary>
    private static string[] Distinct(IEnumerable<string> values)
        => values
            .Select(x => x?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
