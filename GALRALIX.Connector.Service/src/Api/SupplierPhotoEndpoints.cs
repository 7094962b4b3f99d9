/*
 * Registers the supplier photo routes: reading and saving settings, searching supplier pages,
 * streaming a preview image for a search candidate, and importing chosen photos. Every route hands
 * its work to SupplierPhotoService. The state-changing POST routes demand a valid antiforgery
 * token; the preview GET does not. All routes except the settings GET run through Run, which turns
 * a fixed set of expected exceptions into a JSON error body with status 400 or 502. Exception
 * messages and per-item import errors pass through SensitiveDataRedactor.Sanitize before they are
 * returned.
 */
using GALRALIX.Connector.Application.Media.Suppliers;
using GALRALIX.Connector.Service.Logging;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Primitives;
using System.Text.RegularExpressions;

namespace GALRALIX.Connector.Service.Api;

public static class SupplierPhotoEndpoints
{
    public static IEndpointRouteBuilder MapSupplierPhotoEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // This route is not wrapped in Run, so an exception from GetSettingsAsync is not turned
        // into a JSON error here.
        endpoints.MapGet("/api/media/suppliers/settings", async (
            SupplierPhotoService service,
            CancellationToken ct) => Results.Ok(await service.GetSettingsAsync(ct)));

        endpoints.MapPost("/api/media/suppliers/settings", async (
            SupplierSettings request,
            SupplierPhotoService service,
            CancellationToken ct) => await Run(async () =>
            {
                await service.SaveSettingsAsync(request, ct);
                return Results.Ok(new { saved = true });
            })).ValidateAntiforgery();

        endpoints.MapPost("/api/media/suppliers/search", async (
            SupplierSearchRequest request,
            SupplierPhotoService service,
            CancellationToken ct) => await Run(async () =>
                Results.Ok(await service.SearchAsync(request, ct)))).ValidateAntiforgery();

        // Both route segments bind as plain strings, and the service decides whether they name a
        // real candidate. A failure it raises as one of Run's caught types becomes a 400.
        endpoints.MapGet("/api/media/suppliers/preview/{sessionId}/{candidateId}", async (
            string sessionId,
            string candidateId,
            SupplierPhotoService service,
            HttpResponse response,
            CancellationToken ct) => await Run(async () =>
            {
                var preview = await service.PreviewAsync(sessionId, candidateId, ct);
                // The headers must be set before the file result is written. The image may be
                // cached privately for 300 seconds, and nosniff keeps the browser on the
                // ContentType the service chose.
                response.Headers.CacheControl = "private, max-age=300";
                response.Headers.XContentTypeOptions = "nosniff";
                return Results.File(preview.Bytes, preview.ContentType);
            }));

        endpoints.MapPost("/api/media/suppliers/import", async (
            SupplierImportRequest request,
            SupplierPhotoService service,
            CancellationToken ct) => await Run(async () =>
            {
                var result = await service.ImportAsync(request, ct);
                // Each item is copied with `with`, and only its Error is replaced by the sanitized
                // text. A null Error stays null, so successful items come back unchanged.
                return Results.Ok(new SupplierImportResult(
                    result.Items.Select(x => x with { Error = x.Error is null ? null : SensitiveDataRedactor.Sanitize(x.Error) }).ToArray()));
            })).ValidateAntiforgery();

        return endpoints;
    }

    /// <summary>
    /// Wraps a handler so that expected failures become a JSON `{ error }` response. Any exception
    /// type not listed in the filter still propagates.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or HttpRequestException or UriFormatException or RegexMatchTimeoutException)
        {
            // A regex timeout gets a fixed user message instead of its exception text. Every other
            // caught exception's message is sanitized first.
            var message = ex is RegexMatchTimeoutException
                ? "A página do fornecedor não pôde ser analisada. Experimente o link direto do produto."
                : SensitiveDataRedactor.Sanitize(ex.Message);
            // HttpRequestException, such as a supplier site that cannot be reached, maps to 502.
            // For example, an InvalidDataException or UriFormatException maps to 400.
            return Results.Json(new { error = message }, statusCode: ex is HttpRequestException ? 502 : 400);
        }
    }
}
