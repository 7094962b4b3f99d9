/*
 * Starts the service over the factory's empty data root and checks what the first start leaves
 * there. It also checks the status and health answers, and that a POST without the antiforgery
 * header is refused.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GALRALIX.Connector.Service.Hosting;

namespace GALRALIX.Connector.Service.Tests;

public class StartTests(ServiceFactory factory) : IClassFixture<ServiceFactory>
{
    [Fact]
    public async Task Start_prepares_the_data_root_and_answers_status_and_health()
    {
        var client = factory.CreateClient();

        var desktop = await client.GetFromJsonAsync<JsonElement>("/api/desktop/status");
        Assert.Equal("zgconnector.desktop.v1", desktop.GetProperty("appId").GetString());

        // An unconfigured connector is healthy but not ready, and says what is missing.
        var health = await client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.False(health.GetProperty("ready").GetBoolean());
        // Four items are listed as missing, and phc is null while nothing is configured.
        Assert.Equal(4, health.GetProperty("missing").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, health.GetProperty("phc").ValueKind);

        // ConnectorPaths reads the root from the environment variable the factory set, so the
        // database must sit under the factory's folder.
        Assert.StartsWith(factory.Root, ConnectorPaths.Database);
        Assert.True(File.Exists(ConnectorPaths.Database));
        Assert.True(File.Exists(Path.Combine(ConnectorPaths.Profiles, "example-readonly.json")));
        Assert.Contains("init: profiles", await File.ReadAllTextAsync(Path.Combine(ConnectorPaths.Logs, "startup-stages.log")));
    }

    [Fact]
    public async Task State_changing_calls_without_the_antiforgery_header_are_refused()
    {
        // CreateClient adds no X-CSRF-TOKEN header, unlike CsrfClientAsync.
        var response = await factory.CreateClient().PostAsJsonAsync("/api/catalog-read/settings", new { enabled = false, intervalMinutes = 30 });

        Assert.Equal(400, (int)response.StatusCode);
        Assert.False(string.IsNullOrEmpty((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()));
    }
}
