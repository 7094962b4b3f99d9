/*
 * Turns a grouped product into an enriched record. It runs the group validator and keeps its
 * issues, and builds a one- or two-level category path from family and subfamily. It uses the
 * trimmed season year as the only tag. It collects colour, size, material and care values as
 * attributes, mapping each through an alias read from the taxonomy store. EnrichAsync makes one
 * awaited store lookup per distinct attribute value, one after another. PersistTagsAsync only
 * passes tags on to the same store.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Catalog;

// Enriquece um produto agrupado: valida o grupo, monta o caminho de categoria,
// as etiquetas e os atributos normalizados a partir das variantes.
public sealed class CatalogTaxonomyEnricher
{
    private readonly ITaxonomyStore _store;

    public CatalogTaxonomyEnricher(ITaxonomyStore store)
    {
        _store = store;
    }

    public async Task<CatalogEnrichedParent> EnrichAsync(
        CatalogParent parent,
        bool syncCategories,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(parent);

        // Validation issues are collected but never stop enrichment, so a record is still built
        // for an invalid group.
        var issues = CatalogGroupValidator.Validate(parent).ToList();
        IReadOnlyList<string> categoryPath = Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(parent.Family))
        {
            categoryPath = new[] { parent.Family.Trim() };
            // A subfamily is added only if the family is set and the subfamily is neither blank
            // nor a placeholder. For example, " Vestidos " with "Longo" gives ["Vestidos",
            // "Longo"], and a placeholder subfamily leaves ["Vestidos"].
            if (!string.IsNullOrWhiteSpace(parent.SubFamily) &&
                !CatalogCategoryNormalizer.IsPlaceholder(parent.SubFamily))
            {
                categoryPath = new[] { parent.Family.Trim(), parent.SubFamily.Trim() };
            }
        }

        IReadOnlyList<string> tags = string.IsNullOrWhiteSpace(parent.SeasonYear)
            ? Array.Empty<string>()
            : new[] { parent.SeasonYear.Trim() };

        var attributes = new List<CatalogAttribute>();
        // The order of these calls fixes the order of attributes in the result: Cor, Tamanho,
        // Material, Cuidados. An attribute with no usable value is left out.
        await AddAttributeAsync(
            attributes,
            "Cor",
            parent.Variants.Select(x => x.Color),
            isVariation: true,
            ct);
        await AddAttributeAsync(
            attributes,
            "Tamanho",
            parent.Variants.Select(x => x.Size),
            isVariation: true,
            ct);
        await AddAttributeAsync(
            attributes,
            "Material",
            new[] { parent.Material },
            isVariation: false,
            ct);
        await AddAttributeAsync(
            attributes,
            "Cuidados",
            new[] { parent.CareInstructions },
            isVariation: false,
            ct);

        return new CatalogEnrichedParent(
            parent,
            categoryPath,
            tags,
            attributes,
            issues);
    }

    public Task PersistTagsAsync(
        string parentKey,
        IReadOnlyList<string> tags,
        CancellationToken ct)
    {
        return _store.SetTagsAsync(parentKey, tags, ct);
    }

    private async Task AddAttributeAsync(
        List<CatalogAttribute> target,
        string name,
        IEnumerable<string?> rawValues,
        bool isVariation,
        CancellationToken ct)
    {
        var result = new List<string>();
        // Blank values are dropped, and the rest are trimmed and deduplicated ignoring case before
        // the lookup, so "Azul" and " azul " cost a single store call.
        foreach (var raw in rawValues
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Select(x => x!.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var alias = await _store.GetAttributeAliasAsync(name, raw, ct);
            var normalized = string.IsNullOrWhiteSpace(alias) ? raw : alias.Trim();
            // A second dedupe is needed after aliasing, because two different raw values may
            // resolve to the same alias.
            if (!result.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(normalized);
            }
        }

        if (result.Count > 0)
        {
            // Values are sorted ignoring case so the output does not depend on variant order.
            // Every attribute is marked visible.
            target.Add(new CatalogAttribute(
                name,
                result.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
                isVariation,
                IsVisible: true));
        }
    }
}
