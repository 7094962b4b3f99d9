using System.Net;
using System.Text.Json;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Infrastructure.WooCommerce;

namespace WooCommerce.Tests;

public sealed class WooCommerceClientTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Dress is a variable parent with two variants that differ only by colour. Both are size M at
    /// 29.90 with rate 0.23 under the standard class; stock is 3 and 0.
    /// </summary>
    private static readonly CatalogParent Dress = new("VEST-01", CatalogProductKind.Variable, "Vestido", "Marca X", "VEST", null, null, false,
        [new("VEST-01-AZ", "Azul", "M", 29.90m, 3, 0.23m, "standard", true), new("VEST-01-PR", "Preto", "M", 29.90m, 0, 0.23m, "standard", true)]);

    // Resolved as the pilot sync resolves them: every taxonomy through the client.
    private static async Task<WooCatalogBindings> BindAsync(WooCommerceClient woo)
    {
        // Each attribute term is resolved before the binding names it.
        var cor = await woo.ResolveGlobalAttributeAsync("Cor", Ct);
        foreach (var option in new[] { "Azul", "Preto" }) await woo.ResolveAttributeTermAsync(cor, option, Ct);
        return new(await woo.ResolveBrandAsync("Marca X", Ct), await woo.ResolveCategoryPathAsync(["Mulher", "Vestidos"], Ct),
            [await woo.ResolveTagAsync("2026", Ct)], [new WooAttributeBinding(cor, "Cor", ["Azul", "Preto"], true, true)]);
    }

    /// <summary>
    /// Variations are told apart by the single bound attribute, keyed by its id and set to the
    /// variant's colour.
    /// </summary>
    private static WooVariantBindings Options(CatalogVariant variant, WooCatalogBindings bindings)
        => new(new Dictionary<long, string> { [bindings.Attributes![0].AttributeId] = variant.Color });

    /// <summary>
    /// The variation ids come back in the order of Dress.Variants.
    /// </summary>
    private static async Task<(long Id, long[] Variations, WooCatalogBindings Bindings)> CreateAsync(WooCommerceClient woo)
    {
        var bindings = await BindAsync(woo);
        var id = await woo.CreateVariableParentAsync(Dress, bindings, Ct);
        return (id, [await woo.CreateVariationAsync(id, Dress.Variants[0], Options(Dress.Variants[0], bindings), Ct),
            await woo.CreateVariationAsync(id, Dress.Variants[1], Options(Dress.Variants[1], bindings), Ct)], bindings);
    }

    /// <summary>
    /// Array fields are reduced to their items' names joined by commas, so a category list holding
    /// only Vestidos reads Vestidos. Any other field is its JSON value as text.
    /// </summary>
    private static string Get(JsonElement post, string name) => post.GetProperty(name).ValueKind == JsonValueKind.Array
        ? string.Join(",", post.GetProperty(name).EnumerateArray().Select(x => x.GetProperty("name").GetString()))
        : post.GetProperty(name).ToString();

    [Fact]
    public async Task Creates_and_updates_a_variable_parent_with_its_variations()
    {
        await using var shop = await TestShop.StartAsync();
        var (id, variations, bindings) = await CreateAsync(shop.Woo);

        // The parent is found by its key and returns that key, which shows the key was stored with
        // it.
        Assert.Equal((id, "VEST-01"), await shop.Woo.FindParentByZgKeyAsync("VEST-01", Ct) is { } found ? (found.Id, found.ParentKey) : default);
        Assert.Equal(variations, (await shop.Woo.ListVariationsAsync(id, Ct)).Select(v => v.Id));
        var product = shop.Post(id);
        // Only the leaf category, Vestidos, is attached to the product, not the whole path.
        Assert.Equal(["variable", "publish", "Marca X", "Vestidos", "2026", "Cor"],
            new[] { "type", "status", "brands", "categories", "tags", "attributes" }.Select(x => Get(product, x)));
        // The price is stored as the text 29.90, and the first variation carries the option Azul.
        Assert.Equal("29.90 Azul", Get(shop.Post(variations[0]), "regular_price") + " " + shop.Post(variations[0]).GetProperty("attributes")[0].GetProperty("option"));
        // Resolving again finds what exists instead of creating it twice; the category sits under its parent.
        var again = await BindAsync(shop.Woo);
        Assert.Equal((bindings.BrandId, bindings.CategoryId, bindings.TagIds![0]), (again.BrandId, again.CategoryId, again.TagIds![0]));
        lock (shop.Host.Store) Assert.Equal(["Mulher:0", $"Vestidos:{bindings.CategoryId - 1}"], shop.Host.Store.TermsOf("product_cat").Select(t => $"{t["name"]}:{t["parent"]}"));

        // with copies the variant and changes only the price.
        var dearer = Dress.Variants[0] with { RegularPrice = 35m };
        await shop.Woo.UpdateVariableParentAsync(id, Dress with { Name = "Vestido longo" }, bindings, Ct);
        await shop.Woo.UpdateVariationAsync(id, variations[0], dearer, Options(dearer, bindings), Ct);
        // The new price is written with two decimals, so 35 is held as 35.00.
        Assert.Equal("Vestido longo Marca X 35.00", $"{Get(shop.Post(id), "name")} {Get(shop.Post(id), "brands")} {Get(shop.Post(variations[0]), "regular_price")}");
    }

    [Fact]
    public async Task IfChanged_sends_nothing_when_nothing_drifted_and_only_the_drift_otherwise()
    {
        await using var shop = await TestShop.StartAsync();
        var (id, variations, bindings) = await CreateAsync(shop.Woo);
        var (v, vid, options) = (Dress.Variants[0], variations[0], Options(Dress.Variants[0], bindings));
        // Stamps joins the modified times of the parent and the first variation. If the result is
        // unchanged, no write reached either of them.
        string Stamps() => Get(shop.Post(id), "date_modified_gmt") + Get(shop.Post(vid), "date_modified_gmt");
        var before = Stamps();

        // Both IfChanged calls return false when the shop already matches.
        Assert.False(await shop.Woo.UpdateVariableParentIfChangedAsync(id, Dress, bindings, Ct));
        Assert.False(await shop.Woo.UpdateVariationIfChangedAsync(id, vid, v, options, Ct));
        Assert.Equal(before, Stamps());

        // Someone edits the price in the shop; the next sync puts back only the managed value.
        await shop.ShopWriteAsync(HttpMethod.Put, $"products/{id}/variations/{vid}", new { regular_price = "1.00", description = "nota" });
        // After the outside write, only the drifted price is sent back: it returns to 29.90 while
        // the unmanaged description stays.
        Assert.True(await shop.Woo.UpdateVariationIfChangedAsync(id, vid, v, options, Ct));
        Assert.Equal("29.90 nota", Get(shop.Post(vid), "regular_price") + " " + Get(shop.Post(vid), "description"));
    }

    [Fact]
    public async Task An_ambiguous_name_is_refused_instead_of_guessed()
    {
        await using var shop = await TestShop.StartAsync();
        // WordPress takes a second term of the same name only under a slug of its own.
        foreach (var (path, name, slug) in new[] { ("tags", "Verão", "verao-2"), ("categories", "Mulher", "mulher-2") })
        {
            // Each name is created twice, the second time under its own slug.
            await shop.ShopWriteAsync(HttpMethod.Post, "products/" + path, new { name });
            await shop.ShopWriteAsync(HttpMethod.Post, "products/" + path, new { name, slug });
        }

        // With two tags and two root categories of the same name, resolution throws rather than
        // picking one.
        await Assert.ThrowsAsync<WooTaxonomyAmbiguityException>(() => shop.Woo.ResolveTagAsync("Verão", Ct));
        await Assert.ThrowsAsync<WooCategoryAmbiguityException>(() => shop.Woo.ResolveCategoryPathAsync(["Mulher", "Vestidos"], Ct));
        // There are still two categories: the refused path created neither Vestidos nor another
        // Mulher.
        lock (shop.Host.Store) Assert.Equal(2, shop.Host.Store.TermsOf("product_cat").Count);
    }

    [Fact]
    public async Task A_sku_held_by_another_product_and_a_missing_product_are_reported()
    {
        await using var shop = await TestShop.StartAsync();
        // A simple product takes VEST-01 as its SKU first, saved with the Draft policy.
        var other = await shop.Woo.CreateProductAsync(new NormalizedProduct("VEST-01", "Outro", 10m, 1, "standard", true, null), InactiveProductPolicy.Draft, Ct);

        // Creating the parent with that SKU throws, and the exception names the product holding
        // it.
        var conflict = await Assert.ThrowsAsync<WooSkuConflictException>(() => shop.Woo.CreateVariableParentAsync(Dress, new WooCatalogBindings(), Ct));
        Assert.Equal(other, conflict.ResourceId);
        // The product holding the key was not made by the connector: no parent key in its meta.
        Assert.Null((await shop.Woo.FindParentByZgKeyAsync("VEST-01", Ct))!.ParentKey);
        // FindParentByIdAsync returns null for a product that lacks the parent key, as it does for
        // an id that does not exist.
        Assert.Null(await shop.Woo.FindParentByIdAsync(other, "VEST-01", Ct));

        Assert.Null(await shop.Woo.FindParentByIdAsync(99999, "VEST-01", Ct));
        // Updating a missing id surfaces the shop's 404 and its error code in
        // WooCommerceHttpException.
        var missing = await Assert.ThrowsAsync<WooCommerceHttpException>(() => shop.Woo.UpdateVariableParentAsync(99999, Dress, new WooCatalogBindings(), Ct));
        Assert.Equal((HttpStatusCode.NotFound, "woocommerce_rest_product_invalid_id"), (missing.StatusCode, missing.RemoteCode));
    }
}
