/*
 * Pairs the connector with the shop's remote monitor, sends heartbeats, asks for a mobile code and
 * disconnects, all against the local shop server. Pairing sends a first heartbeat right away, and
 * each manual send adds one more while paired. After disconnecting, the shop's devices are gone, a
 * send succeeds without reaching the shop, and a mobile code is refused.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GALRALIX.Connector.Service.Tests;

public class RemoteMonitorTests
{
    [Fact]
    public async Task Pair_send_mobile_code_and_disconnect()
    {
        using var factory = new ServiceFactory();
        var client = await factory.CsrfClientAsync();
        var shop = await factory.StartShopAsync();
        var site = shop.BaseUrl.ToString();

        // A wrong pairing code is rejected by the shop, and the error says so.
        var wrong = await client.PostAsJsonAsync("/api/remote-monitor/pair", new { site, code = "000000" });
        Assert.Contains("recusou", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        var paired = await (await client.PostAsJsonAsync("/api/remote-monitor/pair", new { site, code = shop.Settings.Monitor.PairingCode }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(paired.GetProperty("enabled").GetBoolean());
        // Pairing sends a first heartbeat at once, so lastSentAt is set and the shop holds exactly
        // one.
        Assert.NotEqual(JsonValueKind.Null, paired.GetProperty("lastSentAt").ValueKind);
        var heartbeat = Assert.Single(shop.Monitor.Heartbeats).Body;
        // The heartbeat reports synchronisation as paused.
        Assert.Equal("paused", heartbeat["sync"]!.GetValue<string>());

        (await client.PostAsync("/api/remote-monitor/send", null)).EnsureSuccessStatusCode();
        Assert.Equal(2, shop.Monitor.Heartbeats.Count);

        var mobile = await (await client.PostAsync("/api/remote-monitor/mobile-code", null)).Content.ReadFromJsonAsync<JsonElement>();
        var qr = mobile.GetProperty("qrText").GetString()!;
        // The QR text points at the paired shop's address on localhost and its port.
        Assert.StartsWith($"https://localhost:{shop.Port}/", qr);
        // The code shown to the user is registered at the shop.
        Assert.True(shop.Monitor.MobileCodes.ContainsKey(mobile.GetProperty("code").GetString()!));

        var disconnected = await (await client.PostAsync("/api/remote-monitor/disconnect", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(disconnected.GetProperty("enabled").GetBoolean());
        Assert.Empty(shop.Monitor.Devices);
        (await client.PostAsync("/api/remote-monitor/send", null)).EnsureSuccessStatusCode();
        // Still two heartbeats: once disconnected, a send reaches nothing.
        Assert.Equal(2, shop.Monitor.Heartbeats.Count);
        // With no pairing there is nothing to issue a mobile code for.
        Assert.Equal(400, (int)(await client.PostAsync("/api/remote-monitor/mobile-code", null)).StatusCode);
    }
}
