/*
 * Exercises the product photo API on product CAM001 after a setup dry run. A supplier is
 * configured for the brand ATLANTICO, searched for candidate images, which are previewed and
 * imported under their suggested colours. An own PNG is then uploaded to the colour Branco and
 * read back, and a file that is not an image is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GALRALIX.Connector.Service.Tests;

public sealed class PhotoTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    [Fact]
    public async Task Photos_are_uploaded_and_supplier_photos_imported()
    {
        var client = await factory.ConfiguredClientAsync();
        (await client.PostAsync("/api/setup/dry-run", null)).EnsureSuccessStatusCode();

        // Supplier site: search, preview and import of the photos of CAM001 under its own colours.
        var shop = await factory.StartShopAsync();
        // The factory's supplier site port is set to the started shop's port before the supplier
        // is configured.
        factory.SupplierSitePort = shop.Port;
        (await client.PostAsJsonAsync("/api/media/suppliers/settings", new
        {
            suppliers = new[] { new { id = "fornecedor", name = "Fornecedor", brands = new[] { "ATLANTICO" }, searchUrl = "https://fornecedor.example/pesquisa?q={ref}", kind = "" } },
        })).EnsureSuccessStatusCode();
        // The search returns a session id and candidate images, each with an id, a preview URL and
        // a suggested colour.
        var search = await Json(await client.PostAsJsonAsync("/api/media/suppliers/search", new { parentKey = "CAM001", supplierId = "fornecedor", reference = "CAM001", productUrl = "" }));
        var images = search.GetProperty("images").EnumerateArray().ToArray();
        Assert.Equal(2, images.Length);
        Assert.Contains(images, x => x.GetProperty("suggestedColor").GetString() == "Azul");
        // The preview URL is requested through the same client.
        var preview = await client.GetAsync(images[0].GetProperty("previewUrl").GetString());
        Assert.Equal("image/png", preview.Content.Headers.ContentType?.MediaType);
        // The import names the search session and the candidate ids, and marks each image as
        // primary.
        var imported = await Json(await client.PostAsJsonAsync("/api/media/suppliers/import", new
        {
            sessionId = search.GetProperty("sessionId").GetString(), parentKey = "CAM001",
            images = images.Select(x => new { candidateId = x.GetProperty("id").GetString(), color = x.GetProperty("suggestedColor").GetString(), primary = true }),
        }));
        // A null error on every item means every candidate was imported.
        Assert.All(imported.GetProperty("items").EnumerateArray(), x => Assert.Equal(JsonValueKind.Null, x.GetProperty("error").ValueKind));

        // Own upload: stored with its web copy, served back as WebP; a file that is no image is refused.
        var form = new MultipartFormDataContent { { new ByteArrayContent(await preview.Content.ReadAsByteArrayAsync()) { Headers = { ContentType = new("image/png") } }, "files", "azul.png" } };
        var uploaded = await Json(await client.PostAsync("/api/media/CAM001/Branco/upload", form));
        var assetId = uploaded.GetProperty("assets")[0].GetProperty("id").GetString();
        Assert.Equal("image/webp", (await client.GetAsync($"/api/media/assets/{assetId}")).Content.Headers.ContentType?.MediaType);
        // The .png name does not help: text content is refused.
        var notImage = new MultipartFormDataContent { { new ByteArrayContent("texto"u8.ToArray()), "files", "nota.png" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/media/CAM001/Branco/upload", notImage)).StatusCode);
        var detail = await client.GetFromJsonAsync<JsonElement>("/api/catalog/products/CAM001");
        Assert.Equal(2, detail.GetProperty("photos").GetArrayLength());
    }

    /// <summary>
    /// The body is read as text first, so a failed status prints the body as the assertion message.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonSerializer.Deserialize<JsonElement>(body);
    }
}
