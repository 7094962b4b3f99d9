using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Service.HostedServices;
using GALRALIX.Connector.Service.Logging;
using GALRALIX.Connector.Service.Protection;

namespace GALRALIX.Connector.Service.RemoteMonitor;

public sealed record RemoteMonitorStatus(bool Enabled, string Site, DateTimeOffset? LastAttemptAt, DateTimeOffset? LastSentAt, string? LastError);

/// <summary>QrText is what the QR code encodes: the shop's short-lived link for the phone.</summary>
public sealed record RemoteMobileCode(string QrText, string Code, DateTimeOffset ExpiresAt);

/// <summary>
/// This is the plugin's reply as received. Url is checked in CreateMobileCodeAsync before it
/// becomes QrText.
/// </summary>
internal sealed record RemoteMobileCodeResponse(string Code, string Url, DateTimeOffset ExpiresAt);

/// <summary>
/// Reports the connector's state to the shop's monitor plugin. Pairing trades the one-time code
/// shown by the plugin for a token kept in the secret store; every tick then posts a summary
/// (MonitorProjection) with that token. Only counts and times leave the computer.
/// </summary>
public sealed class RemoteMonitorService(
    IHttpClientFactory httpFactory,
    ISettingsStore settings,
    ISecretStore secrets,
    ICatalogStore catalog,
    ProtectionBackupService backups,
    CatalogAutoSyncCoordinator coordinator,
    TimeProvider time)
{
    public const string TokenSecret = "RemoteMonitorToken";
    public const string DeviceKind = "connector";
    private const string Routes = "wp-json/monitor/v1/";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Pairing, ticks and disconnecting take this gate, so a heartbeat never runs while the token
    /// is being replaced or deleted.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<RemoteMonitorStatus> StatusAsync(CancellationToken ct)
    {
        var config = await SettingsAsync(ct);
        var state = await settings.GetAsync<RemoteMonitorState>(RemoteMonitorState.Key, ct) ?? new RemoteMonitorState();
        return new RemoteMonitorStatus(config.Enabled, config.Site, state.LastAttemptAt, state.LastSentAt, state.LastError);
    }

    public async Task PairAsync(RemotePairRequest request, CancellationToken ct)
    {
        var site = MonitorProjection.Site(request.Site ?? "");
        var code = request.Code?.Trim() ?? "";
        // The code is checked before the gate and before any request. After trimming it must be 1
        // to 100 characters.
        if (code.Length is 0 or > 100) throw new InvalidDataException("Indica o código de ligação gerado no plugin.");
        await _gate.WaitAsync(ct);
        try
        {
            using var response = await Client().PostAsJsonAsync(new Uri(new Uri(site + "/"), Routes + "pair"),
                new { code, kind = DeviceKind, name = Environment.MachineName }, Json, ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"O plugin recusou a associação: {await RemoteMessageAsync(response, ct)}");
            var paired = await response.Content.ReadFromJsonAsync<RemotePairResponse>(Json, ct);
            if (string.IsNullOrWhiteSpace(paired?.Token))
                throw new InvalidDataException("O plugin não devolveu um token de ligação.");
            // Both checks run before anything is stored, so a refused pairing leaves any earlier
            // pairing in place.
            if (!string.Equals(paired.Kind, DeviceKind, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O código foi gerado para outro tipo de dispositivo. Escolhe o conector Windows no plugin.");
            // The token is stored before the settings that enable it, and the state is reset so
            // old errors do not show against the new pairing.
            await secrets.SetAsync(TokenSecret, paired.Token, ct);
            await settings.SetAsync(RemoteMonitorSettings.Key, new RemoteMonitorSettings(true, site, TokenSecret), time.GetUtcNow(), ct);
            await settings.SetAsync(RemoteMonitorState.Key, new RemoteMonitorState(), time.GetUtcNow(), ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends one summary when paired. Failures are kept in the state for the status page, not
    /// thrown, so the minute timer and "send now" report them the same way.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var config = await SettingsAsync(ct);
            // When not paired, nothing is sent and the state is not touched.
            if (!config.Enabled) return;
            // The time is taken before the request, so LastAttemptAt records when the attempt
            // began.
            var now = time.GetUtcNow();
            var state = await settings.GetAsync<RemoteMonitorState>(RemoteMonitorState.Key, ct) ?? new RemoteMonitorState();
            string? error = null;
            try
            {
                var token = await secrets.GetAsync(config.SecretName, ct);
                if (string.IsNullOrEmpty(token))
                {
                    error = "O token da monitorização desapareceu. Associa o conector novamente.";
                }
                else
                {
                    using var request = Authorized(HttpMethod.Post, config.Site, "heartbeat", token);
                    request.Content = JsonContent.Create(await HeartbeatAsync(ct), options: Json);
                    using var response = await Client().SendAsync(request, ct);
                    // Status 401 or 403 means the token itself is refused, which only pairing
                    // again resolves.
                    if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                        error = "A loja recusou o token do conector. Associa o conector novamente.";
                    else if (!response.IsSuccessStatusCode)
                        error = $"A loja respondeu {(int)response.StatusCode}: {await RemoteMessageAsync(response, ct)}";
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                error = "Não foi possível contactar a loja. Confirma a Internet, o endereço e o plugin.";
            }
            await settings.SetAsync(RemoteMonitorState.Key,
                new RemoteMonitorState(now, error is null ? now : state.LastSentAt, error), now, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Forgets the pairing here even when the shop cannot be told, so the user can always stop
    /// the reports; the site address is kept to make pairing again easier.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var config = await SettingsAsync(ct);
            var token = string.IsNullOrEmpty(config.SecretName) ? null : await secrets.GetAsync(config.SecretName, ct);
            if (config.Enabled && !string.IsNullOrEmpty(token))
            {
                try
                {
                    using var request = Authorized(HttpMethod.Post, config.Site, "unpair", token);
                    // The shop's answer is ignored. Any reply, even an error, counts as told.
                    using var _ = await Client().SendAsync(request, ct);
                }
                catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                {
                }
            }
            await secrets.DeleteAsync(TokenSecret, ct);
            // The site is kept, while the secret name is cleared.
            await settings.SetAsync(RemoteMonitorSettings.Key, new RemoteMonitorSettings(false, config.Site, ""), time.GetUtcNow(), ct);
            await settings.SetAsync(RemoteMonitorState.Key, new RemoteMonitorState(), time.GetUtcNow(), ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RemoteMobileCode> CreateMobileCodeAsync(CancellationToken ct)
    {
        var config = await SettingsAsync(ct);
        var token = config.Enabled ? await secrets.GetAsync(config.SecretName, ct) : null;
        if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("Associa primeiro o conector à loja.");
        using var request = Authorized(HttpMethod.Post, config.Site, "mobile-code", token);
        using var response = await Client().SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"O plugin não gerou o código para o telemóvel: {await RemoteMessageAsync(response, ct)}");
        var mobile = await response.Content.ReadFromJsonAsync<RemoteMobileCodeResponse>(Json, ct);
        // The QR is only ever a link to the paired shop, never an address the reply chose freely.
        if (mobile is null || string.IsNullOrWhiteSpace(mobile.Code) || !Uri.TryCreate(mobile.Url, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps || !string.Equals(url.Host, new Uri(config.Site).Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O plugin devolveu um código para telemóvel inválido.");
        return new RemoteMobileCode(url.AbsoluteUri, mobile.Code, mobile.ExpiresAt);
    }

    private async Task<MonitorHeartbeat> HeartbeatAsync(CancellationToken ct)
    {
        // This default is used when the catalog has never been read.
        var read = await settings.GetAsync<CatalogReadState>("catalog.read.state", ct) ?? new CatalogReadState("waiting", null, null, null, 0, 0, 0, null);
        var config = CatalogAutomaticSyncSettings.Normalize(await settings.GetAsync<CatalogAutomaticSyncSettings>(ConnectorSettingKeys.CatalogAutomaticSync, ct));
        var sync = await coordinator.GetStateAsync(ct);
        var backup = await backups.GetStateAsync(ct) ?? new BackupState(null, null, null, null);
        // The same 5,000-entry window as the local failures list, so both show the same count.
        var history = await catalog.ListSyncHistoryAsync(5000, ct);
        var blocked = (await CatalogSyncBlock.ListAsync(settings, ct)).Count;
        return MonitorProjection.Create(read, config, sync, backup, history, blocked, coordinator.IsRunning);
    }

    private async Task<RemoteMonitorSettings> SettingsAsync(CancellationToken ct) =>
        await settings.GetAsync<RemoteMonitorSettings>(RemoteMonitorSettings.Key, ct) ?? new RemoteMonitorSettings();

    private HttpClient Client() => httpFactory.CreateClient("RemoteMonitor");

    private static HttpRequestMessage Authorized(HttpMethod method, string site, string route, string token)
    {
        // The added slash keeps a site's path. A site at …/loja gives
        // …/loja/wp-json/monitor/v1/heartbeat; without the slash, "loja" would be replaced.
        var request = new HttpRequestMessage(method, new Uri(new Uri(site + "/"), Routes + route));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// This prefers a "message" string in a JSON object reply and otherwise uses the raw body. The
    /// result is one line, sanitised and capped at 300 characters; an empty result becomes "HTTP
    /// nnn".
    /// </summary>
    private static async Task<string> RemoteMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                body = message.GetString() ?? "";
        }
        catch (JsonException)
        {
        }
        body = SensitiveDataRedactor.Sanitize(body.ReplaceLineEndings(" "));
        return body.Length == 0 ? $"HTTP {(int)response.StatusCode}" : body[..Math.Min(body.Length, 300)];
    }
}
