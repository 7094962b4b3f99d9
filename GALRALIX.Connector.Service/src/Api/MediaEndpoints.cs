/*
 * Maps the HTTP API for product images, which are grouped per parent key and color: serving a
 * stored WebP file, uploading, reordering, choosing the primary image, moving an image to another
 * color, deleting, syncing, importing and switching the product's media ownership state. Most
 * write routes read all assignments of the parent from IMediaStore, rebuild one color's list in
 * memory and pass the whole list to ReplaceAssignmentsAsync, so sort order and primary flag are
 * rewritten together. Upload, sync and import delegate to injected services. Every route except
 * the GET requires an antiforgery token.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Media;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Service.Logging;

namespace GALRALIX.Connector.Service.Api;

public static class MediaEndpoints
{
    /// <summary>
    /// Registers all routes on the given builder and returns that same builder so calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapMediaEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/media/assets/{assetId}", async (
            string assetId,
            IMediaStore store,
            CancellationToken ct) =>
        {
            var asset = await store.FindAssetAsync(assetId, ct);
            // A 404 is returned both when no asset record exists and when its file is gone from
            // disk; the content type is always image/webp, whatever MimeType the asset records.
            return asset is null || !File.Exists(asset.WebPath)
                ? Results.NotFound()
                : Results.File(asset.WebPath, "image/webp");
        });

        endpoints.MapPost("/api/media/{parentKey}/{color}/upload", async (
            string parentKey,
            string color,
            HttpRequest request,
            MediaUploadService uploader,
            CancellationToken ct) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "Envie uma imagem em multipart/form-data." });

            var form = await request.ReadFormAsync(ct);
            // Accepts 1 to 20 files per request; an empty form or 21 files gets a 400.
            if (form.Files.Count is > 20 or 0)
                return Results.BadRequest(new { error = "Selecione entre 1 e 20 imagens." });

            var saved = new List<object>();
            // Files are saved one after another, so if a later file throws InvalidDataException
            // the earlier ones are already stored, yet the 400 response names only the failing
            // file and lists none of those saved.
            foreach (var file in form.Files)
            {
                await using var stream = file.OpenReadStream();
                try
                {
                    var asset = await uploader.SaveAsync(parentKey, color, stream, file.FileName, file.ContentType, ct);
                    saved.Add(new { asset.Id, asset.MimeType, asset.Width, asset.Height, asset.Bytes });
                }
                catch (InvalidDataException error)
                {
                    // Path.GetFileName drops any directory part of the client-supplied name before
                    // it is echoed back.
                    return Results.BadRequest(new { error = error.Message, fileName = Path.GetFileName(file.FileName) });
                }
            }

            return Results.Ok(new { assets = saved });
        }).ValidateAntiforgery();

        endpoints.MapPut("/api/media/{parentKey}/{color}/order", async (
            string parentKey,
            string color,
            MediaOrderRequest request,
            IMediaStore store,
            CancellationToken ct) =>
        {
            // Only this color's assignments are kept, keyed by asset id without regard to case, so
            // the request check below can look ids up directly.
            var current = (await store.ListAssignmentsAsync(parentKey, ct))
                .Where(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(x => x.AssetId, StringComparer.OrdinalIgnoreCase);

            // The request must be an exact permutation of the current ids. With current {a,b,c},
            // [c,a,b] passes, [a,a,b] fails because its distinct count is 2, not 3, and [a,b,d]
            // fails because d is unknown.
            if (request.AssetIds is null
                || request.AssetIds.Count != current.Count
                || request.AssetIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != current.Count
                || request.AssetIds.Any(x => !current.ContainsKey(x)))
            {
                return Results.BadRequest(new { error = "A ordem enviada não corresponde às imagens atuais desta cor." });
            }

            // Reordering never moves the primary flag; the first requested id becomes primary only
            // when no current assignment is flagged.
            var primary = current.Values.FirstOrDefault(x => x.IsPrimary)?.AssetId
                ?? request.AssetIds.FirstOrDefault();
            // Each asset's new SortOrder is its index in the request, so [c,a,b] gives c=0, a=1,
            // b=2.
            var ordered = request.AssetIds
                .Select((id, i) => new MediaAssignment(parentKey, color, id, i,
                    string.Equals(id, primary, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            await store.ReplaceAssignmentsAsync(parentKey, color, ordered, ct);
            return Results.Ok(new { ok = true });
        }).ValidateAntiforgery();

        endpoints.MapPut("/api/media/{parentKey}/{color}/primary/{assetId}", async (
            string parentKey,
            string color,
            string assetId,
            IMediaStore store,
            CancellationToken ct) =>
        {
            // Keeps the existing order and rewrites every assignment of the color so that exactly
            // the named asset is flagged primary and all others are cleared.
            var current = (await store.ListAssignmentsAsync(parentKey, ct))
                .Where(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.SortOrder)
                .ToArray();

            if (!current.Any(x => string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase)))
                return Results.NotFound(new { error = "Imagem não associada a esta cor." });

            await store.ReplaceAssignmentsAsync(
                parentKey,
                color,
                current.Select(x => x with
                {
                    IsPrimary = string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase),
                }).ToArray(),
                ct);

            return Results.Ok(new { ok = true });
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/media/{parentKey}/ownership", async (
            string parentKey,
            MediaOwnershipRequest request,
            ICatalogStore catalog,
            IMediaStore store,
            CancellationToken ct) =>
        {
            // Parsing is case-insensitive. A number that names no state and NotAnalyzed are
            // rejected here, so only Imported or Managed can be set.
            if (!Enum.TryParse<Domain.Catalog.MediaOwnershipState>(request.State, true, out var state)
                || !Enum.IsDefined(state)
                || state == Domain.Catalog.MediaOwnershipState.NotAnalyzed)
            {
                return Results.BadRequest(new { error = "Estado permitido: Imported ou Managed." });
            }

            // Managed is allowed only when the product exists, no assignment is still in the
            // Unclassified color, and each distinct variant color has a primary image; Imported is
            // stored with no such checks.
            if (state == Domain.Catalog.MediaOwnershipState.Managed)
            {
                var product = await catalog.GetProductAsync(parentKey, ct);
                if (product is null) return Results.NotFound(new { error = "Produto não encontrado." });

                var assignments = await store.ListAssignmentsAsync(parentKey, ct);
                if (assignments.Any(x => string.Equals(x.Color, "Unclassified", StringComparison.OrdinalIgnoreCase)))
                    return Results.BadRequest(new { error = "Classifique primeiro todas as imagens importadas por cor." });
                // Variant colors are trimmed and blank ones become "Sem cor", then de-duplicated
                // ignoring case. Variants "Red", " red " and "" give Red and Sem cor; if only Red
                // has a primary, the error lists Sem cor.
                var missing = product.Variants
                    .Select(x => string.IsNullOrWhiteSpace(x.Color) ? "Sem cor" : x.Color.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                    .Where(color => !assignments.Any(x => x.IsPrimary && string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                if (missing.Length > 0)
                    return Results.BadRequest(new { error = "Falta fotografia principal nas cores: " + string.Join(", ", missing) + "." });
            }

            await catalog.SetMediaStateAsync(parentKey, state, ct);
            return Results.Ok(new { ok = true, state = state.ToString() });
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/media/{parentKey}/classify", async (
            string parentKey,
            MediaClassifyRequest request,
            ICatalogStore catalog,
            IMediaStore store,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.AssetId) || string.IsNullOrWhiteSpace(request.Color))
                return Results.BadRequest(new { error = "Indique a imagem e a cor de destino." });

            var product = await catalog.GetProductAsync(parentKey, ct);
            if (product is null) return Results.NotFound(new { error = "Produto não encontrado." });

            // Uses the same color normalization as the ownership check, so a destination must
            // match a variant color after trimming.
            var colors = product.Variants
                .Select(x => string.IsNullOrWhiteSpace(x.Color) ? "Sem cor" : x.Color.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The stored color takes the product's own spelling, not the casing sent in the
            // request.
            var destination = colors.FirstOrDefault(x => string.Equals(x, request.Color.Trim(), StringComparison.OrdinalIgnoreCase));
            if (destination is null)
                return Results.BadRequest(new { error = "A cor de destino não pertence a este produto." });

            var all = await store.ListAssignmentsAsync(parentKey, ct);
            // The asset is searched across all colors of the parent; the first matching assignment
            // decides the source color.
            var source = all.FirstOrDefault(x => string.Equals(x.AssetId, request.AssetId, StringComparison.OrdinalIgnoreCase));
            if (source is null)
                return Results.NotFound(new { error = "Imagem não associada ao produto." });
            // Moving an image to the color it is already in changes nothing and still returns 200.
            if (string.Equals(source.Color, destination, StringComparison.OrdinalIgnoreCase))
                return Results.Ok(new { ok = true, color = destination });

            // The source color loses the moved asset and is renumbered from 0. With [a0 primary,
            // b1, c2], moving a leaves [b0, c1], and the step below then makes b primary.
            var sourceRemaining = all
                .Where(x => string.Equals(x.Color, source.Color, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(x.AssetId, request.AssetId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.SortOrder)
                .Select((x, i) => x with { SortOrder = i })
                .ToArray();
            if (sourceRemaining.Length > 0 && !sourceRemaining.Any(x => x.IsPrimary))
                sourceRemaining[0] = sourceRemaining[0] with { IsPrimary = true };

            var destinationCurrent = all
                .Where(x => string.Equals(x.Color, destination, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.SortOrder)
                .ToList();
            // The moved asset is appended with SortOrder equal to the old count and becomes
            // primary only if the destination had none; existing destination entries keep their
            // sort orders.
            destinationCurrent.Add(new MediaAssignment(
                parentKey,
                destination,
                source.AssetId,
                destinationCurrent.Count,
                !destinationCurrent.Any(x => x.IsPrimary)));

            // The source color is rewritten first, then the destination, each with its own call.
            await store.ReplaceAssignmentsAsync(parentKey, source.Color, sourceRemaining, ct);
            await store.ReplaceAssignmentsAsync(parentKey, destination, destinationCurrent, ct);
            return Results.Ok(new { ok = true, color = destination });
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/media/{parentKey}/sync", async (
            string parentKey,
            MediaSyncService sync,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            try
            {
                // Whatever SyncAsync returns is sent unchanged as the 200 body.
                return Results.Ok(await sync.SyncAsync(parentKey, ct));
            }
            catch (Exception error)
            {
                var logger = loggerFactory.CreateLogger("MediaSync");
                logger.LogError(error, "Sincronização de fotografias falhou para {ParentKey}.", parentKey);
                // InvalidOperationException, InvalidDataException and FileNotFoundException map to
                // 400, HttpRequestException to 502, anything else to 500.
                var status = error is InvalidOperationException or InvalidDataException or FileNotFoundException
                    ? StatusCodes.Status400BadRequest
                    : error is HttpRequestException
                        ? StatusCodes.Status502BadGateway
                        : StatusCodes.Status500InternalServerError;
                // The message is passed through SensitiveDataRedactor.Sanitize before it reaches
                // the client; the full exception goes only to the log.
                return Results.Json(
                    new { error = SensitiveDataRedactor.Sanitize(error.Message) },
                    statusCode: status);
            }
        }).ValidateAntiforgery();

        // There is no catch here, so exceptions from the importer reach the host's own error
        // handling.
        endpoints.MapPost("/api/media/{parentKey}/import-existing", async (
            string parentKey,
            ExistingMediaImportService importer,
            CancellationToken ct) => Results.Ok(await importer.ImportExistingAsync(parentKey, ct)))
            .ValidateAntiforgery();

        endpoints.MapDelete("/api/media/{parentKey}/{color}/{assetId}", async (
            string parentKey,
            string color,
            string assetId,
            IMediaStore store,
            CancellationToken ct) =>
        {
            var current = (await store.ListAssignmentsAsync(parentKey, ct))
                .Where(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.SortOrder)
                .ToArray();
            if (!current.Any(x => string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase)))
                return Results.NotFound(new { error = "Imagem não associada a esta cor." });

            // After removal the remaining images are renumbered from 0. With [a0, b1 primary, c2],
            // deleting b leaves [a0, c1] and the next step makes a primary.
            var remaining = current
                .Where(x => !string.Equals(x.AssetId, assetId, StringComparison.OrdinalIgnoreCase))
                .Select((x, i) => x with { SortOrder = i })
                .ToArray();
            // The first remaining image is promoted only if the deleted one was the primary;
            // deleting the last image writes an empty list for the color.
            if (remaining.Length > 0 && !remaining.Any(x => x.IsPrimary))
                remaining[0] = remaining[0] with { IsPrimary = true };

            await store.ReplaceAssignmentsAsync(parentKey, color, remaining, ct);
            return Results.Ok(new { ok = true });
        }).ValidateAntiforgery();

        return endpoints;
    }
}
