/*
 * Searches a configured supplier's website for product photos by manufacturer reference, holds the
 * found image URLs in short-lived in-memory sessions, and later previews or imports the chosen
 * ones into a catalog product's colours. Supplier definitions are validated and stored under one
 * settings key, and each search reads them back. A search returns a session id and opaque
 * candidate ids. Preview and import must be called with those ids within 15 minutes, so the client
 * never supplies image URLs itself. Searches are rejected while another is running, whereas
 * imports queue behind one another.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Application.Media;

namespace GALRALIX.Connector.Application.Media.Suppliers;

public sealed class SupplierPhotoService(ISettingsStore settings, ICatalogStore catalog, IMediaStore media, MediaUploadService uploader, ISupplierHttpReader reader, TimeProvider clock)
{
    private const string SettingsKey = "media.suppliers";
    private readonly ConcurrentDictionary<string, Session> sessions = new();
    private readonly SemaphoreSlim searchGate = new(1, 1), importGate = new(1, 1);

    /// <summary>
    /// When nothing has been stored under the key, the built-in defaults are returned instead.
    /// </summary>
    public async Task<SupplierSettings> GetSettingsAsync(CancellationToken ct) => await settings.GetAsync<SupplierSettings>(SettingsKey, ct) ?? SupplierSettings.Defaults;

    public async Task SaveSettingsAsync(SupplierSettings request, CancellationToken ct)
    {
        // Null list or more than 30 suppliers is rejected before any item is checked, so one bad
        // entry fails the whole save and nothing is written.
        if (request.Suppliers is null || request.Suppliers.Length > 30) throw new InvalidDataException("Configure até 30 fornecedores.");
        var suppliers = new List<SupplierDefinition>();
        foreach (var supplier in request.Suppliers)
        {
            if (supplier is null || string.IsNullOrWhiteSpace(supplier.Id) || !Regex.IsMatch(supplier.Id, "^[a-z0-9-]{1,50}$") || string.IsNullOrWhiteSpace(supplier.Name) || supplier.Name.Length > 100)
                throw new InvalidDataException("Cada fornecedor precisa de identificador e nome válidos.");
            if (supplier.Brands is null || supplier.Brands.Length > 30 || supplier.Brands.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 100))
                throw new InvalidDataException("Revise as marcas selecionadas.");
            // The template must contain {ref}; it is checked by substituting "sample" and
            // requiring an absolute URI, which EnsurePublicUrl then restricts to public HTTPS on
            // port 443.
            if (string.IsNullOrWhiteSpace(supplier.SearchUrl) || supplier.SearchUrl.Length > 2048 || !supplier.SearchUrl.Contains("{ref}", StringComparison.Ordinal) || !Uri.TryCreate(supplier.SearchUrl.Replace("{ref}", "sample"), UriKind.Absolute, out var search)) throw new InvalidDataException("O endereço de pesquisa deve conter {ref}, substituído pela referência.");
            SupplierUrlPolicy.EnsurePublicUrl(search);
            // Brands are trimmed and de-duplicated case-insensitively, keeping the first spelling,
            // so "Acme" and " acme" collapse to "Acme".
            suppliers.Add(supplier with { Name = supplier.Name.Trim(), Brands = supplier.Brands.Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), SearchUrl = supplier.SearchUrl.Trim() });
        }
        if (suppliers.Select(x => x.Id).Distinct().Count() != suppliers.Count) throw new InvalidDataException("Existem identificadores de fornecedor repetidos.");
        await settings.SetAsync(SettingsKey, new SupplierSettings(suppliers.ToArray()), clock.GetUtcNow(), ct);
    }

    public async Task<SupplierSearchResult> SearchAsync(SupplierSearchRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ParentKey) || string.IsNullOrWhiteSpace(request.Reference) || request.Reference.Trim().Length > 100)
            throw new InvalidDataException("Escolha um produto e indique a referência do fabricante (até 100 caracteres).");
        // A zero timeout makes this non-blocking: a second concurrent search fails immediately
        // instead of waiting.
        if (!await searchGate.WaitAsync(0, ct)) throw new InvalidOperationException("Já existe uma pesquisa de fotos em curso. Aguarde a conclusão.");
        // The linked source adds a 90-second limit on top of the caller's token; only the page
        // reads use it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            var product = await catalog.GetProductAsync(request.ParentKey, ct) ?? throw new InvalidDataException("Produto não encontrado no catálogo.");
            var settings = await GetSettingsAsync(ct);
            var supplier = settings.Suppliers.FirstOrDefault(x => x.Id == request.SupplierId) ?? throw new InvalidDataException("Escolha um fornecedor configurado.");
            var reference = request.Reference.Trim();
            // The reference is percent-escaped before substitution, so "AB 12/3" becomes
            // "AB%2012%2F3" in the URL.
            var search = new Uri(supplier.SearchUrl.Replace("{ref}", Uri.EscapeDataString(reference), StringComparison.Ordinal));
            Uri uri;
            if (!string.IsNullOrWhiteSpace(request.ProductUrl))
            {
                if (!Uri.TryCreate(request.ProductUrl.Trim(), UriKind.Absolute, out uri!)) throw new InvalidDataException("O link do produto é inválido.");
            }
            else uri = search;
            // Only the search URL's host is allowed, so a pasted product link must be on the same
            // site as the supplier's search page.
            SupplierUrlPolicy.EnsureAllowed(uri, [search.IdnHost]);
            var page = await reader.ReadAsync(uri, [search.IdnHost], false, timeout.Token);
            var html = Encoding.UTF8.GetString(page.Bytes);
            var found = SupplierImageParser.Extract(html, page.FinalUri, reference, supplier.Kind).ToList();
            var warnings = new List<string>();
            foreach (var productPage in SupplierImageParser.ProductPages(html, page.FinalUri, reference, supplier.Kind))
            {
                // Product pages are followed until 40 images are found. For kinds other than
                // "boss", or when a product link was given, the loop stops as soon as any image
                // exists. For example, three images on a non-boss search page mean no product page
                // is read.
                if (found.Count >= 40 || found.Count > 0 && (supplier.Kind != "boss" || !string.IsNullOrWhiteSpace(request.ProductUrl))) break;
                try
                {
                    var productPageDownload = await reader.ReadAsync(productPage, [search.IdnHost], false, timeout.Token);
                    found.AddRange(SupplierImageParser.Extract(Encoding.UTF8.GetString(productPageDownload.Bytes), productPageDownload.FinalUri, reference, supplier.Kind));
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException) { warnings.Add("Não foi possível consultar uma página de produto do fornecedor."); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && found.Count > 0) { warnings.Add("A pesquisa atingiu o limite de tempo; são apresentadas as fotos já encontradas."); break; }
            }

            var candidates = new List<SupplierImage>();
            // Duplicate URLs are dropped and at most 40 are kept before each one is checked; a
            // rejected URL adds a warning instead of failing the search.
            foreach (var image in found.DistinctBy(x => x.Url).Take(40))
            {
                try { SupplierUrlPolicy.EnsurePublicUrl(image.Url); candidates.Add(image); }
                catch (InvalidDataException) { warnings.Add("Uma fotografia do fornecedor foi omitida porque o endereço não é HTTPS público válido."); }
            }
            if (candidates.Count == 0) warnings.Add("Nenhuma foto confirmada para esta referência. Confirme a referência do fabricante ou indique o link direto do produto. O site pode não disponibilizar as imagens no HTML.");
            // Purging before inserting keeps the session store at 20 or fewer.
            PurgeSessions();
            var sessionId = Guid.NewGuid().ToString("N");
            // Each candidate gets a random id, so preview and import look images up by id within
            // the session and never take a URL from the request.
            var items = candidates.ToDictionary(_ => Guid.NewGuid().ToString("N"));
            sessions[sessionId] = new Session(clock.GetUtcNow(), product.ParentKey, items);
            var colors = Colors(product);
            return new SupplierSearchResult(sessionId, product.ParentKey, reference, supplier.Name, colors, items.Select(x => new SupplierCandidate(x.Key, $"/api/media/suppliers/preview/{sessionId}/{x.Key}", x.Value.SourcePage.AbsoluteUri, x.Value.Color, x.Value.ColorCode, SupplierImageParser.SuggestColor(x.Value.Color, x.Value.ColorCode, colors))).ToArray(), warnings.Distinct().ToArray());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("A pesquisa excedeu 90 segundos. Experimente o link direto do produto."); }
        finally { searchGate.Release(); }
    }

    public async Task<SupplierDownload> PreviewAsync(string sessionId, string candidateId, CancellationToken ct)
    {
        var session = GetSession(sessionId);
        if (!session.Images.TryGetValue(candidateId, out var image)) throw new InvalidDataException("Imagem não encontrada nesta pesquisa.");
        // The read is limited to the image URL's own host.
        return await reader.ReadAsync(image.Url, [image.Url.IdnHost], true, ct);
    }

    /// <summary>
    /// Imports the chosen candidates one by one, each under its chosen product colour; a failed
    /// candidate is reported in its item and does not stop the others.
    /// </summary>
    public async Task<SupplierImportResult> ImportAsync(SupplierImportRequest request, CancellationToken ct)
    {
        // Null request or images, an empty list or more than 40 selections is rejected before the
        // session is looked up.
        if (request?.Images is null || request.Images.Length is 0 or > 40) throw new InvalidDataException("Escolha entre 1 e 40 fotografias para importar.");
        var session = GetSession(request.SessionId);
        // The trimmed parent key must match the session's product, ignoring case, so a session
        // cannot import into a different product.
        if (!string.Equals(session.ParentKey, request.ParentKey?.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Esta pesquisa pertence a outro produto. Pesquise novamente.");
        // Imports are serialised so two requests never append to the same colour at once.
        await importGate.WaitAsync(ct);
        try
        {
            var product = await catalog.GetProductAsync(session.ParentKey, ct) ?? throw new InvalidDataException("Produto não encontrado no catálogo.");
            var colors = Colors(product);
            var items = new List<SupplierImportItem>();
            foreach (var selection in request.Images)
            {
                try
                {
                    // A null selection or unknown candidate id fails only this item, through the
                    // catch below.
                    if (selection is null || !session.Images.TryGetValue(selection.CandidateId ?? string.Empty, out var image)) throw new InvalidDataException("Imagem não encontrada nesta pesquisa.");
                    // The chosen colour must be one of the product's current colours; the
                    // catalog's spelling is used, so "preto" selects "Preto".
                    var color = colors.FirstOrDefault(x => string.Equals(x, selection.Color?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("A cor escolhida não pertence a este produto.");
                    var download = await reader.ReadAsync(image.Url, [image.Url.IdnHost], true, ct);
                    using var content = new MemoryStream(download.Bytes, writable: false);
                    // The file name comes from the final URL path after redirects.
                    var asset = await uploader.SaveAsync(session.ParentKey, color, content, Path.GetFileName(download.FinalUri.AbsolutePath), download.ContentType, ct);
                    if (selection.Primary)
                    {
                        // Marking primary rewrites this colour's assignments in sort order,
                        // setting IsPrimary only on the asset just uploaded and clearing it on the
                        // others.
                        var current = (await media.ListAssignmentsAsync(session.ParentKey, ct))
                            .Where(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase))
                            .OrderBy(x => x.SortOrder)
                            .Select(x => x with { IsPrimary = string.Equals(x.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase) })
                            .ToArray();
                        await media.ReplaceAssignmentsAsync(session.ParentKey, color, current, ct);
                    }

                    items.Add(new SupplierImportItem(selection.CandidateId!, asset.Id, null));
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or HttpRequestException)
                {
                    // An empty asset id together with the message marks this item as failed.
                    items.Add(new SupplierImportItem(selection?.CandidateId ?? string.Empty, string.Empty, ex.Message));
                }
            }

            return new SupplierImportResult(items.ToArray());
        }
        finally { importGate.Release(); }
    }

    private Session GetSession(string? id)
    {
        // Expired sessions are rejected here but not removed; removal happens only in
        // PurgeSessions.
        if (string.IsNullOrWhiteSpace(id) || !sessions.TryGetValue(id, out var session) || clock.GetUtcNow() - session.Created > TimeSpan.FromMinutes(15)) throw new InvalidDataException("A pesquisa expirou ou deixou de estar disponível. Pesquise novamente antes de importar.");
        return session;
    }
    private void PurgeSessions()
    {
        foreach (var item in sessions.Where(x => clock.GetUtcNow() - x.Value.Created > TimeSpan.FromMinutes(15))) sessions.TryRemove(item.Key, out _);
        // Oldest sessions are removed until 19 remain, leaving room for the one about to be added.
        // For example, 25 live sessions lose their 6 oldest.
        foreach (var item in sessions.OrderBy(x => x.Value.Created).Take(Math.Max(0, sessions.Count - 19))) sessions.TryRemove(item.Key, out _);
    }
    /// <summary>
    /// Variants with a blank colour share the label "Sem cor"; case-insensitive de-duplication
    /// keeps the first spelling seen.
    /// </summary>
    private static string[] Colors(CatalogProductDetail product) => product.Variants.Select(x => string.IsNullOrWhiteSpace(x.Color) ? "Sem cor" : x.Color.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    private sealed record Session(DateTimeOffset Created, string ParentKey, Dictionary<string, SupplierImage> Images);
}
