/*
 * Talks to the WooCommerce REST API under wp-json/wc/v3, for both flat products and the
 * variable-parent catalog. Every call goes through SendAsync, which loads the store options and
 * consumer keys, builds a Basic-auth request with its own timeout, and returns the parsed JSON or
 * throws an exception built from the shop's error code. ListAllAsync reads lists whole, page by
 * page. Brands, categories, tags and attribute terms go through ResolveAsync, which finds an exact
 * name or creates one, and SKU searches re-check the SKU exactly. The IfChanged updates read the
 * item first and send only the fields that differ.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;
using GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

namespace GALRALIX.Connector.Infrastructure.WooCommerce;

/// <summary>
/// WooCommerce REST v3 client. Settings and keys are read on every call, so a connection saved in
/// the setup pages is used at once.
/// </summary>
public sealed class WooCommerceClient(HttpClient http, ISettingsStore settings, ISecretStore secrets) : IWooCommerceAdapter, IWooCatalogAdapter
{
    /// <summary>
    /// Names under which ISecretStore holds the consumer key and secret that SendAsync reads on
    /// every request.
    /// </summary>
    private const string ConsumerKeySecret = "WooConsumerKey";
    private const string ConsumerSecretSecret = "WooConsumerSecret";
    // The parent key travels in meta_data as well as in the SKU, so a product whose SKU was reused
    // by hand in the shop is told apart from the one this connector created.
    private const string ParentKeyMeta = "_zg_parent_key";
    /// <summary>
    /// Written only when bindings carry a RecoverySku; FindRecoveryDraftAsync filters drafts on the
    /// token value.
    /// </summary>
    private const string RecoverySkuMeta = "_webds_recovery_sku";
    private const string RecoveryTokenMeta = "_webds_recovery_token";
    /// <summary>
    /// Items requested per page; ListAllAsync treats any shorter page as the last.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, for both DTOs and
    /// request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<WooConnectionCheck> TestConnectionAsync(CancellationToken ct)
    {
        try
        {
            // Reads system_status and takes environment.version if present; otherwise the check
            // still succeeds with a null version.
            var status = await SendAsync(HttpMethod.Get, "system_status", null, ct);
            var version = status.TryGetProperty("environment", out var environment) && environment.TryGetProperty("version", out var v) ? v.GetString() : null;
            return new WooConnectionCheck(true, version, null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is InvalidOperationException or HttpRequestException or TaskCanceledException or RemoteApiException or JsonException)
        {
            // Only the listed failure kinds become a failed check, and a cancelled caller token
            // lets the exception propagate instead. A per-request timeout surfaces as
            // TaskCanceledException while ct is untouched, so it is reported as a failure, as are
            // missing settings or keys.
            return new WooConnectionCheck(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Products come from FindBySkuAsync, so each one's sku already equals the searched one
    /// ignoring case; the shop's own spelling is what gets reported.
    /// </summary>
    public async Task<IReadOnlyList<WooProductRef>> FindProductsBySkuAsync(string sku, CancellationToken ct)
        => (await FindBySkuAsync(sku, null, ct)).Select(p => new WooProductRef(Id(p), Text(p, "sku") ?? sku, Text(p, "name"))).ToArray();

    public async Task<long> CreateProductAsync(NormalizedProduct product, InactiveProductPolicy inactivePolicy, CancellationToken ct)
    {
        var payload = await ProductPayloadAsync(product, inactivePolicy, ct);
        // Update payloads never carry a type, so the type is set only here, at creation.
        payload["type"] = "simple";
        return Id(await SendAsync(HttpMethod.Post, "products", payload, ct));
    }

    public async Task UpdateProductAsync(long id, NormalizedProduct product, InactiveProductPolicy inactivePolicy, CancellationToken ct)
        => await SendAsync(HttpMethod.Put, $"products/{id}", await ProductPayloadAsync(product, inactivePolicy, ct), ct);

    public async Task<IReadOnlySet<string>> GetTaxClassSlugsAsync(CancellationToken ct)
    {
        var classes = await SendAsync(HttpMethod.Get, "taxes/classes", null, ct);
        // The result always contains standard, even if the reply omits it; blank slugs are skipped
        // and lookups ignore case.
        var slugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "standard" };
        foreach (var item in classes.EnumerateArray())
            if (Text(item, "slug") is { Length: > 0 } slug) slugs.Add(slug);
        return slugs;
    }

    public Task<long> ResolveBrandAsync(string name, CancellationToken ct)
        => ResolveAsync<WooBrandDto>("products/brands", name.Trim(), x => x.Name, x => x.Id,
            count => new WooTaxonomyAmbiguityException("marca", name.Trim(), count), new WooBrandCreateDto(name.Trim()), ct);

    /// <summary>
    /// Walks the path from the root (parent 0), resolving each trimmed level among the children of
    /// the previous one and creating any missing level under it. E.g. [Roupa, Casacos] finds or
    /// makes Roupa under 0, say id 12, then Casacos under 12, and returns that last id.
    /// </summary>
    public async Task<long> ResolveCategoryPathAsync(IReadOnlyList<string> path, CancellationToken ct)
    {
        if (path.Count == 0) throw new ArgumentException("O caminho de categoria está vazio.", nameof(path));
        long parent = 0;
        foreach (var level in path.Select(x => x.Trim()))
        {
            var parentId = parent;
            // The name selector hides terms with a different parent, so a same-named category
            // elsewhere in the tree is neither matched nor counted as ambiguous.
            parent = await ResolveAsync<WooCategoryDto>($"products/categories?parent={parentId}", level,
                x => x.Parent == parentId ? x.Name : null, x => x.Id,
                count => new WooCategoryAmbiguityException(level, count), new WooCategoryCreateDto(level, parentId), ct);
        }
        return parent;
    }

    public Task<long> ResolveTagAsync(string name, CancellationToken ct)
        => ResolveAsync<WooTaxonomyRef>("products/tags", name.Trim(), x => x.Name, x => x.Id,
            count => new WooTaxonomyAmbiguityException("etiqueta", name.Trim(), count), new { name = name.Trim() }, ct);

    /// <summary>
    /// Attributes skip ResolveAsync: the whole list is read once and filtered by SameName, with the
    /// same ambiguity and create-if-missing rules.
    /// </summary>
    public async Task<long> ResolveGlobalAttributeAsync(string name, CancellationToken ct)
    {
        name = name.Trim();
        // The attributes list is neither paged nor searchable in WooCommerce; it comes whole.
        var matches = (await SendAsync(HttpMethod.Get, "products/attributes", null, ct)).EnumerateArray()
            .Select(x => x.Deserialize<WooAttributeDto>(Json)!)
            .Where(x => SameName(x.Name, name)).ToList();
        if (matches.Count > 1) throw new WooTaxonomyAmbiguityException("atributo", name, matches.Count);
        if (matches.Count == 1) return matches[0].Id;
        return Id(await SendAsync(HttpMethod.Post, "products/attributes", new WooAttributeCreateDto(name), ct));
    }

    public Task<long> ResolveAttributeTermAsync(long attributeId, string name, CancellationToken ct)
        => ResolveAsync<WooAttributeTermDto>($"products/attributes/{attributeId}/terms", name.Trim(), x => x.Name, x => x.Id,
            count => new WooTaxonomyAmbiguityException("termo de atributo", name.Trim(), count), new WooAttributeTermCreateDto(name.Trim()), ct);

    /// <summary>
    /// Any product whose SKU equals the parent key matches; two or more exact matches throw rather
    /// than pick one.
    /// </summary>
    public async Task<WooParentRef?> FindParentByZgKeyAsync(string parentKey, CancellationToken ct)
    {
        var matches = await FindBySkuAsync(parentKey, null, ct);
        if (matches.Count > 1) throw new DuplicateSkuException(parentKey, matches.Count);
        return matches.Count == 0 ? null : ParentRef(matches[0]);
    }

    /// <summary>
    /// Returns null for a missing id (the shop's invalid-id 404), a trashed product, or a product
    /// whose parent-key meta differs from expectedParentKey, so a stale id is not bound to a
    /// product of another parent.
    /// </summary>
    public async Task<WooParentRef?> FindParentByIdAsync(long wooProductId, string expectedParentKey, CancellationToken ct)
    {
        var product = await TryGetAsync($"products/{wooProductId}", ct);
        if (product is not { } p || Text(p, "status") == "trash") return null;
        return string.Equals(Meta(p, ParentKeyMeta), expectedParentKey, StringComparison.OrdinalIgnoreCase) ? ParentRef(p) : null;
    }

    /// <summary>
    /// Searches drafts with the SKU, keeping only those whose token meta equals token when one is
    /// given. A knownId among them wins even if there are several; otherwise more than one draft
    /// throws and none gives null.
    /// </summary>
    public async Task<WooParentRef?> FindRecoveryDraftAsync(string sku, string? token, long? knownId, CancellationToken ct)
    {
        var drafts = (await FindBySkuAsync(sku, "draft", ct))
            .Where(p => token is null || Meta(p, RecoveryTokenMeta) == token).ToList();
        // FirstOrDefault on JsonElement yields a default element of kind Undefined when nothing
        // matches, so the Object pattern tells a hit from a miss.
        if (knownId is { } id && drafts.FirstOrDefault(p => Id(p) == id) is { ValueKind: JsonValueKind.Object } known) return ParentRef(known);
        if (drafts.Count > 1) throw new DuplicateSkuException(sku, drafts.Count);
        return drafts.Count == 0 ? null : ParentRef(drafts[0]);
    }

    public async Task<long> CreateVariableParentAsync(CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
        => Id(await SendAsync(HttpMethod.Post, "products", ParentPayload(parent, bindings, "variable"), ct));

    public Task UpdateVariableParentAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}", ParentPayload(parent, bindings, "variable"), ct);

    public async Task<long> CreateSimpleParentAsync(CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
        => Id(await SendAsync(HttpMethod.Post, "products", ParentPayload(parent, bindings, "simple"), ct));

    public Task UpdateSimpleParentAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}", ParentPayload(parent, bindings, "simple"), ct);

    /// <summary>
    /// Returns true only when a difference was found and sent.
    /// </summary>
    public Task<bool> UpdateVariableParentIfChangedAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
        => UpdateIfChangedAsync($"products/{wooParentId}", ParentPayload(parent, bindings, "variable"), ct);

    public Task<bool> UpdateSimpleParentIfChangedAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
        => UpdateIfChangedAsync($"products/{wooParentId}", ParentPayload(parent, bindings, "simple"), ct);

    /// <summary>
    /// Reads every page of variations; a variation without a SKU gets an empty string.
    /// </summary>
    public async Task<IReadOnlyList<WooVariantRef>> ListVariationsAsync(long wooParentId, CancellationToken ct)
        => (await ListAllAsync($"products/{wooParentId}/variations", ct)).Select(x => x.Deserialize<WooVariationDto>(Json)!)
            .Select(x => new WooVariantRef(x.Id, x.Sku ?? string.Empty)).ToArray();

    public async Task<long> CreateVariationAsync(long wooParentId, CatalogVariant variant, WooVariantBindings bindings, CancellationToken ct)
        => Id(await SendAsync(HttpMethod.Post, $"products/{wooParentId}/variations", VariationPayload(variant, bindings), ct));

    public Task UpdateVariationAsync(long wooParentId, long variationId, CatalogVariant variant, WooVariantBindings bindings, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}/variations/{variationId}", VariationPayload(variant, bindings), ct);

    public Task<bool> UpdateVariationIfChangedAsync(long wooParentId, long variationId, CatalogVariant variant, WooVariantBindings bindings, CancellationToken ct)
        => UpdateIfChangedAsync($"products/{wooParentId}/variations/{variationId}", VariationPayload(variant, bindings), ct);

    // A private variation is not sold but keeps its id, so its mapping and history stay valid.
    public Task DisableVariationAsync(long wooParentId, long variationId, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}/variations/{variationId}", new { status = "private" }, ct);

    /// <summary>
    /// Sends only the images field, listing the media ids in the given order.
    /// </summary>
    public Task SetParentImagesAsync(long wooParentId, IReadOnlyList<long> mediaIds, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}", new { images = mediaIds.Select(id => new { id }).ToArray() }, ct);

    public Task SetVariationImageAsync(long wooParentId, long variationId, long mediaId, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}/variations/{variationId}", new { image = new { id = mediaId } }, ct);

    /// <summary>
    /// An absent or non-array images field gives an empty list; an image without src gets an empty
    /// string.
    /// </summary>
    public async Task<IReadOnlyList<WooMediaRef>> GetParentImagesAsync(long wooParentId, CancellationToken ct)
    {
        var product = await SendAsync(HttpMethod.Get, $"products/{wooParentId}", null, ct);
        if (!product.TryGetProperty("images", out var images) || images.ValueKind != JsonValueKind.Array) return [];
        return images.EnumerateArray().Select(x => new WooMediaRef(Id(x), Text(x, "src") ?? string.Empty, Text(x, "name"), Text(x, "alt"))).ToArray();
    }

    /// <summary>
    /// Hidden changes only catalog_visibility and leaves the status as it is; any other state moves
    /// the product to draft.
    /// </summary>
    public Task SetParentPublicationStateAsync(long wooParentId, WooParentPublicationState state, CancellationToken ct)
        => SendAsync(HttpMethod.Put, $"products/{wooParentId}",
            state == WooParentPublicationState.Hidden ? new { catalog_visibility = "hidden" } : (object)new { status = "draft" }, ct);

    /// <summary>
    /// Builds the create or update body for a parent of the given type. The SKU is the recovery SKU
    /// when one is bound, else the parent key. Status is publish only for a non-recovery parent
    /// with at least one active variant.
    /// </summary>
    private static Dictionary<string, object> ParentPayload(CatalogParent parent, WooCatalogBindings bindings, string type)
    {
        // The parent-key meta is always written, whatever SKU is used, so FindParentByIdAsync can
        // check it later.
        var meta = new List<object> { new { key = ParentKeyMeta, value = parent.ParentKey } };
        // A null RecoveryToken is stored as an empty string.
        if (bindings.RecoverySku is not null)
        {
            meta.Add(new { key = RecoverySkuMeta, value = bindings.RecoverySku });
            meta.Add(new { key = RecoveryTokenMeta, value = bindings.RecoveryToken ?? string.Empty });
        }
        var payload = new Dictionary<string, object>
        {
            ["name"] = parent.Name,
            ["type"] = type,
            ["sku"] = bindings.RecoverySku ?? parent.ParentKey,
            // A recovery copy stays a draft until someone reviews it in the shop.
            ["status"] = bindings.RecoverySku is null && parent.Variants.Any(v => v.IsActive) ? "publish" : "draft",
            ["catalog_visibility"] = "visible",
            ["featured"] = parent.IsFeatured,
            ["meta_data"] = meta,
        };
        // Taxonomies the rules leave unbound are left as the shop has them.
        if (bindings.BrandId is { } brand) payload["brands"] = new[] { new { id = brand } };
        if (bindings.CategoryId is { } category) payload["categories"] = new[] { new { id = category } };
        if (bindings.TagIds is { } tags) payload["tags"] = tags.Select(id => new { id }).ToArray();
        if (bindings.Attributes is { } attributes)
            payload["attributes"] = attributes.Select(a => new { id = a.AttributeId, visible = a.IsVisible, variation = a.IsVariation, options = a.Options }).ToArray();
        // Simple products take price, stock and tax from the first active variant, or else the
        // first variant; e.g. variants [A inactive, B active] use B. With no variants, no price or
        // stock fields are sent.
        if (type == "simple" && (parent.Variants.FirstOrDefault(v => v.IsActive) ?? parent.Variants.FirstOrDefault()) is { } only)
        {
            payload["regular_price"] = Price(only.RegularPrice);
            payload["manage_stock"] = true;
            payload["stock_quantity"] = only.StockQuantity;
            // An untaxed variant is sent as tax_status none with an empty tax_class.
            payload["tax_status"] = only.TaxClass is null ? "none" : "taxable";
            payload["tax_class"] = only.TaxClass ?? string.Empty;
        }
        return payload;
    }

    // TaxClass null means the variant is explicitly not taxed.
    private static WooVariationWriteDto VariationPayload(CatalogVariant variant, WooVariantBindings bindings)
        => new(variant.Sku, Price(variant.RegularPrice), true, variant.StockQuantity, variant.IsActive ? "publish" : "private",
            variant.TaxClass is null ? "none" : "taxable", variant.TaxClass ?? string.Empty,
            bindings.AttributeOptions.Select(x => new WooVariationAttributeWriteDto(x.Key, x.Value)).ToArray());

    /// <summary>
    /// Builds the body for a flat product. A non-blank category is resolved as a one-level path, so
    /// building the payload can create that category in the shop before the product is written.
    /// </summary>
    private async Task<Dictionary<string, object>> ProductPayloadAsync(NormalizedProduct product, InactiveProductPolicy inactivePolicy, CancellationToken ct)
    {
        var payload = new Dictionary<string, object>
        {
            ["name"] = product.Name,
            ["sku"] = product.Reference,
            ["regular_price"] = Price(product.RegularPrice),
            ["manage_stock"] = true,
            ["stock_quantity"] = product.StockQuantity,
            ["tax_class"] = product.TaxClass,
        };
        // With the Ignore policy an inactive product keeps whatever status the shop gave it.
        if (product.IsActive) payload["status"] = "publish";
        else if (inactivePolicy == InactiveProductPolicy.Draft) payload["status"] = "draft";
        if (!string.IsNullOrWhiteSpace(product.Category))
            payload["categories"] = new[] { new { id = await ResolveCategoryPathAsync([product.Category], ct) } };
        return payload;
    }

    /// <summary>
    /// Reads the item with context=edit and lets WooManagedFieldComparison diff the desired body,
    /// serialized with the same options, against it. Only the changed fields are PUT; no difference
    /// means no write and a false result.
    /// </summary>
    private async Task<bool> UpdateIfChangedAsync(string endpoint, object desired, CancellationToken ct)
    {
        var actual = await SendAsync(HttpMethod.Get, endpoint + "?context=edit", null, ct);
        var changed = WooManagedFieldComparison.ChangedFields(JsonSerializer.SerializeToElement(desired, Json), actual);
        if (changed.Count == 0) return false;
        await SendAsync(HttpMethod.Put, endpoint, changed, ct);
        return true;
    }

    /// <summary>
    /// Exact-name lookup then create. Names are compared after HTML decoding and ignoring case, as
    /// WordPress itself refuses a second term whose name differs only in case.
    /// </summary>
    private async Task<long> ResolveAsync<T>(string endpoint, string name, Func<T, string?> nameOf, Func<T, long> idOf,
        Func<int, Exception> ambiguity, object create, CancellationToken ct)
    {
        // Endpoints such as categories already carry ?parent=, so the search term is joined with &
        // there.
        var separator = endpoint.Contains('?') ? '&' : '?';
        var matches = (await ListAllAsync($"{endpoint}{separator}search={Uri.EscapeDataString(name)}", ct))
            .Select(x => x.Deserialize<T>(Json)!)
            .Where(x => SameName(nameOf(x), name)).ToList();
        // More than one exact match throws the caller's exception with the count, rather than
        // picking one.
        if (matches.Count > 1) throw ambiguity(matches.Count);
        if (matches.Count == 1) return idOf(matches[0]);
        // Creation posts to the path without its query, e.g. products/categories?parent=12 becomes
        // products/categories; the parent travels in the create body.
        return Id(await SendAsync(HttpMethod.Post, endpoint.Split('?')[0], create, ct));
    }

    /// <summary>
    /// Only the remote name is decoded and trimmed, because callers pass names already trimmed.
    /// E.g. a remote Casa &amp;amp; Jardim equals casa &amp; jardim.
    /// </summary>
    private static bool SameName(string? remote, string name)
        => remote is not null && string.Equals(WebUtility.HtmlDecode(remote).Trim(), name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An optional status narrows the search to that status; callers here pass null or draft.
    /// </summary>
    private async Task<List<JsonElement>> FindBySkuAsync(string sku, string? status, CancellationToken ct)
    {
        var query = $"products?sku={Uri.EscapeDataString(sku)}" + (status is null ? string.Empty : "&status=" + status);
        // The shop's filter is trusted for nothing but narrowing: the SKU must match exactly.
        return (await ListAllAsync(query, ct)).Where(p => string.Equals(Text(p, "sku"), sku, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Requests pages from 1 until one holds fewer than 100 items: 250 items take 3 requests, and
    /// exactly 200 also take 3, the last returning an empty array. A reply that is not a JSON array
    /// makes EnumerateArray throw.
    /// </summary>
    private async Task<List<JsonElement>> ListAllAsync(string endpoint, CancellationToken ct)
    {
        var all = new List<JsonElement>();
        var separator = endpoint.Contains('?') ? '&' : '?';
        for (var page = 1; ; page++)
        {
            var batch = await SendAsync(HttpMethod.Get, $"{endpoint}{separator}per_page={PageSize}&page={page}", null, ct);
            all.AddRange(batch.EnumerateArray());
            if (batch.GetArrayLength() < PageSize) return all;
        }
    }

    /// <summary>
    /// Only a 404 with the invalid-product-id code becomes null; any other error propagates.
    /// </summary>
    private async Task<JsonElement?> TryGetAsync(string endpoint, CancellationToken ct)
    {
        try { return await SendAsync(HttpMethod.Get, endpoint, null, ct); }
        catch (WooCommerceHttpException ex) when (ex.StatusCode == HttpStatusCode.NotFound && ex.RemoteCode == "woocommerce_rest_product_invalid_id") { return null; }
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string endpoint, object? body, CancellationToken ct)
    {
        // Missing options, key or secret throw InvalidOperationException before any request is
        // made.
        var options = await settings.GetAsync<WooCommerceOptions>(ConnectorSettingKeys.WooCommerce, ct)
            ?? throw new InvalidOperationException("Configuração WooCommerce em falta.");
        var key = await secrets.GetAsync(ConsumerKeySecret, ct);
        var secret = await secrets.GetAsync(ConsumerSecretSecret, ct);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("Consumer key/secret WooCommerce em falta.");
        var baseUri = ValidateBaseUri(options);

        // The typed HttpClient is shared, so the configured timeout is applied per request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is at least one second, e.g. a configured 0 becomes 1, and cancelling ct
        // still cancels the request through the linked source.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSeconds)));
        // ValidateBaseUri ends the base with a slash, so a store URL with a subfolder keeps it
        // when this relative path is resolved; without the slash the last segment would be
        // replaced.
        using var request = new HttpRequestMessage(method, new Uri(baseUri, "wp-json/wc/v3/" + endpoint));
        // Basic credentials are key:secret, UTF-8 encoded, then Base64.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":" + secret)));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Content is serialized as the body's runtime type with the Web options.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await http.SendAsync(request, timeout.Token);
        // The body is read before the status check so error replies can be parsed for their code.
        var text = await response.Content.ReadAsStringAsync(timeout.Token);
        // Exceptions carry the path without its query string.
        var path = endpoint.Split('?')[0];
        if (!response.IsSuccessStatusCode) throw RemoteError(response.StatusCode, path, text);
        try
        {
            using var document = JsonDocument.Parse(text);
            // Clone copies the root out of the document, which is disposed when this block ends.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A successful reply that is not JSON is reported with an empty remote code and the
            // first 300 characters of the text.
            throw new WooCommerceHttpException(response.StatusCode, path, string.Empty, "resposta que não é JSON: " + Truncate(text));
        }
    }

    private static Exception RemoteError(HttpStatusCode status, string endpoint, string body)
    {
        // Parses the shop's error body for code, message and data.resource_id; if the body is not
        // JSON, code stays empty and the message is the truncated raw body.
        string code = string.Empty, message = Truncate(body);
        long? resourceId = null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            code = Text(root, "code") ?? string.Empty;
            message = Truncate(Text(root, "message") ?? message);
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("resource_id", out var resource) && resource.TryGetInt64(out var id))
                resourceId = id;
        }
        catch (JsonException) { }
        // WooCommerce reports a SKU already held by another product this way, with that product's id.
        if (code == "product_invalid_sku")
            return new WooSkuConflictException(status, endpoint, code, $"O SKU já existe no WooCommerce{(resourceId is { } r ? $" (produto #{r})" : string.Empty)}: {message}", resourceId);
        return new WooCommerceHttpException(status, endpoint, code, message);
    }

    private static Uri ValidateBaseUri(WooCommerceOptions options)
    {
        // Trims the URL, strips trailing slashes and adds one back. HTTPS is always accepted, HTTP
        // only with AllowHttpForDevelopment, and any other scheme is refused.
        if (!Uri.TryCreate(options.StoreUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)) throw new InvalidOperationException("URL da loja WooCommerce inválida.");
        if (uri.Scheme != Uri.UriSchemeHttps && (!options.AllowHttpForDevelopment || uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("A API WooCommerce requer HTTPS.");
        return uri;
    }

    /// <summary>
    /// The parent key comes from meta and is null when the product has none.
    /// </summary>
    private static WooParentRef ParentRef(JsonElement product) => new(Id(product), Meta(product, ParentKeyMeta), Text(product, "name"));

    /// <summary>
    /// Returns the first meta entry with this key; a non-string value reads as null.
    /// </summary>
    private static string? Meta(JsonElement product, string key)
    {
        if (!product.TryGetProperty("meta_data", out var meta) || meta.ValueKind != JsonValueKind.Array) return null;
        return meta.EnumerateArray().Where(m => Text(m, "key") == key).Select(m => Text(m, "value")).FirstOrDefault();
    }

    /// <summary>
    /// GetProperty throws when the element has no id.
    /// </summary>
    private static long Id(JsonElement element) => element.GetProperty("id").GetInt64();

    /// <summary>
    /// Returns null for non-objects, missing properties and non-string values; numbers are not
    /// converted.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Two decimals with a dot whatever the machine culture, e.g. 12.5 gives 12.50.
    /// </summary>
    private static string Price(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns line breaks into spaces and keeps at most 300 characters for exception messages.
    /// </summary>
    private static string Truncate(string text)
    {
        var plain = text.Replace("\r", " ").Replace("\n", " ");
        return plain.Length <= 300 ? plain : plain[..300];
    }
}
