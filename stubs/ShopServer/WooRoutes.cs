// Part of the shop stand-in (stubs/ShopServer); not part of the product.
// The WooCommerce REST v3 routes the connector calls, answered from what the store was sent.
using System.Text.Json.Nodes;
using static ShopServer.ShopStore;

namespace ShopServer;

/// <summary>
/// Products, variations, attributes and terms exist only in the in-memory store, and each answer is
/// built from what requests wrote there. Product responses therefore carry only the fields NewPost
/// sets plus whatever a request sent, rather than WooCommerce's full product schema.
/// </summary>
public static class WooRoutes
{
    public static void MapWooRoutes(this WebApplication app, ShopStore store, ShopServerSettings settings)
    {
        var wc = app.MapGroup("/wp-json/wc/v3")
            .AddEndpointFilter(Rest.BasicAuth(settings.WooConsumerKey, settings.WooConsumerSecret, "woocommerce_rest_authentication_error"));

        // The real system_status reports many more sections. This one gives only the home and site
        // URLs, both taken from the request, and the version from the settings.
        wc.MapGet("/system_status", (HttpRequest r) => Results.Json(new JsonObject
        {
            ["environment"] = new JsonObject
            {
                ["home_url"] = $"{r.Scheme}://{r.Host}",
                ["site_url"] = $"{r.Scheme}://{r.Host}",
                ["version"] = settings.WooCommerceVersion,
            },
        }));

        // Non-standard classes get their slug as their name here, where WooCommerce returns the
        // configured display name, such as "Reduced rate".
        wc.MapGet("/taxes/classes", () => Results.Json(settings.TaxClasses.Prepend("standard")
            .Select(slug => new { slug, name = slug == "standard" ? "Standard" : slug })));

        wc.MapGet("/products", (HttpRequest r) =>
        {
            var skus = r.Query["sku"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var status = r.Query["status"].ToString() is { Length: > 0 } s ? s : "any";
            // Search matches only the product name here, while WordPress search also looks in the
            // content and excerpt.
            var search = r.Query["search"].ToString();
            lock (store)
                return Rest.Page(r, store.Posts.Values
                    .Where(p => Str(p["type"]) != "variation")
                    .Where(p => status == "any" ? Str(p["status"]) != "trash" : Str(p["status"]) == status)
                    .Where(p => skus.Length == 0 || skus.Contains(Str(p["sku"]), StringComparer.OrdinalIgnoreCase))
                    .Where(p => search.Length == 0 || (Str(p["name"]) ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => Long(p["id"])));
        });

        wc.MapGet("/products/{id:long}", (long id) =>
        {
            lock (store)
                return FindProduct(store, id) is { } p ? Results.Json(p.DeepClone()) : MissingProduct();
        });

        wc.MapPost("/products", async (HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            lock (store)
                return Save(store, NewPost("simple"), body, created: true);
        });

        wc.MapMethods("/products/{id:long}", ["PUT", "POST", "PATCH"], async (long id, HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            lock (store)
                return FindProduct(store, id) is { } p ? Save(store, p, body, created: false) : MissingProduct();
        });

        wc.MapGet("/products/{id:long}/variations", (long id, HttpRequest r) =>
        {
            lock (store)
                return FindProduct(store, id) is null ? MissingProduct()
                    : Rest.Page(r, store.Posts.Values.Where(v => IsVariationOf(v, id)).OrderBy(v => Long(v["id"])));
        });

        wc.MapGet("/products/{id:long}/variations/{variationId:long}", (long id, long variationId) =>
        {
            lock (store)
                return store.Posts.TryGetValue(variationId, out var v) && IsVariationOf(v, id) ? Results.Json(v.DeepClone()) : MissingVariation();
        });

        wc.MapPost("/products/{id:long}/variations", async (long id, HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            lock (store)
            {
                if (FindProduct(store, id) is not { } parent) return MissingProduct();
                var variation = NewPost("variation");
                variation["parent_id"] = id;
                var result = Save(store, variation, body, created: true);
                if (store.Posts.ContainsKey(Long(variation["id"])))
                    ((JsonArray)parent["variations"]!).Add(Long(variation["id"]));
                return result;
            }
        });

        wc.MapMethods("/products/{id:long}/variations/{variationId:long}", ["PUT", "POST", "PATCH"], async (long id, long variationId, HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            lock (store)
                return store.Posts.TryGetValue(variationId, out var v) && IsVariationOf(v, id) ? Save(store, v, body, created: false) : MissingVariation();
        });

        wc.MapGet("/products/attributes", () =>
        {
            lock (store)
                return Results.Json(store.Attributes.Select(a => a.DeepClone()).ToList());
        });

        wc.MapPost("/products/attributes", async (HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            var name = Str(body["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) return Rest.Error(400, "rest_missing_callback_param", "Parâmetro em falta: name.");
            var slug = "pa_" + Slugify(Str(body["slug"]) ?? name);
            lock (store)
            {
                if (store.Attributes.Any(a => Str(a["slug"]) == slug))
                    return Rest.Error(400, "woocommerce_rest_cannot_create", $"O slug \"{slug}\" já está em uso.");
                var attribute = new JsonObject
                {
                    ["id"] = store.NextAttributeId(), ["name"] = name, ["slug"] = slug,
                    ["type"] = Str(body["type"]) ?? "select", ["order_by"] = Str(body["order_by"]) ?? "menu_order",
                    ["has_archives"] = body["has_archives"]?.DeepClone() ?? false,
                };
                store.Attributes.Add(attribute);
                return Results.Json(attribute.DeepClone(), statusCode: 201);
            }
        });

        MapTerms(wc, store, "/products/categories", _ => "product_cat", hierarchical: true);
        MapTerms(wc, store, "/products/tags", _ => "product_tag", hierarchical: false);
        MapTerms(wc, store, "/products/brands", _ => "product_brand", hierarchical: true);
        MapTerms(wc, store, "/products/attributes/{attributeId:long}/terms",
            r => long.TryParse(r.RouteValues["attributeId"]?.ToString(), out var id) && store.Attributes.Any(a => Long(a["id"]) == id)
                ? "pa:" + id : null,
            hierarchical: false);
    }

    private static void MapTerms(RouteGroupBuilder wc, ShopStore store, string route, Func<HttpRequest, string?> taxonomyOf, bool hierarchical)
    {
        wc.MapGet(route, (HttpRequest r) =>
        {
            var search = r.Query["search"].ToString();
            var parent = r.Query["parent"].ToString();
            lock (store)
            {
                if (taxonomyOf(r) is not { } taxonomy) return MissingTaxonomy();
                return Rest.Page(r, store.TermsOf(taxonomy)
                    .Where(t => search.Length == 0 || Str(t["name"])!.Contains(search, StringComparison.OrdinalIgnoreCase) || Str(t["slug"])!.Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Where(t => parent.Length == 0 || Str(t["parent"]) == parent));
            }
        });

        wc.MapPost(route, async (HttpRequest r) =>
        {
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            var name = Str(body["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) return Rest.Error(400, "rest_missing_callback_param", "Parâmetro em falta: name.");
            var parent = hierarchical ? Long(body["parent"]) : 0;
            var askedSlug = Str(body["slug"]);
            lock (store)
            {
                if (taxonomyOf(r) is not { } taxonomy) return MissingTaxonomy();
                var terms = store.TermsOf(taxonomy);
                if (parent != 0 && !terms.Any(t => Long(t["id"]) == parent))
                    return Rest.Error(400, "rest_term_invalid", "O termo pai não existe.");
                // As in WordPress, a second term with the same name at the same level needs a slug of its own.
                var same = terms.FirstOrDefault(t => Str(t["name"])!.Equals(name, StringComparison.OrdinalIgnoreCase) && Long(t["parent"]) == parent);
                if (same is not null && (askedSlug is null || Slugify(askedSlug) == Str(same["slug"])))
                    return Rest.Error(400, "term_exists", "Já existe um termo com este nome e este pai.", Long(same["id"]));
                var slug = Slugify(askedSlug ?? name);
                if (askedSlug is not null && terms.Any(t => Str(t["slug"]) == slug))
                    return Rest.Error(400, "duplicate_term_slug", $"O slug \"{slug}\" já está em uso por outro termo.");
                for (var n = 2; terms.Any(t => Str(t["slug"]) == slug); n++) slug = Slugify(name) + "-" + n;
                // A new term has only these fields. Its count stays 0 however many products use
                // the term, and categories lack WooCommerce's image, display and menu_order
                // fields.
                var term = new JsonObject
                {
                    ["id"] = store.NextTermId(), ["name"] = name, ["slug"] = slug, ["parent"] = parent,
                    ["description"] = Str(body["description"]) ?? "", ["count"] = 0,
                };
                terms.Add(term);
                return Results.Json(term.DeepClone(), statusCode: 201);
            }
        });
    }

    private static JsonObject? FindProduct(ShopStore store, long id)
        => store.Posts.TryGetValue(id, out var p) && Str(p["type"]) != "variation" ? p : null;

    private static bool IsVariationOf(JsonObject post, long parentId)
        => Str(post["type"]) == "variation" && Long(post["parent_id"]) == parentId;

    private static IResult MissingProduct() => Rest.Error(404, "woocommerce_rest_product_invalid_id", "ID inválido.");
    private static IResult MissingVariation() => Rest.Error(404, "woocommerce_rest_product_variation_invalid_id", "ID de variação inválido.");
    private static IResult MissingTaxonomy() => Rest.Error(404, "woocommerce_rest_taxonomy_invalid", "O recurso não existe.");

    private static JsonObject NewPost(string type)
    {
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
        var post = new JsonObject
        {
            ["id"] = 0, ["name"] = "", ["type"] = type, ["status"] = "publish", ["sku"] = "",
            ["price"] = "", ["regular_price"] = "", ["manage_stock"] = false, ["stock_quantity"] = null,
            ["tax_status"] = "taxable", ["tax_class"] = "", ["attributes"] = new JsonArray(), ["meta_data"] = new JsonArray(),
            ["date_created_gmt"] = now,
        };
        if (type == "variation")
        {
            post["image"] = null;
            return post;
        }
        post["featured"] = false;
        post["catalog_visibility"] = "visible";
        foreach (var list in new[] { "categories", "tags", "brands", "images", "variations" })
            post[list] = new JsonArray();
        return post;
    }

    /// <summary>Refuses what WooCommerce refuses, before anything changes: a used SKU, an unknown image.</summary>
    private static IResult? Reject(ShopStore store, JsonObject post, JsonObject body)
    {
        var id = Long(post["id"]);
        if (Str(body["sku"])?.Trim() is { Length: > 0 } sku &&
            store.Posts.Values.FirstOrDefault(p => Long(p["id"]) != id && Str(p["status"]) != "trash"
                && sku.Equals(Str(p["sku"]), StringComparison.OrdinalIgnoreCase)) is { } holder)
            return Rest.Error(400, "product_invalid_sku", "SKU inválido ou duplicado.", Long(holder["id"]));
        // Every image is looked up by its id alone, so an image given only by src is checked as id
        // 0. WooCommerce would instead download that src and attach it.
        var images = (body["images"] as JsonArray ?? []).Append(body["image"]).OfType<JsonObject>();
        foreach (var image in images)
            if (!store.Media.ContainsKey(Long(image["id"])))
                return Rest.Error(400, "woocommerce_product_invalid_image_id", $"#{Long(image["id"])} não é um ID de imagem válido.");
        return null;
    }

    private static IResult Save(ShopStore store, JsonObject post, JsonObject body, bool created)
    {
        if (Reject(store, post, body) is { } refused) return refused;
        var variation = Str(post["type"]) == "variation";
        foreach (var (name, value) in body)
        {
            switch (name)
            {
                case "id" or "parent_id" or "variations" or "date_created_gmt" or "date_modified_gmt":
                    break;
                case "categories": post[name] = TermRefs(store, "product_cat", value); break;
                case "tags": post[name] = TermRefs(store, "product_tag", value); break;
                case "brands": post[name] = TermRefs(store, "product_brand", value); break;
                case "images":
                    post[name] = new JsonArray((value as JsonArray ?? []).OfType<JsonObject>().Select(i => (JsonNode)ImageRef(store, Long(i["id"]))).ToArray());
                    break;
                case "image":
                    post[name] = value is JsonObject image ? ImageRef(store, Long(image["id"])) : null;
                    break;
                case "attributes": post[name] = AttributeRefs(store, value, variation); break;
                case "meta_data": MergeMeta(store, post, value); break;
                // Price always copies regular_price here, and sale_price is stored as sent without
                // affecting it. In WooCommerce, price is read-only and becomes the sale price
                // while a sale runs. A price sent in the body falls through to the default branch
                // and is stored as given.
                case "regular_price":
                    post[name] = value?.DeepClone();
                    post["price"] = value?.DeepClone();
                    break;
                default: post[name] = value?.DeepClone(); break;
            }
        }
        // WooCommerce stamps every save, so a reader can tell whether anything was written.
        post["date_modified_gmt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffff");
        if (created)
        {
            post["id"] = store.NextPostId();
            store.Posts[Long(post["id"])] = post;
        }
        return Results.Json(post.DeepClone(), statusCode: created ? 201 : 200);
    }

    private static JsonArray TermRefs(ShopStore store, string taxonomy, JsonNode? value)
        => new((value as JsonArray ?? []).OfType<JsonObject>()
            .Select(x => store.TermsOf(taxonomy).FirstOrDefault(t => Long(t["id"]) == Long(x["id"])))
            .OfType<JsonObject>()
            .Select(t => (JsonNode)new JsonObject { ["id"] = Long(t["id"]), ["name"] = Str(t["name"]), ["slug"] = Str(t["slug"]) })
            .ToArray());

    private static JsonObject ImageRef(ShopStore store, long id)
    {
        var media = store.Media[id];
        return new JsonObject
        {
            ["id"] = id, ["src"] = Str(media["source_url"]), ["name"] = Str(media["slug"]), ["alt"] = Str(media["alt_text"]),
        };
    }

    private static JsonArray AttributeRefs(ShopStore store, JsonNode? value, bool variation)
    {
        var result = new JsonArray();
        foreach (var (item, position) in (value as JsonArray ?? []).OfType<JsonObject>().Select((x, i) => (x, i)))
        {
            var id = Long(item["id"]);
            var global = store.Attributes.FirstOrDefault(a => Long(a["id"]) == id);
            var name = global is null ? Str(item["name"]) : Str(global["name"]);
            result.Add(variation
                ? new JsonObject { ["id"] = id, ["name"] = name, ["option"] = Str(item["option"]) }
                : new JsonObject
                {
                    ["id"] = id, ["name"] = name, ["position"] = position,
                    ["visible"] = item["visible"]?.DeepClone() ?? false, ["variation"] = item["variation"]?.DeepClone() ?? false,
                    ["options"] = item["options"]?.DeepClone() ?? new JsonArray(),
                });
        }
        return result;
    }

    // Meta is merged by key, as update_meta_data does: a known key takes the new value, others are added.
    private static void MergeMeta(ShopStore store, JsonObject post, JsonNode? value)
    {
        var meta = (JsonArray)post["meta_data"]!;
        foreach (var item in (value as JsonArray ?? []).OfType<JsonObject>())
        {
            var key = Str(item["key"]);
            if (meta.OfType<JsonObject>().FirstOrDefault(m => Str(m["key"]) == key) is { } existing)
                existing["value"] = item["value"]?.DeepClone();
            else
                meta.Add(new JsonObject { ["id"] = store.NextMetaId(), ["key"] = key, ["value"] = item["value"]?.DeepClone() });
        }
    }
}
