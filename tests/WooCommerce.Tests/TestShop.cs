using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Infrastructure.WooCommerce;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;
using GALRALIX.Connector.Infrastructure.WordPress;
using GALRALIX.Connector.Infrastructure.WordPress.Configuration;
using ShopServer;

namespace WooCommerce.Tests;

/// <summary>The shop stand-in on a free port and the shop clients built onto it without the licence gate
/// (that comes with the service); the HttpClient trusts only the stand-in's certificate.</summary>
public sealed class TestShop(ShopServerHost host, HttpClient http) : IAsyncDisposable
{
    // One certificate for the run: an RSA key per test is slow on a busy machine.
    private static readonly Lazy<string> CertPath = new(() =>
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("shop-").FullName, "shop-cert.pem");
        ShopCertificate.LoadOrCreate(path).Dispose();
        return path;
    });
    private readonly MemoryStores _stores = new();

    public ShopServerHost Host => host;
    public WooCommerceClient Woo => new(http, _stores, _stores);
    public WordPressMediaClient Media => new(http, _stores, _stores);

    public static async Task<TestShop> StartAsync()
    {
        var host = await ShopServerHost.StartAsync(new ShopServerSettings { Port = 0, CertPath = CertPath.Value });
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, CustomTrustStore = { host.Certificate },
        };
        var shop = new TestShop(host, new HttpClient(handler));
        var (stores, s) = (shop._stores, host.Settings);
        await stores.SetAsync("woocommerce.options", new WooCommerceOptions(host.BaseUrl.ToString()), default, default);
        await stores.SetAsync("wordpress.media", new WordPressMediaOptions(host.BaseUrl.ToString()), default, default);
        foreach (var (name, value) in new[] { ("WooConsumerKey", s.WooConsumerKey), ("WooConsumerSecret", s.WooConsumerSecret),
            ("WordPressUsername", s.WordPressUsername), ("WordPressApplicationPassword", s.WordPressApplicationPassword) })
            await stores.SetAsync(name, value);
        return shop;
    }

    /// <summary>A write made in the shop by someone else, through its REST API.</summary>
    public async Task ShopWriteAsync(HttpMethod method, string path, object body)
    {
        using var request = new HttpRequestMessage(method, new Uri(host.BaseUrl, "wp-json/wc/v3/" + path)) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{host.Settings.WooConsumerKey}:{host.Settings.WooConsumerSecret}")));
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    /// <summary>What the stand-in holds for a product or variation.</summary>
    public JsonElement Post(long id) { lock (host.Store) return JsonSerializer.SerializeToElement(host.Store.Posts[id]); }

    public async ValueTask DisposeAsync()
    {
        http.Dispose();
        await host.DisposeAsync();
    }
}

/// <summary>Settings (kept as JSON, as the real store keeps them) and secrets in memory.</summary>
public sealed class MemoryStores : ISettingsStore, ISecretStore
{
    private readonly ConcurrentDictionary<string, string> _values = new();
    public Task<T?> GetAsync<T>(string key, CancellationToken ct) => Task.FromResult(_values.TryGetValue(key, out var v) ? JsonSerializer.Deserialize<T>(v) : default);
    public Task SetAsync<T>(string key, T value, DateTimeOffset at, CancellationToken ct) => Task.FromResult(_values[key] = JsonSerializer.Serialize(value));
    public Task SetAsync(string name, string secret, CancellationToken ct = default) => Task.FromResult(_values["secret:" + name] = secret);
    public Task<string?> GetAsync(string name, CancellationToken ct = default) => Task.FromResult(_values.GetValueOrDefault("secret:" + name));
    public Task DeleteAsync(string name, CancellationToken ct = default) => Task.FromResult(_values.TryRemove("secret:" + name, out _));
}
