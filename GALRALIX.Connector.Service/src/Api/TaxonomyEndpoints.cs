/*
 * Lists product families with their category mapping, and saves per-family category mappings and
 * per-product tag lists. The GET route joins the families from ICatalogStore with the mappings
 * from ITaxonomyStore by PhcFamily, ignoring case. Families without a mapping still appear, with a
 * null path and ignore set to false. Each write route checks and normalizes its input, makes a
 * single store call, and requires an antiforgery token.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Service.Api;

public static class TaxonomyEndpoints
{
    public static IEndpointRouteBuilder MapTaxonomyEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/taxonomies/categories", async (ICatalogStore catalog, ITaxonomyStore store, CancellationToken ct) =>
        {
            var families = await catalog.ListFamiliesAsync(ct);
            var mappings = await store.ListCategoriesAsync(ct);
            // ToDictionary throws on a duplicate key, so stored mappings must not contain two
            // families that differ only in case, such as "Tools" and "TOOLS".
            var byFamily = mappings.ToDictionary(x => x.PhcFamily, StringComparer.OrdinalIgnoreCase);
            return Results.Ok(families.Select(x =>
            {
                // When no mapping exists, map stays null, which the null-conditional reads below
                // rely on.
                byFamily.TryGetValue(x.PhcFamily, out var map);
                return new
                {
                    family = x.PhcFamily,
                    count = x.ProductCount,
                    subFamilies = x.SubFamilies.Select(sf => new { name = sf.SubFamily, count = sf.ProductCount }).ToArray(),
                    wooPath = map?.WooCategoryPath,
                    ignore = map?.Ignore ?? false
                };
            }));
        });

        // The catch-all `{*phcFamily}` parameter lets family names contain slashes.
        endpoints.MapPost("/api/taxonomies/categories/{*phcFamily}", async (
            string phcFamily,
            CategoryMappingRequest request,
            ITaxonomyStore store,
            CancellationToken ct) =>
        {
            var family = phcFamily.Trim();
            // The family is trimmed before its length is checked. For example, "   " becomes ""
            // and gets a 400.
            if (family.Length is 0 or > 160)
            {
                return Results.BadRequest(new { error = "Família PHC inválida." });
            }
            var path = request.WooCategoryPath?.Trim();
            // A category path is required unless Ignore is set. An ignored family is stored with a
            // null path even if a path was sent.
            if (!request.Ignore && string.IsNullOrWhiteSpace(path))
            {
                return Results.BadRequest(new { error = "Indique uma categoria WooCommerce ou marque Ignorar." });
            }
            await store.UpsertCategoryAsync(new TaxonomyMapping(family, request.Ignore ? null : path, request.Ignore, DateTimeOffset.UtcNow), ct);
            return Results.Ok(new { saved = true });
        }).ValidateAntiforgery();

        endpoints.MapPut("/api/taxonomies/tags/{*parentKey}", async (
            string parentKey,
            TagAssignmentRequest request,
            ITaxonomyStore store,
            CancellationToken ct) =>
        {
            // Unlike the family name, parentKey is not trimmed; it is only checked for blankness
            // and a length of at most 200.
            if (string.IsNullOrWhiteSpace(parentKey) || parentKey.Length > 200)
            {
                return Results.BadRequest(new { error = "Produto inválido." });
            }
            // For example, [" a ", "A", "", null, "b"] becomes ["a", "b"]: null and blank entries
            // drop out, tags longer than 120 characters are skipped, and the first spelling of a
            // case-insensitive duplicate wins. The cap of 50 applies after duplicates are removed.
            var tags = (request.Tags ?? Array.Empty<string>())
                .Select(x => x?.Trim() ?? string.Empty)
                .Where(x => x.Length is > 0 and <= 120)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToArray();
            await store.SetTagsAsync(parentKey, tags, ct);
            // The normalized tag list is returned so the client sees exactly what was stored.
            return Results.Ok(new { saved = true, tags });
        }).ValidateAntiforgery();

        return endpoints;
    }
}
