using System.Net.Http.Json;
using System.Text.Json;
using GALRALIX.Connector.Service.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace GALRALIX.Connector.Service.Tests;

/// <summary>The scheduled catalogue read, the setup dry run and the automatic sync (cycles, failures, pause).</summary>
public class CatalogAutoSyncTests
{
    // Every PHC rate of the seed mapped, so the dry run has no blocking tax issue.
    private static readonly object[] AllRates =
        [new { phcRate = 23, wooTaxClassSlug = "standard" }, new { phcRate = 13, wooTaxClassSlug = "reduced-rate" }, new { phcRate = 6, wooTaxClassSlug = "reduced-rate" }];

    /// <summary>
    /// Polls every half second for up to 120 tries, about a minute, then throws a TimeoutException
    /// that names the url.
    /// </summary>
    internal static async Task<JsonElement> UntilAsync(HttpClient client, string url, Func<JsonElement, bool> done)
    {
        for (var i = 0; i < 120; i++)
        {
            var body = await client.GetFromJsonAsync<JsonElement>(url);
            if (done(body)) return body;
            await Task.Delay(500);
        }

        throw new TimeoutException(url);
    }

    /// <summary>Configured stand-ins with the scheduled read off, so it cannot hold the gate a test asks for.</summary>
    internal static async Task<HttpClient> ConfigureAsync(ServiceFactory factory)
    {
        var client = await factory.CsrfClientAsync();
        (await client.PostAsJsonAsync("/api/catalog-read/settings", new { enabled = false, intervalMinutes = 15 })).EnsureSuccessStatusCode();
        // The client ConfiguredClientAsync returns is discarded; callers keep using the first
        // client.
        await factory.ConfiguredClientAsync();
        return client;
    }

    /// <summary>
    /// The pause test passes a threshold of 1 and waits for the failing cycles to pause the
    /// schedule.
    /// </summary>
    private static object AutoSettings(bool enabled, int threshold = 3) => new
    {
        enabled, intervalMinutes = 5, maxProductsPerCycle = 50, failurePauseThreshold = threshold, ineligibleProductPolicy = 0,
    };

    [Fact]
    public async Task Catalogue_is_read_on_schedule_and_the_dry_run_completes_setup()
    {
        using var factory = new ServiceFactory();
        var client = await ConfigureAsync(factory);
        (await client.PostAsJsonAsync("/api/catalog-read/settings", new { enabled = true, intervalMinutes = 15 })).EnsureSuccessStatusCode();

        var read = await UntilAsync(client, "/api/catalog-read", x => x.GetProperty("state").GetProperty("status").GetString() == "completed");
        Assert.True(read.GetProperty("state").GetProperty("products").GetInt32() > 0);
        // After a completed read, the next run is set in the future.
        Assert.True(read.GetProperty("state").GetProperty("nextRunAt").GetDateTimeOffset() > DateTimeOffset.UtcNow);

        // The saved response shows 5000 minutes brought down to 1440, one day.
        var saved = await client.PostAsJsonAsync("/api/catalog-read/settings", new { enabled = false, intervalMinutes = 5000 });
        Assert.Equal(1440, (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("intervalMinutes").GetInt32());
        read = await client.GetFromJsonAsync<JsonElement>("/api/catalog-read");
        Assert.False(read.GetProperty("settings").GetProperty("enabled").GetBoolean());
        // With the read disabled, the next run time is null.
        Assert.Equal(JsonValueKind.Null, read.GetProperty("state").GetProperty("nextRunAt").ValueKind);

        await CompleteSetupAsync(client);
    }

    /// <summary>
    /// The seed holds two products that block on purpose (no family, not men's wear): a dry run
    /// with them leaves setup incomplete, and one after publication rules leave them out completes it.
    /// </summary>
    internal static async Task CompleteSetupAsync(HttpClient client)
    {
        (await client.PostAsJsonAsync("/api/setup/rules", ServiceFactory.RulesRequest(AllRates))).EnsureSuccessStatusCode();
        // With only tax rules saved, both seeded blocking products count, so setup stays
        // incomplete.
        var dryRun = await client.PostAsync("/api/setup/dry-run", null);
        Assert.Equal(2, (await dryRun.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("blockingCount").GetInt32());
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/setup/state")).GetProperty("completed").GetBoolean());

        var categories = (await client.GetFromJsonAsync<JsonElement>("/api/publication/state")).GetProperty("categories");
        // The product with no family has no category to select; the women's family is left out.
        var men = categories.EnumerateArray().Where(x => x.GetProperty("family").GetString() != "VESTIDOS")
            .SelectMany(x => x.GetProperty("items").EnumerateArray()).Select(x => x.GetProperty("key").GetString()).ToArray();
        (await client.PostAsJsonAsync("/api/publication/rules", new
        {
            categoryMode = 1, selectedCategoryKeys = men, tagMode = 0, selectedTags = Array.Empty<string>(), includeProductsWithoutTags = true, photoPolicy = 0,
        })).EnsureSuccessStatusCode();
        // With those rules the second dry run has no blocking product and 8 eligible parents, and
        // setup reads as completed.
        var result = await (await client.PostAsync("/api/setup/dry-run", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(0, result.GetProperty("blockingCount").GetInt32());
        Assert.Equal(8, result.GetProperty("eligibleParentCount").GetInt32());
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/setup/state")).GetProperty("completed").GetBoolean());
    }

    [Fact]
    public async Task A_cycle_writes_the_catalogue_to_the_shop_when_the_licence_gate_is_left_out()
    {
        using var factory = new UngatedServiceFactory();
        var client = await factory.CsrfClientAsync();
        // Before any configuration, enabling the automatic sync is refused with 400 and a
        // non-empty missing list.
        var refused = await client.PostAsJsonAsync("/api/catalog-auto/settings", AutoSettings(true));
        Assert.Equal(400, (int)refused.StatusCode);
        Assert.True((await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("missing").GetArrayLength() > 0);
        client = await ConfigureAsync(factory);

        // run-now returns the cycle's state in its response, so no polling is needed.
        var run = await client.PostAsync("/api/catalog-auto/run-now", null);
        run.EnsureSuccessStatusCode();
        var state = (await run.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state");
        // With the gate removed, no product fails, at least one succeeds and there is no error.
        Assert.Equal(0, state.GetProperty("lastFailedProducts").GetInt32());
        Assert.True(state.GetProperty("lastSucceededProducts").GetInt32() > 0);
        Assert.Equal(JsonValueKind.Null, state.GetProperty("lastError").ValueKind);

        var history = await client.GetFromJsonAsync<JsonElement>("/api/catalog-auto/history");
        Assert.Contains(history.GetProperty("entries").EnumerateArray(), x => x.GetProperty("action").GetString() == "created");
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/catalog-auto/runs")).GetProperty("entries").GetArrayLength() > 0);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/catalog-auto/status");
        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.False(status.GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task Refused_writes_are_listed_as_failures_and_failing_cycles_pause_the_schedule()
    {
        // This factory keeps the licence gate, and the test expects the cycle's writes to be
        // refused and listed as failures.
        using var factory = new ServiceFactory();
        var client = await ConfigureAsync(factory);

        var run = await client.PostAsync("/api/catalog-auto/run-now", null);
        var state = (await run.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state");
        Assert.True(state.GetProperty("lastFailedProducts").GetInt32() > 0);
        var failures = (await client.GetFromJsonAsync<JsonElement>("/api/catalog-auto/failures")).GetProperty("entries");
        var key = failures[0].GetProperty("parentKey").GetString();

        // A request with 21 keys is refused with 400, while a single failed key is retried and
        // fails again.
        var tooMany = Enumerable.Range(0, 21).Select(i => $"REF{i}").ToArray();
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("/api/catalog-auto/retry-failed", new { parentKeys = tooMany })).StatusCode);
        var retry = await client.PostAsJsonAsync("/api/catalog-auto/retry-failed", new { parentKeys = new[] { key } });
        retry.EnsureSuccessStatusCode();
        Assert.Equal(1, (await retry.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("failed").GetInt32());

        // A wrong PHC password is kept (the test fails), so every scheduled cycle fails from now on.
        var phc = factory.StartPhc();
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("/api/setup/phc", ServiceFactory.PhcRequest(phc, password: "errada"))).StatusCode);
        (await client.PostAsJsonAsync("/api/catalog-auto/settings", AutoSettings(true, threshold: 1))).EnsureSuccessStatusCode();

        // Waits until the service turns the automatic sync off by itself; the state then reads
        // paused and the error mentions the pause.
        var paused = await UntilAsync(client, "/api/catalog-auto/status", x => !x.GetProperty("settings").GetProperty("enabled").GetBoolean());
        Assert.Equal("paused", paused.GetProperty("state").GetProperty("status").GetString());
        Assert.Contains("pausada", paused.GetProperty("state").GetProperty("lastError").GetString());
    }

    /// <summary>The real service with the licence gate taken out of the shop and media clients' pipelines.</summary>
    private sealed class UngatedServiceFactory : ServiceFactory
    {
        /// <summary>
        /// Applies the base configuration first, then adds the removal to every named client's
        /// options, so it runs whenever a handler pipeline is built.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.ConfigureServices(services => services.PostConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handlers =>
                {
                    // ToArray copies the matches first, because removing items from the list while
                    // enumerating it would throw.
                    foreach (var gate in handlers.AdditionalHandlers.OfType<LicensedWriteHandler>().ToArray()) handlers.AdditionalHandlers.Remove(gate);
                })));
        }
    }
}
