/*
 * Decides whether a parent product enters the public catalogue by checking three separate
 * conditions against PublicationRules: category, tags and photos. It is eligible only when all
 * three pass. Each failing condition adds a reason text. BuildCategoryKey produces the key that
 * SelectedCategoryKeys entries are compared with, ignoring case.
 */
using GALRALIX.Connector.Application.Configuration;

namespace GALRALIX.Connector.Application.Catalog;

// Função pura: dada a taxonomia/foto de um produto-pai e a política
// escolhida, decide se ele entra no catálogo público.
public static class PublicationPolicyEvaluator
{
    /// <summary>
    /// A control character joins family and subfamily instead of printable punctuation, so a hyphen
    /// or slash inside a name does not act as the joiner.
    /// </summary>
    private const char Separator = '\x1F';

    public static string BuildCategoryKey(string? family, string? subFamily)
    {
        var normalizedFamily = family?.Trim() ?? string.Empty;
        // A placeholder subfamily counts as empty. For example, "Calçado" with a placeholder gives
        // the same key as "Calçado" with a null subfamily.
        var normalizedSubFamily = CatalogCategoryNormalizer.IsPlaceholder(subFamily)
            ? string.Empty
            : subFamily?.Trim() ?? string.Empty;
        return $"{normalizedFamily}{Separator}{normalizedSubFamily}";
    }

    public static PublicationDecision Evaluate(
        string? family,
        string? subFamily,
        IReadOnlyList<string> tags,
        int photoCount,
        int missingPhotoColors,
        PublicationRules rules)
    {
        // Null rules fall back to the defaults, and null tags are treated as no tags.
        rules ??= PublicationRules.Default;
        tags ??= Array.Empty<string>();

        var productTags = tags
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var categoryKey = BuildCategoryKey(family, subFamily);

        var categoryMatches = rules.CategoryMode == PublicationSelectionMode.All
            || (rules.SelectedCategoryKeys ?? Array.Empty<string>())
                .Any(x => string.Equals(x, categoryKey, StringComparison.OrdinalIgnoreCase));

        IReadOnlyList<string> matchedTags;
        bool tagOk;
        if (rules.TagMode == PublicationSelectionMode.All)
        {
            // In All mode, any tagged product passes. An untagged product passes only when
            // IncludeProductsWithoutTags is set, and matchedTags is then every product tag.
            tagOk = productTags.Length > 0 || rules.IncludeProductsWithoutTags;
            matchedTags = productTags;
        }
        else
        {
            var selected = new HashSet<string>(
                (rules.SelectedTags ?? Array.Empty<string>())
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            var selectedMatches = productTags.Where(selected.Contains).ToArray();
            // Otherwise, an untagged product depends on IncludeProductsWithoutTags, and a tagged
            // product needs at least one selected tag. For example, tags ["A", "B"] with selection
            // ["b"] give matches ["B"].
            tagOk = productTags.Length == 0
                ? rules.IncludeProductsWithoutTags
                : selectedMatches.Length > 0;
            matchedTags = selectedMatches;
        }

        // Unrecognised policy values are allowed. RequireCompleteByColor also demands at least one
        // photo, even when no colour is reported missing.
        var photoOk = rules.PhotoPolicy switch
        {
            PublicationPhotoPolicy.AllowMissing => true,
            PublicationPhotoPolicy.RequireAnyPhoto => photoCount > 0,
            PublicationPhotoPolicy.RequireCompleteByColor => photoCount > 0 && missingPhotoColors == 0,
            _ => true
        };

        var reasons = new List<string>();
        if (!categoryMatches) reasons.Add("Categoria não selecionada para publicação.");
        // The message tells apart a product that has no tags from one whose tags were not
        // selected.
        if (!tagOk) reasons.Add(productTags.Length == 0
            ? "Produto sem etiqueta e a publicação sem etiqueta está desativada."
            : "Etiqueta não selecionada para publicação.");
        if (!photoOk) reasons.Add(rules.PhotoPolicy == PublicationPhotoPolicy.RequireCompleteByColor
            ? "Fotografias incompletas para uma ou mais cores."
            : "Produto sem fotografia.");

        return new PublicationDecision(
            IsEligible: categoryMatches && tagOk && photoOk,
            categoryMatches,
            tagOk,
            photoOk,
            matchedTags,
            reasons);
    }
}
