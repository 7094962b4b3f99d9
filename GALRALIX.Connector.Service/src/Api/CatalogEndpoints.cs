/*
 * Serves the catalog read endpoints. Each one binds query-string values, bounds them and calls the
 * injected catalog store with the request cancellation token. The product detail route then merges
 * the product with its media assignments and taxonomy tags.
 */
using System;
using System.Threading;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GALRALIX.Connector.Service.Api;

public static class CatalogEndpoints
{
    public static IEndpointRouteBuilder MapCatalogEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/catalog/products", async (string? q, bool? missingPhotos, int? limit, int? offset, ICatalogStore store, CancellationToken ct) =>
        {
            if (q?.Length > 120) return Results.BadRequest(new { message = "A pesquisa não pode exceder 120 caracteres." });
            // A missing limit becomes 50, 500 is cut to 200 and 0 rises to 1. Negative offsets
            // become 0, and a null missingPhotos counts as false.
            var results = await store.SearchProductsAsync(q, missingPhotos == true, Math.Clamp(limit ?? 50, 1, 200), Math.Max(0, offset ?? 0), ct);
            return Results.Ok(results);
        });
        endpoints.MapGet("/api/catalog/products/search", async (string? q, string? brand, string? family, string? subFamily,
            string? kind, string? tag, string? photos, string? stock, int? limit, int? offset, ICatalogStore store,
            CancellationToken ct) =>
        {
            if (q?.Length > 120) return Results.BadRequest(new { message = "A pesquisa não pode exceder 120 caracteres." });
            // The same 120-character cap applies as above, but the page size defaults to 100 and
            // the text filters pass through as given.
            var query = new CatalogProductSearchQuery(q, brand, family, subFamily, kind, tag, photos, stock,
                Math.Clamp(limit ?? 100, 1, 200), Math.Max(0, offset ?? 0));
            return Results.Ok(await store.SearchProductsFilteredAsync(query, ct));
        });
        endpoints.MapGet("/api/catalog/products/filters", async (ICatalogStore store, CancellationToken ct) =>
            Results.Ok(await store.GetProductFilterOptionsAsync(ct)));
        // The catch-all parameter lets keys that contain slashes match, such as "A/B", while the
        // literal search and filters routes above take precedence over it.
        endpoints.MapGet("/api/catalog/products/{*parentKey}", async (
            string parentKey, ICatalogStore store, IMediaStore media, ITaxonomyStore taxonomy, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(parentKey) || parentKey.Length > 200) return Results.BadRequest(new { message = "Produto inválido." });
            var product = await store.GetProductAsync(parentKey, ct);
            // The not-found response returns before media and tags are queried, so those lookups
            // run only for existing products.
            if (product is null) return Results.NotFound(new { message = "Produto não encontrado." });
            var assignments = await media.ListAssignmentsAsync(parentKey, ct);
            var tags = await taxonomy.GetTagsAsync(parentKey, ct);
            return Results.Ok(new { product, photos = assignments, tags });
        });
        return endpoints;
    }
}
