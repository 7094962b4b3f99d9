/*
 * Talks to a WordPress site's REST media endpoints to check credentials, look up an existing image
 * by ID, upload a new image with optional alt text, and download a file from the configured site.
 * Each public method that makes a request first reads the media options from the settings store
 * and builds the base URI through ValidateBaseUri. The methods that call the REST API also read
 * the username and application password from the secret store and send them as HTTP Basic
 * credentials. Remote error bodies pass through SafeRemoteMessage, which turns them into one line
 * of at most 300 characters before they appear in exception or result messages.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Infrastructure.WordPress.Configuration;

namespace GALRALIX.Connector.Infrastructure.WordPress;

/// <summary>
/// Settings and secrets are read on every call and never cached here, so configuration changes
/// apply to the next request.
/// </summary>
public sealed class WordPressMediaClient(HttpClient http, ISettingsStore settings, ISecretStore secrets) : IWordPressMediaAdapter
{
    private HttpClient _http = http;
    private ISettingsStore _settings = settings;
    private ISecretStore _secrets = secrets;
    /// <summary>
    /// Secret-store keys for the credentials; both values must be non-blank before any REST call is
    /// made.
    /// </summary>
    private const string UsernameSecret = "WordPressUsername";
    private const string ApplicationPasswordSecret = "WordPressApplicationPassword";

    /// <summary>
    /// Reports failure as a result rather than throwing when configuration or credentials are
    /// missing, when the status is not a success, and for invalid-operation, HTTP and cancellation
    /// exceptions; any other exception type still propagates.
    /// </summary>
    public async Task<WordPressMediaConnectionCheck> TestConnectionAsync(CancellationToken ct)
    {
        try
        {
            var options = await _settings.GetAsync<WordPressMediaOptions>(ConnectorSettingKeys.WordPressMedia, ct);
            if (options is null) return new WordPressMediaConnectionCheck(false, null, "Configuração WordPress Media em falta.");
            var username = await _secrets.GetAsync(UsernameSecret, ct);
            var applicationPassword = await _secrets.GetAsync(ApplicationPasswordSecret, ct);
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(applicationPassword))
                return new WordPressMediaConnectionCheck(false, null, "Utilizador/Application Password WordPress em falta.");
            var baseUri = ValidateBaseUri(options);
            // ValidateBaseUri always ends the base with a slash, so this relative path is appended
            // after a subdirectory in SiteUrl (path /shop gives /shop/wp-json/...) instead of
            // replacing its last segment.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "wp-json/wp/v2/users/me?context=edit"));
            // Basic credentials are the base64 of "username:password" encoded as UTF-8.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + applicationPassword)));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return new WordPressMediaConnectionCheck(false, null, $"WordPress Media respondeu {(int)response.StatusCode}: {SafeRemoteMessage(body)}");
            // The configured username is kept when the body has no usable name or slug, or is not
            // JSON.
            var resolvedUsername = username;
            try
            {
                using var document = JsonDocument.Parse(body);
                // "name" wins over "slug"; a non-string value makes GetString throw, and the empty
                // catch then keeps the fallback.
                if (document.RootElement.TryGetProperty("name", out var nameElement) && !string.IsNullOrWhiteSpace(nameElement.GetString()))
                    resolvedUsername = nameElement.GetString()!;
                else if (document.RootElement.TryGetProperty("slug", out var slugElement) && !string.IsNullOrWhiteSpace(slugElement.GetString()))
                    resolvedUsername = slugElement.GetString()!;
            }
            catch { }
            return new WordPressMediaConnectionCheck(true, resolvedUsername, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { return new WordPressMediaConnectionCheck(false, null, ex.Message); }
    }

    /// <summary>
    /// Returns null for a non-positive ID, for a 404 carrying the rest_post_invalid_id code, and
    /// for an item that is not a non-trashed image attachment. It throws for other HTTP failures,
    /// for missing fields, and when the returned id differs from the one requested.
    /// </summary>
    public async Task<WordPressMediaRef?> FindImageAsync(long mediaId, CancellationToken ct)
    {
        if (mediaId <= 0) return null;
        var options = await _settings.GetAsync<WordPressMediaOptions>(ConnectorSettingKeys.WordPressMedia, ct)
            ?? throw new InvalidOperationException("Configuração WordPress Media em falta.");
        var username = await _secrets.GetAsync(UsernameSecret, ct);
        var applicationPassword = await _secrets.GetAsync(ApplicationPasswordSecret, ct);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(applicationPassword))
            throw new InvalidOperationException("Utilizador/Application Password WordPress em falta.");

        var baseUri = ValidateBaseUri(options);
        // _fields limits the response to exactly the properties read below.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, $"wp-json/wp/v2/media/{mediaId}?context=view&_fields=id,type,status,media_type,mime_type,source_url"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + applicationPassword)));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // no-cache and no-store ask caches not to answer with a stored copy, so the check sees the
        // item's current state.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Only this WordPress error code counts as "does not exist"; any other 404 body,
                // JSON or not, falls through to the exception.
                try { using var remote = JsonDocument.Parse(body); if (remote.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String && code.GetString() == "rest_post_invalid_id") return null; }
                catch (JsonException) { }
            }
            throw new InvalidOperationException($"Não foi possível validar a imagem WordPress #{mediaId}: HTTP {(int)response.StatusCode}: {SafeRemoteMessage(body)}");
        }
        using var document = JsonDocument.Parse(body);
        var image = document.RootElement;
        // The id must be a JSON number that fits in a long and equals mediaId; a mismatch raises
        // InvalidDataException rather than returning null.
        if (image.ValueKind != JsonValueKind.Object || !image.TryGetProperty("id", out var idElement) ||
            idElement.ValueKind != JsonValueKind.Number || !idElement.TryGetInt64(out var actualId) || actualId != mediaId)
            throw new InvalidDataException($"A resposta WordPress não confirmou a identidade da imagem #{mediaId}.");
        // Returns the property only when it is a non-blank JSON string; otherwise it throws with
        // the field name.
        static string Required(string name, ref JsonElement image, long mediaId)
        {
            if (!image.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(e.GetString()))
                throw new InvalidDataException($"A resposta da imagem WordPress #{mediaId} não contém o campo '{name}'.");
            return e.GetString()!;
        }
        var type = Required("type", ref image, mediaId); var status = Required("status", ref image, mediaId);
        var mediaType = Required("media_type", ref image, mediaId); var mime = Required("mime_type", ref image, mediaId);
        // For example, type "attachment", status "inherit", media_type "image" and mime
        // "image/PNG" pass, because the prefix test ignores case; media_type "file" returns null.
        // source_url is only required after these checks, so a non-image lacking it gives null,
        // not an exception.
        if (type != "attachment" || status == "trash" || mediaType != "image" || !mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;
        return new WordPressMediaRef(mediaId, Required("source_url", ref image, mediaId));
    }

    /// <summary>
    /// Sends the raw stream as the body with Content-Type and Content-Disposition headers, not as
    /// multipart form data, then optionally sets alt text with a second request.
    /// </summary>
    public async Task<WordPressMediaRef> UploadAsync(Stream content, string fileName, string mimeType, string altText, CancellationToken ct)
    {
        var options = await _settings.GetAsync<WordPressMediaOptions>(ConnectorSettingKeys.WordPressMedia, ct)
            ?? throw new InvalidOperationException("Configuração WordPress Media em falta.");
        var username = await _secrets.GetAsync(UsernameSecret, ct);
        var applicationPassword = await _secrets.GetAsync(ApplicationPasswordSecret, ct);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(applicationPassword))
            throw new InvalidOperationException("Utilizador/Application Password WordPress em falta.");

        var baseUri = ValidateBaseUri(options);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "wp-json/wp/v2/media"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + applicationPassword)));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The sanitized name feeds both the MIME choice and the Content-Disposition header.
        var safeFileName = SanitizeFileName(fileName);
        var streamContent = new StreamContent(content);
        // A known extension overrides the declared type: "photo.PNG" declared as image/jpeg is
        // sent as image/png.
        streamContent.Headers.ContentType = new MediaTypeHeaderValue(ResolveMimeType(safeFileName, mimeType));
        streamContent.Headers.TryAddWithoutValidation("Content-Disposition", $"attachment; filename=\"{safeFileName}\"");
        request.Content = streamContent;

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"WordPress Media respondeu {(int)response.StatusCode}: {SafeRemoteMessage(body)}");

        // Web defaults plus case-insensitive matching map "id"; "source_url" is mapped by the
        // attribute on MediaDto. If that field is absent, SourceUrl is null and becomes an empty
        // string at the return.
        var dto = JsonSerializer.Deserialize<MediaDto>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Resposta inválida da Media API WordPress.");
        // A zero or negative ID is rejected even when the status was a success.
        if (dto.Id <= 0)
            throw new InvalidDataException("A Media API WordPress devolveu um ID de imagem inválido após o upload.");

        // Nunca atribuímos a imagem ao produto/categoria aqui: seria parent-first inseguro.
        if (!string.IsNullOrWhiteSpace(altText))
        {
            // This runs after the item has been created, so a failure here throws while the
            // uploaded media already exists on the site.
            await UpdateAltTextAsync(baseUri, dto.Id, altText, username, applicationPassword, ct);
        }

        return new WordPressMediaRef(dto.Id, dto.SourceUrl ?? string.Empty);
    }

    /// <summary>
    /// Posts JSON {"alt_text": ...} to the item's endpoint and reads the response body only to
    /// build the error message.
    /// </summary>
    private async Task UpdateAltTextAsync(Uri baseUri, long mediaId, string altText, string username, string password, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, $"wp-json/wp/v2/media/{mediaId}"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        req.Content = JsonContent.Create(new { alt_text = altText });
        using var response = await _http.SendAsync(req, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException("WordPress não conseguiu gravar o texto alternativo da imagem: " + SafeRemoteMessage(body));
        }
    }

    /// <summary>
    /// Only the id and source_url of the upload response are used; other properties are ignored.
    /// </summary>
    private sealed record MediaDto(long Id, [property: System.Text.Json.Serialization.JsonPropertyName("source_url")] string SourceUrl);

    /// <summary>
    /// Accepts only absolute HTTPS URLs whose host matches the configured site host, ignoring case
    /// (ports are not compared). It buffers the whole body in memory and returns it with a file
    /// name and MIME type.
    /// </summary>
    public async Task<WordPressMediaDownload> DownloadAsync(string sourceUrl, CancellationToken ct)
    {
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("A importação de media só aceita URLs HTTPS.");
        var options = await _settings.GetAsync<WordPressMediaOptions>(ConnectorSettingKeys.WordPressMedia, ct)
            ?? throw new InvalidOperationException("Configuração WordPress Media em falta.");
        var siteUri = ValidateBaseUri(options);
        if (!string.Equals(uri.Host, siteUri.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A importação de media só aceita ficheiros do próprio WordPress configurado.");
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Não foi possível descarregar media existente ({(int)response.StatusCode}).");
        // A missing Content-Type falls back to application/octet-stream.
        var mime = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        // Copies in 80 KB chunks so the size limit is checked as data arrives rather than after
        // the full download.
        var buffer = new byte[81920];
        while (true)
        {
            var read = await input.ReadAsync(buffer, ct);
            if (read == 0) break;
            // The check runs before each write, so output never exceeds 20,971,520 bytes: with
            // 20,971,000 bytes stored, a 1,000-byte read is rejected.
            if (output.Length + read > 20 * 1024 * 1024) throw new InvalidDataException("A imagem existente excede o limite de 20 MB.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        // The name is the last unescaped path segment, so a path ending in caf%C3%A9.jpg gives
        // "café.jpg"; the query string is not part of AbsolutePath.
        var fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "imagem.jpg";
        return new WordPressMediaDownload(output.ToArray(), fileName, mime);
    }

    private static Uri ValidateBaseUri(WordPressMediaOptions options)
    {
        // Trailing slashes are trimmed and exactly one is added back, so ".../wp" and ".../wp//"
        // both become ".../wp/". SiteUrl must not be null, because Trim is called on it directly.
        if (!Uri.TryCreate(options.SiteUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)) throw new InvalidOperationException("URL WordPress inválida.");
        // HTTP is allowed only when AllowHttpForDevelopment is set; any other scheme is always
        // rejected.
        if (uri.Scheme != Uri.UriSchemeHttps && (!options.AllowHttpForDevelopment || uri.Scheme != Uri.UriSchemeHttp)) throw new InvalidOperationException("A Media API WordPress requer HTTPS.");
        return uri;
    }
    /// <summary>
    /// Drops directory parts, then removes quotes and CR/LF so the name can sit inside the quoted
    /// header value; a blank result from GetFileName becomes "produto.webp".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var safe = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(safe)) return "produto.webp";
        return safe.Replace("\"", string.Empty, StringComparison.Ordinal).Replace("\r", string.Empty, StringComparison.Ordinal).Replace("\n", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// The known image extensions map to fixed types; otherwise the trimmed declared type is used,
    /// and application/octet-stream is used when that is blank.
    /// </summary>
    private static string ResolveMimeType(string fileName, string declaredMimeType)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ when !string.IsNullOrWhiteSpace(declaredMimeType) => declaredMimeType.Trim(),
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Prefers a JSON "message" string; a body that is not JSON, has no message, or has a
    /// non-string message falls back to the raw text. In every case newlines become spaces and the
    /// text is cut to 300 characters.
    /// </summary>
    private static string SafeRemoteMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "sem detalhe";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var message))
            {
                var text = (message.GetString() ?? "erro remoto").Replace("\r", " ").Replace("\n", " ");
                return text[..Math.Min(text.Length, 300)];
            }
        }
        catch { }
        var plain = body.Replace("\r", " ").Replace("\n", " ");
        return plain[..Math.Min(plain.Length, 300)];
    }
}
