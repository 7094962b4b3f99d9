using System.Net;
using GALRALIX.Connector.Application.Media.Suppliers;

namespace GALRALIX.Connector.Service.Media;

/// <summary>
/// Reads supplier pages and photos. Redirects are followed here, one hop at a time, so each new
/// address is checked against the supplier's hosts before it is requested.
/// </summary>
public sealed class SupplierHttpReader(HttpClient http) : ISupplierHttpReader
{
    /// <summary>
    /// Hop 0 is the first request, so up to five redirects are followed and a sixth throws.
    /// </summary>
    private const int MaxRedirects = 5;
    private const long MaxPageBytes = 5 * 1024 * 1024;
    private const long MaxImageBytes = 20 * 1024 * 1024;
    private static readonly string[] ImageTypes = ["image/jpeg", "image/png", "image/webp"];

    /// <summary>
    /// AllowAutoRedirect must stay off. If the handler followed redirects itself, ReadAsync would
    /// never see the new address and the host check would be skipped for it.
    /// </summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    };

    public async Task<SupplierDownload> ReadAsync(Uri uri, IReadOnlyCollection<string> hosts, bool image, CancellationToken ct)
    {
        var current = uri;
        for (var hop = 0; ; hop++)
        {
            // This check runs on every hop, the first included, so a redirect to another host
            // stops before that host is requested.
            SupplierUrlPolicy.EnsureAllowed(current, hosts);
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.Accept.ParseAdd(image ? "image/webp,image/png,image/jpeg" : "text/html,application/xhtml+xml");
            // Reading only the headers first means the declared size is checked before any of the
            // body is read.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // A 3xx without a Location header is not followed; it fails below as a non-success
            // status.
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                if (hop >= MaxRedirects) throw new InvalidDataException("O site do fornecedor redirecionou demasiadas vezes.");
                // Location may be relative, so it is resolved against the address that answered.
                current = new Uri(current, location);
                continue;
            }

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"O site do fornecedor respondeu {(int)response.StatusCode}.", null, response.StatusCode);
            var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // Only photos are type-checked; a page is accepted whatever its type. This list
            // matches the image Accept header above.
            if (image && !ImageTypes.Contains(contentType, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("O endereço não devolveu uma imagem JPEG, PNG ou WebP.");
            var limit = image ? MaxImageBytes : MaxPageBytes;
            if (response.Content.Headers.ContentLength > limit)
                throw new InvalidDataException("A resposta do fornecedor excede o tamanho permitido.");

            // The length header may be absent or wrong, so the limit is enforced while reading too.
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // The size is checked after each write, so at most the limit plus one 81,920-byte
                // chunk is held before the throw.
                if (buffer.Length > limit) throw new InvalidDataException("A resposta do fornecedor excede o tamanho permitido.");
            }

            // The address returned is the last one after redirects, which can differ from the one
            // asked for.
            return new SupplierDownload(buffer.ToArray(), contentType, current);
        }
    }
}
