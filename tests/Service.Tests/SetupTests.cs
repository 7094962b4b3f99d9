using System.Net.Http.Json;
using System.Text.Json;

namespace GALRALIX.Connector.Service.Tests;

/// <summary>
/// IClassFixture gives all three tests one ServiceFactory, so they share one data root and one
/// service. A connection saved by one test stays saved for the others, so each test saves what it
/// checks itself.
/// </summary>
public class SetupTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    [Fact]
    public async Task Phc_connection_is_saved_tested_and_diagnosed()
    {
        var client = await factory.CsrfClientAsync();
        var phc = factory.StartPhc();

        // A wrong password fails the connection test, and the save is refused with 400 and success
        // false.
        var wrong = await client.PostAsJsonAsync("/api/setup/phc", ServiceFactory.PhcRequest(phc, password: "errada"));
        Assert.Equal(400, (int)wrong.StatusCode);
        Assert.False((await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // A login that may write is accepted but reported, so the admin can swap it for a read-only one.
        var writer = await client.PostAsJsonAsync("/api/setup/phc", ServiceFactory.PhcRequest(phc, "phc_admin", "Escrita.2026"));
        Assert.True((await writer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("writePermissionsDetected").GetBoolean());

        // The read-only login is saved last, so it is the connection that the state and diagnostic
        // calls below report on.
        var reader = await client.PostAsJsonAsync("/api/setup/phc", ServiceFactory.PhcRequest(phc));
        var check = await reader.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(check.GetProperty("success").GetBoolean());
        Assert.False(check.GetProperty("writePermissionsDetected").GetBoolean());

        var state = await client.GetFromJsonAsync<JsonElement>("/api/setup/state");
        Assert.Equal(ServiceFactory.PhcUser, state.GetProperty("phc").GetProperty("username").GetString());
        // The state names the user but gives only a flag for the password.
        Assert.True(state.GetProperty("phcPasswordSaved").GetBoolean());

        var diagnostic = await client.GetAsync("/api/diagnostics/phc-catalog");
        diagnostic.EnsureSuccessStatusCode();
        Assert.Equal("application/json", diagnostic.Content.Headers.ContentType?.MediaType);
        // The diagnostic output is searched as plain text, so the password must not appear
        // anywhere in it, not only in a named field.
        Assert.DoesNotContain(ServiceFactory.PhcPassword, await diagnostic.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Shop_and_wordpress_media_are_saved_and_tested()
    {
        var client = await factory.CsrfClientAsync();
        var shop = await factory.StartShopAsync();

        // A wrong consumer secret fails the store test and is refused with 400.
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("/api/setup/woocommerce", ServiceFactory.ShopRequest(shop, "cs_errado"))).StatusCode);
        var woo = await client.PostAsJsonAsync("/api/setup/woocommerce", ServiceFactory.ShopRequest(shop));
        Assert.True((await woo.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // The tax classes are read from the saved shop. The rules test maps to reduced-rate, so
        // that class must be listed here.
        var classes = await client.GetFromJsonAsync<string[]>("/api/setup/woocommerce/tax-classes");
        Assert.Contains("reduced-rate", classes!);

        var http = await client.PostAsJsonAsync("/api/setup/wordpress-media", new { siteUrl = "http://localhost/", username = "x", applicationPassword = "y" });
        Assert.Equal(400, (int)http.StatusCode);
        (await client.PostAsJsonAsync("/api/setup/wordpress-media", new
        {
            siteUrl = shop.BaseUrl.ToString(), username = shop.Settings.WordPressUsername, applicationPassword = shop.Settings.WordPressApplicationPassword,
        })).EnsureSuccessStatusCode();
        (await client.PostAsync("/api/setup/wordpress-media/test", null)).EnsureSuccessStatusCode();

        // The names the setup pages read.
        var state = await client.GetFromJsonAsync<JsonElement>("/api/setup/state");
        Assert.Equal(shop.BaseUrl.ToString(), state.GetProperty("wooCommerce").GetProperty("storeUrl").GetString());
        Assert.Equal(shop.BaseUrl.ToString(), state.GetProperty("wordpressMedia").GetProperty("siteUrl").GetString());
        Assert.True(state.GetProperty("wordpressUsernameConfigured").GetBoolean());
        Assert.True(state.GetProperty("wordpressApplicationPasswordConfigured").GetBoolean());
        // The whole state JSON is searched, so the consumer secret must not leak through any
        // field.
        Assert.DoesNotContain(shop.Settings.WooConsumerSecret, state.GetRawText());
    }

    [Fact]
    public async Task Rules_take_only_tax_classes_the_shop_has_and_complete_the_readiness()
    {
        // ConfiguredClientAsync turns the scheduled read off, then saves the database, the shop,
        // and rules that map rate 23 to standard and rate 6 to reduced-rate.
        var client = await factory.ConfiguredClientAsync();

        var unknown = await client.PostAsJsonAsync("/api/setup/rules", ServiceFactory.RulesRequest(new { phcRate = 13, wooTaxClassSlug = "intermedia" }));
        Assert.Equal(400, (int)unknown.StatusCode);
        Assert.Equal("intermedia", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("missing")[0].GetString());
        // Rules with no tax mappings at all are refused too.
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("/api/setup/rules", ServiceFactory.RulesRequest())).StatusCode);

        // The refused calls left the saved rules as they were.
        var rules = (await client.GetFromJsonAsync<JsonElement>("/api/setup/state")).GetProperty("rules");
        Assert.Equal(2, rules.GetProperty("taxMappings").GetArrayLength());
        // The 15 sent as syncIntervalMinutes comes back as a time span string, 00:15:00.
        Assert.Equal("00:15:00", rules.GetProperty("syncInterval").GetString());

        var health = await client.GetFromJsonAsync<JsonElement>("/api/health");
        // With both connections and the rules saved, health turns ready and reports a passing test
        // for each side.
        Assert.True(health.GetProperty("ready").GetBoolean());
        Assert.True(health.GetProperty("phc").GetProperty("success").GetBoolean());
        Assert.True(health.GetProperty("woo").GetProperty("success").GetBoolean());
    }
}
