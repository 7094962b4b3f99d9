/*
 * Picks a product name: the trimmed web name if it is not blank, otherwise the trimmed fallback
 * name with a leading brand word removed.
 */
namespace GALRALIX.Connector.Application.Catalog;

public static class CatalogNameNormalizer
{
    public static string Resolve(string? fallbackName, string? webName, string? brand)
    {
        var preferred = webName?.Trim();
        if (!string.IsNullOrWhiteSpace(preferred))
            return preferred;

        var fallback = fallbackName?.Trim() ?? string.Empty;
        var cleanBrand = brand?.Trim();

        if (!string.IsNullOrWhiteSpace(cleanBrand) && !string.IsNullOrWhiteSpace(fallback))
        {
            // The trailing space requires a whole-word match. With brand "Lux", "LUX Polo" becomes
            // "Polo", while "Luxor Polo" and a fallback equal to "Lux" alone stay unchanged.
            var prefix = cleanBrand + " ";
            if (fallback.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return fallback[prefix.Length..].TrimStart();
        }

        return fallback;
    }
}
