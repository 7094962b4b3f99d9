/*
 * Maps the commercial license routes onto CommercialLicenseService: a status read, plus recovery,
 * request creation and activation as POST routes that chain ValidateAntiforgery. Each POST handler
 * turns a fixed set of exception types into a 400 with a Portuguese message, and any other
 * exception propagates to the host.
 */
using GALRALIX.Connector.Service.Licensing;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GALRALIX.Connector.Service.Api;

public static class LicenseEndpoints
{
    /// <summary>
    /// These records bind the JSON request bodies of the three POST routes.
    /// </summary>
    public sealed record RequestInput(string StoreUrl);
    public sealed record ActivateInput(string License);
    public sealed record RecoveryInput(bool ConfirmNewInstallation);

    public static IEndpointRouteBuilder MapLicenseEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The service task is returned directly, so its result becomes the response body.
        endpoints.MapGet("/api/license/status", (
            CommercialLicenseService service,
            CancellationToken ct) => service.StatusAsync(ct));
        endpoints.MapPost("/api/license/recover", async (
            RecoveryInput input,
            CommercialLicenseService service,
            CancellationToken ct) =>
            {
                // Recovery goes ahead only with an explicit true, so an omitted or false flag is
                // rejected before the service is called.
                if (!input.ConfirmNewInstallation)
                    return Results.BadRequest(new { message = "Confirme a criação de uma nova identificação de instalação." });
                try
                {
                    await service.RecoverAsync(ct);
                    return Results.Ok(new { recovered = true });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                {
                    return Results.BadRequest(new { message = "Não foi possível recuperar a ativação. Verifique as permissões da instalação." });
                }
            }).ValidateAntiforgery();
        endpoints.MapPost("/api/license/request", async (
            RequestInput input,
            CommercialLicenseService service,
            CancellationToken ct) =>
        {
            // A bad URL, corrupt stored data or file access failure all map to the same generic
            // message. It points the user to recovery after moving to a new computer.
            try { return Results.Ok(await service.CreateRequestAsync(input.StoreUrl, ct)); }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or InvalidDataException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException or ArgumentException)
            { return Results.BadRequest(new { message = "Não foi possível criar o pedido. Verifique o endereço HTTPS e, se mudou de computador, use Recuperar ativação." }); }
        }).ValidateAntiforgery();
        endpoints.MapPost("/api/license/activate", async (
            ActivateInput input,
            CommercialLicenseService service,
            CancellationToken ct) =>
        {
            try { return Results.Ok(await service.ActivateAsync(input.License, ct)); }
            catch (InvalidDataException ex) { return Results.BadRequest(new { message = ex.Message }); }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException or ArgumentException)
            { return Results.BadRequest(new { message = "Não foi possível guardar a ativação. Contacte o suporte ou use Recuperar ativação após mudar de computador." }); }
        }).ValidateAntiforgery();
        return endpoints;
    }
}
