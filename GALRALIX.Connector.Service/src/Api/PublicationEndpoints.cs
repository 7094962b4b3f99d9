/*
 * Maps the publication-rule routes: a GET for the current state, a POST that previews a rule set
 * without saving it, and a POST that saves the rules and returns them with a preview. Both POSTs
 * require antiforgery validation.
 */
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;

namespace GALRALIX.Connector.Service.Api;

/// <summary>
/// Endpoints da publicação seletiva — regras de categoria e ponto de situação.
/// As mutações passam pelo middleware antiforgery.
/// </summary>
public static class PublicationEndpoints
{
    public static IEndpointRouteBuilder MapPublicationEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/publication/state", async (PublicationRulesService service, CancellationToken ct) =>
            Results.Ok(await service.GetStateAsync(ct)));

        endpoints.MapPost("/api/publication/preview", async (PublicationRules rules, PublicationRulesService service, CancellationToken ct) =>
            Results.Ok(await service.PreviewAsync(rules, ct)))
            .ValidateAntiforgery();

        endpoints.MapPost("/api/publication/rules", async (PublicationRules rules, PublicationRulesService service, CancellationToken ct) =>
        {
            var saved = await service.SaveAsync(rules, ct);
            // The preview is computed from the rules that SaveAsync returned, not from the request
            // body, so the response describes what was stored.
            var preview = await service.PreviewAsync(saved, ct);
            return Results.Ok(new { rules = saved, preview });
        }).ValidateAntiforgery();

        return endpoints;
    }
}
