// Part of the shop stand-in (stubs/ShopServer); not part of the product. It stands in for the shop's
// monitor plugin: pairing with the one-time code from its settings, the connector's heartbeats (kept in
// memory), short-lived codes for the phone app and unpairing, under /wp-json/monitor/v1/.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ShopServer;

public sealed class MonitorPluginSettings
{
    /// <summary>The one-time code the plugin shows for pairing; it works once.</summary>
    public string PairingCode { get; set; } = "LIGAR-123456";
    /// <summary>The device kind chosen in the plugin when the code was made.</summary>
    public string PairingKind { get; set; } = "connector";
    public int MobileCodeMinutes { get; set; } = 5;
}

public sealed record MonitorDevice(string DeviceId, string Name, string Kind, DateTimeOffset PairedAt);

public sealed record MonitorHeartbeatReceived(string DeviceId, DateTimeOffset ReceivedAt, JsonObject Body);

public sealed record MonitorMobileCode(string DeviceId, string Code, DateTimeOffset ExpiresAt);

/// <summary>What the plugin holds: paired devices by token, received heartbeats and mobile codes.</summary>
public sealed class MonitorPlugin(MonitorPluginSettings settings)
{
    private int _codeUsed;
    public ConcurrentDictionary<string, MonitorDevice> Devices { get; } = new();
    public ConcurrentQueue<MonitorHeartbeatReceived> Heartbeats { get; } = new();
    public ConcurrentDictionary<string, MonitorMobileCode> MobileCodes { get; } = new();
    public MonitorPluginSettings Settings { get; } = settings;

    /// <summary>True once per start for the configured code; every later try fails, as a used code does.</summary>
    public bool TryUseCode(string? code) =>
        !string.IsNullOrEmpty(code) && code == Settings.PairingCode && Interlocked.Exchange(ref _codeUsed, 1) == 0;
}

public static class MonitorRoutes
{
    public static MonitorPlugin MapMonitorRoutes(this WebApplication app, MonitorPluginSettings settings)
    {
        var plugin = new MonitorPlugin(settings);
        var routes = app.MapGroup("/wp-json/monitor/v1");

        routes.MapPost("/pair", async (HttpRequest r) =>
        {
            var body = await Rest.ReadJsonAsync(r);
            if (body is null) return Rest.InvalidJson();
            if (!plugin.TryUseCode(body["code"]?.GetValue<string>()))
                return Rest.Error(403, "monitor_invalid_code", "Código de ligação inválido, expirado ou já usado.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var device = new MonitorDevice(Guid.NewGuid().ToString("N"), body["name"]?.GetValue<string>() ?? "", settings.PairingKind, DateTimeOffset.UtcNow);
            plugin.Devices[token] = device;
            return Results.Json(new { token, kind = device.Kind, deviceId = device.DeviceId });
        });

        routes.MapPost("/heartbeat", async (HttpRequest r) =>
        {
            if (Device(r) is not { } device) return Unauthorized();
            if (await Rest.ReadJsonAsync(r) is not { } body) return Rest.InvalidJson();
            plugin.Heartbeats.Enqueue(new MonitorHeartbeatReceived(device.DeviceId, DateTimeOffset.UtcNow, body));
            return Results.Json(new { ok = true });
        });

        routes.MapPost("/mobile-code", (HttpRequest r) =>
        {
            if (Device(r) is not { } device) return Unauthorized();
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            var expires = DateTimeOffset.UtcNow.AddMinutes(settings.MobileCodeMinutes);
            plugin.MobileCodes[code] = new MonitorMobileCode(device.DeviceId, code, expires);
            var url = $"https://{r.Host}/wp-json/monitor/v1/mobile?code={code}";
            return Results.Json(new { code, url, expiresAt = expires });
        });

        // The page the phone opens from the QR: it only tells whether the code is still good.
        routes.MapGet("/mobile", (string? code) =>
            code is not null && plugin.MobileCodes.TryGetValue(code, out var mobile) && mobile.ExpiresAt > DateTimeOffset.UtcNow
                ? Results.Json(new { ok = true, deviceId = mobile.DeviceId, expiresAt = mobile.ExpiresAt })
                : Rest.Error(404, "monitor_code_expired", "Código expirado ou desconhecido."));

        routes.MapPost("/unpair", (HttpRequest r) =>
        {
            if (Device(r) is null) return Unauthorized();
            plugin.Devices.TryRemove(Token(r)!, out _);
            return Results.Json(new { ok = true });
        });

        return plugin;

        static string? Token(HttpRequest r) =>
            r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
        MonitorDevice? Device(HttpRequest r) => Token(r) is { } t && plugin.Devices.TryGetValue(t, out var d) ? d : null;
        static IResult Unauthorized() => Rest.Error(401, "monitor_invalid_token", "Token de monitorização inválido.");
    }
}
