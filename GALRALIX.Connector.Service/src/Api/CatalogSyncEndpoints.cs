/*
 * Exposes one POST endpoint that runs a pilot catalog sync for up to five parent keys through the
 * coordinator. Bad input maps to 400, a declined run to 409 and unexpected errors to a logged 500.
 */
using System;
using System.Threading;
using GALRALIX.Connector.Service.HostedServices;
using GALRALIX.Connector.Service.Logging;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace GALRALIX.Connector.Service.Api;

public static class CatalogSyncEndpoints
{
    public static IEndpointRouteBuilder MapCatalogSyncEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Besides the checks in the handler, requests must pass antiforgery validation, attached
        // by the ValidateAntiforgery call on this mapping.
        endpoints.MapPost("/api/catalog-sync/pilot/run", async (CatalogPilotSyncRequest request,
            CatalogAutoSyncCoordinator coordinator, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            try
            {
                if (request.ParentKeys is null || request.ParentKeys.Count == 0)
                    return Results.BadRequest(new { message = "Selecione pelo menos um produto." });
                if (request.ParentKeys.Count > 5)
                    return Results.BadRequest(new
                    {
                        message = "O piloto permite no máximo 5 produtos por execução."
                    });
                // When the coordinator does not accept the run, the endpoint answers 409 with a
                // message that another read or sync is running.
                var (accepted, result) = await coordinator.TryPilotAsync(request.ParentKeys, ct);
                if (!accepted) return Results.Conflict(new { message = "Já existe uma leitura ou sincronização em execução." });
                return Results.Ok(result);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded from the catch, so it propagates. Other errors are
                // logged in full, while the client gets only the sanitized message.
                var logger = loggerFactory.CreateLogger("CatalogPilotSync");
                logger.LogError(ex, "Piloto de sincronização real falhou.");
                return Results.Json(new { message = SensitiveDataRedactor.Sanitize(ex.Message) }, statusCode: StatusCodes.Status500InternalServerError);
            }
        }).ValidateAntiforgery();
        return endpoints;
    }
}
