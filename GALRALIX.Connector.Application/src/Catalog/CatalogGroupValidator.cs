/*
 * Runs independent checks over one grouped parent and its variants, adding one issue per failed
 * rule instead of stopping at the first. An empty list means no rule failed. The checks cover
 * naming, gender, family, unique SKUs, the Variable-only color and size rules, and conflicting
 * brands or web names across the source lines. Issues appear in the order the checks run, with
 * messages in Portuguese.
 */
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Catalog;

/// <summary>
/// Collects the problems in a grouped product. Issues with IsBlocking true block publishing,
/// and the others are warnings.
/// </summary>
public static class CatalogGroupValidator
{
    public static IReadOnlyList<CatalogValidationIssue> Validate(CatalogParent parent)
    {
        // A null parent throws ArgumentNullException before any check runs.
        ArgumentNullException.ThrowIfNull(parent);
        var issues = new List<CatalogValidationIssue>();

        // Because of the else-if, a parent with a blank name reports only missing-name and never
        // the web-name warning as well.
        if (string.IsNullOrWhiteSpace(parent.Name))
        {
            issues.Add(new CatalogValidationIssue(
                "missing-name",
                "O artigo não tem nome interno nem 'Descrição para site' no PHC.",
                IsBlocking: true));
        }
        else if (parent.HasMissingWebName || parent.SourceWebNames.Count == 0)
        {
            // This is a warning only. The message distinguishes a parent with no collected web
            // names, where the internal name is used, from one where only some lines lack it.
            issues.Add(new CatalogValidationIssue(
                "missing-web-name",
                parent.SourceWebNames.Count == 0
                    ? "A 'Descrição para site' está vazia no PHC; será usado o nome interno do artigo."
                    : "A 'Descrição para site' está vazia em algumas linhas; será usado o nome para site disponível no artigo.",
                IsBlocking: false));
        }

        // The gender must equal "HOMEM" after trimming, ignoring case, so "homem " passes. A null
        // gender yields null here and is blocked.
        if (!string.Equals(parent.Gender?.Trim(), "HOMEM", StringComparison.OrdinalIgnoreCase))
        {
            issues.Add(new CatalogValidationIssue(
                "invalid-gender",
                "O produto não pertence ao género Homem.",
                IsBlocking: true));
        }

        if (string.IsNullOrWhiteSpace(parent.Family))
        {
            issues.Add(new CatalogValidationIssue(
                "missing-family",
                "O produto não tem Família; falta a categoria principal no WooCommerce.",
                IsBlocking: true));
        }

        // SKUs are grouped after trimming and ignoring case, so "AB1" and "ab1 " count as
        // duplicates. Only the first duplicated SKU is named in the message.
        var duplicatedSku = parent.Variants.GroupBy(x => x.Sku.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(x => x.Count() > 1);
        if (duplicatedSku is not null)
        {
            issues.Add(new CatalogValidationIssue(
                "duplicate-sku",
                $"O SKU de variação '{duplicatedSku.Key}' aparece mais do que uma vez no grupo.",
                IsBlocking: true));
        }

        if (parent.Kind == CatalogProductKind.Variable)
        {
            // The separator character keeps pairs apart: color "A" with size "BC" and color "AB"
            // with size "C" get different keys. It only works while that character does not occur
            // in the values.
            var duplicatedAttribute = parent.Variants
                .GroupBy(x => x.Color.Trim().ToUpperInvariant() + "\u001F" + x.Size.Trim().ToUpperInvariant(), StringComparer.Ordinal)
                .FirstOrDefault(x => x.Count() > 1);
            if (duplicatedAttribute is not null)
            {
                issues.Add(new CatalogValidationIssue(
                    "duplicate-color-size",
                    "Existem duas variações com a mesma combinação de Cor e Tamanho.",
                    IsBlocking: true));
            }

            // A single variant with no color or size passes. Two such variants raise this issue
            // and also duplicate-color-size, because both share the key made of the separator
            // alone.
            if (parent.Variants.Count > 1 && parent.Variants.All(x => string.IsNullOrWhiteSpace(x.Color) && string.IsNullOrWhiteSpace(x.Size)))
            {
                issues.Add(new CatalogValidationIssue(
                    "missing-variation-axis",
                    "O produto variável tem várias linhas de stock mas não tem Cor nem Tamanho para as distinguir.",
                    IsBlocking: true));
            }
        }

        // Blank brands are ignored and case is not compared, so this fires only when at least two
        // different non-blank brands exist. The same rule applies to web names below.
        if (parent.SourceBrands.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any())
        {
            issues.Add(new CatalogValidationIssue(
                "conflicting-brand",
                "As linhas agrupadas têm marcas diferentes no PHC.",
                IsBlocking: true));
        }

        if (parent.SourceWebNames.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any())
        {
            issues.Add(new CatalogValidationIssue(
                "conflicting-name",
                "As linhas agrupadas têm 'Descrição para site' diferentes no PHC.",
                IsBlocking: true));
        }

        return issues;
    }
}
