// Part of the shop stand-in (stubs/ShopServer); not part of the product.
// The WordPress REST routes the connector's media client calls, and the uploaded files themselves.
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ShopServer.ShopStore;

namespace ShopServer;

public static class WordPressRoutes
{
    public static void MapWordPressRoutes(this WebApplication app, ShopStore store, ShopServerSettings settings)
    {
        var wp = app.MapGroup("/wp-json/wp/v2")
            .AddEndpointFilter(Rest.BasicAuth(settings.WordPressUsername, settings.WordPressApplicationPassword, "incorrect_password"));

        // Always answers id 1 and the configured name, unlike WordPress, which returns the
        // authenticated user's own record.
        wp.MapGet("/users/me", () => Results.Json(new { id = 1, name = settings.WordPressUsername, slug = Slugify(settings.WordPressUsername) }));

        wp.MapPost("/media", async (HttpRequest r) =>
        {
            if (!ContentDispositionHeaderValue.TryParse(r.Headers.ContentDisposition.ToString(), out var disposition)
                || string.IsNullOrWhiteSpace(disposition.FileName))
                return Rest.Error(400, "rest_upload_no_content_disposition", "Não foi indicado o cabeçalho Content-Disposition.");
            using var buffer = new MemoryStream();
            await r.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return Rest.Error(400, "rest_upload_no_data", "Não foram enviados dados.");
            var mime = r.ContentType ?? "application/octet-stream";
            // Like sanitize_file_name: anything but letters, digits, dot, dash and underscore becomes a dash.
            var fileName = Regex.Replace(disposition.FileName.Trim('"'), "[^A-Za-z0-9._-]", "-");
            lock (store)
            {
                var folder = DateTime.UtcNow.ToString("yyyy/MM");
                var path = $"{folder}/{fileName}";
                for (var n = 1; store.Files.ContainsKey(path); n++)
                    path = $"{folder}/{Path.GetFileNameWithoutExtension(fileName)}-{n}{Path.GetExtension(fileName)}";
                store.Files[path] = (buffer.ToArray(), mime);
                var id = store.NextPostId();
                var media = new JsonObject
                {
                    ["id"] = id, ["date_gmt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ["slug"] = Slugify(Path.GetFileNameWithoutExtension(path)), ["status"] = "inherit", ["type"] = "attachment",
                    ["title"] = new JsonObject { ["rendered"] = Path.GetFileNameWithoutExtension(path) }, ["author"] = 1,
                    ["alt_text"] = "", ["media_type"] = mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image" : "file",
                    ["mime_type"] = mime, ["source_url"] = $"{r.Scheme}://{r.Host}/wp-content/uploads/{path}",
                };
                store.Media[id] = media;
                return Results.Json(media.DeepClone(), statusCode: 201);
            }
        });

        wp.MapGet("/media/{id:long}", (long id) =>
        {
            lock (store)
                return store.Media.TryGetValue(id, out var media) ? Results.Json(media.DeepClone()) : MissingMedia();
        });

        wp.MapMethods("/media/{id:long}", ["POST", "PUT", "PATCH"], async (long id, HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            lock (store)
            {
                if (!store.Media.TryGetValue(id, out var media)) return MissingMedia();
                // Only alt_text and title are applied; WordPress also updates other fields, such
                // as caption and description.
                if (body["alt_text"] is { } alt) media["alt_text"] = Str(alt);
                if (body["title"] is { } title) media["title"] = new JsonObject { ["rendered"] = Str(title) };
                return Results.Json(media.DeepClone());
            }
        });

        // Uploaded files are public, as in WordPress: no credentials asked.
        app.MapGet("/wp-content/uploads/{**path}", (string path) =>
        {
            lock (store)
                return store.Files.TryGetValue(path, out var file) ? Results.File(file.Bytes, file.ContentType) : Results.NotFound();
        });
    }

    private static IResult MissingMedia() => Rest.Error(404, "rest_post_invalid_id", "ID de artigo inválido.");
}
