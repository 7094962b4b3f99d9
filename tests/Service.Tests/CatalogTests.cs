/*
 * Integration tests that browse the catalogue and set publication rules through the HTTP API,
 * using the ServiceFactory class fixture shared by both tests in this class. Each test first calls
 * ReadCatalogAsync, which runs the setup dry run so the service holds products to list. xUnit
 * builds a new instance of this class for each test, so _client is only reused within one test.
 * Tags, category mappings and saved rules stay in the shared factory, so a change made by one test
 * can be seen by the other.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GALRALIX.Connector.Service.Tests;

/// <summary>Browsing and publication rules over a catalogue read from the PHC stand-in by the setup dry run.</summary>
public class CatalogTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    /// <summary>
    /// Null until a dry run has succeeded on this instance, then the configured client that later
    /// calls return.
    /// </summary>
    private HttpClient? _client;

    /// <summary>
    /// The client is cached only after the dry run succeeds and reports products, so a failed setup
    /// is retried on the next call.
    /// </summary>
    private async Task<HttpClient> ReadCatalogAsync()
    {
        if (_client is not null) return _client;
        var client = await factory.ConfiguredClientAsync();
        var dryRun = await client.PostAsync("/api/setup/dry-run", null);
        dryRun.EnsureSuccessStatusCode();
        // Every later assertion needs products, so a dry run that reads zero parents fails here
        // rather than further down.
        Assert.True((await dryRun.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("parentCount").GetInt32() > 0);
        return _client = client;
    }

    [Fact]
    public async Task Products_can_be_listed_searched_filtered_opened_tagged_and_their_families_mapped()
    {
        var client = await ReadCatalogAsync();

        var filters = await client.GetFromJsonAsync<JsonElement>("/api/catalog/products/filters");
        // Indexing [0] throws if the filters list no families.
        var family = filters.GetProperty("families")[0].GetString()!;
        var all = await client.GetFromJsonAsync<JsonElement>("/api/catalog/products/search");
        // The family is escaped because its name may hold spaces or reserved characters, and
        // limit=500 lets the items array hold the family's products for the per-item check below.
        var inFamily = await client.GetFromJsonAsync<JsonElement>($"/api/catalog/products/search?family={Uri.EscapeDataString(family)}&limit=500");
        Assert.Equal(filters.GetProperty("totalProducts").GetInt32(), all.GetProperty("total").GetInt32());
        // The range 1 to total-1 shows the filter narrows the list: the family has products but
        // not all of them, which needs at least two families in the catalogue.
        Assert.InRange(inFamily.GetProperty("total").GetInt32(), 1, all.GetProperty("total").GetInt32() - 1);
        Assert.All(inFamily.GetProperty("items").EnumerateArray(), x => Assert.Equal(family, x.GetProperty("phcFamily").GetString()));
        // A 121-character search term is refused with 400 rather than searched.
        Assert.Equal(400, (int)(await client.GetAsync("/api/catalog/products?q=" + new string('x', 121))).StatusCode);

        var key = inFamily.GetProperty("items")[0].GetProperty("parentKey").GetString()!;
        // Tags are trimmed, blanks dropped and case-insensitive duplicates removed, keeping the
        // first spelling and the order: " Verão " becomes "Verão", "verão" and "" are dropped, and
        // "Novidade" stays.
        var tagged = await client.PutAsJsonAsync($"/api/taxonomies/tags/{key}", new { tags = new[] { " Verão ", "verão", "", "Novidade" } });
        Assert.Equal(["Verão", "Novidade"], (await tagged.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("tags").EnumerateArray().Select(x => x.GetString()));
        var detail = await client.GetFromJsonAsync<JsonElement>($"/api/catalog/products/{key}");
        Assert.Equal(key, detail.GetProperty("product").GetProperty("parentKey").GetString());
        // The detail view reads back the two tags that survived the cleanup.
        Assert.Equal(2, detail.GetProperty("tags").GetArrayLength());
        // Photos come back as an array even when the product has none.
        Assert.Equal(JsonValueKind.Array, detail.GetProperty("photos").ValueKind);
        Assert.Equal(404, (int)(await client.GetAsync("/api/catalog/products/NAO-EXISTE")).StatusCode);

        // A path of only whitespace is refused before the valid mapping is stored.
        Assert.Equal(400, (int)(await client.PostAsJsonAsync($"/api/taxonomies/categories/{family}", new { wooCategoryPath = " ", ignore = false })).StatusCode);
        (await client.PostAsJsonAsync($"/api/taxonomies/categories/{family}", new { wooCategoryPath = "Homem > Camisas", ignore = false })).EnsureSuccessStatusCode();
        var categories = await client.GetFromJsonAsync<JsonElement>("/api/taxonomies/categories");
        // Single also checks that the family appears exactly once in the list of mappings.
        var mapped = categories.EnumerateArray().Single(x => x.GetProperty("family").GetString() == family);
        Assert.Equal("Homem > Camisas", mapped.GetProperty("wooPath").GetString());
    }

    [Fact]
    public async Task Publication_rules_are_previewed_and_saved()
    {
        var client = await ReadCatalogAsync();

        // With the default rules nothing is excluded, so eligible equals total.
        var state = await client.GetFromJsonAsync<JsonElement>("/api/publication/state");
        var total = state.GetProperty("preview").GetProperty("totalProducts").GetInt32();
        Assert.Equal(total, state.GetProperty("preview").GetProperty("eligibleProducts").GetInt32());
        var firstFamily = state.GetProperty("categories")[0];
        // Selects the keys of the first category group, so that group's products are the ones
        // kept.
        var rules = new
        {
            categoryMode = 1, selectedCategoryKeys = firstFamily.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("key").GetString()).ToArray(),
            tagMode = 0, selectedTags = Array.Empty<string>(), includeProductsWithoutTags = true, photoPolicy = 0,
        };

        // Preview computes the result without storing the rules.
        var preview = await client.PostAsJsonAsync("/api/publication/preview", rules);
        var expected = firstFamily.GetProperty("productCount").GetInt32();
        Assert.Equal(expected, (await preview.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("eligibleProducts").GetInt32());

        var saved = await (await client.PostAsJsonAsync("/api/publication/rules", rules)).Content.ReadFromJsonAsync<JsonElement>();
        // Saving returns its own preview; with 10 products and a group of 4, excludedByCategory is
        // 6.
        Assert.Equal(total - expected, saved.GetProperty("preview").GetProperty("excludedByCategory").GetInt32());
        var after = await client.GetFromJsonAsync<JsonElement>("/api/publication/state");
        // The stored rules are read back from a fresh state request.
        Assert.Equal(1, after.GetProperty("rules").GetProperty("categoryMode").GetInt32());
    }
}
