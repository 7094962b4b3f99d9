extern alias shop;

using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using GALRALIX.Connector.Service.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using PhcSqlServer;
using shop::ShopServer;

// Every factory points the static ConnectorPaths at its own folder through an environment variable,
// so test classes must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALRALIX.Connector.Service.Tests;

/// <summary>
/// The real service (Program, AddConnectorServices, every hosted service) over a fresh data root in a
/// temporary folder (GALRALIX_CONNECTOR_ROOT). Stand-ins are started on free ports on demand; the
/// service's HTTP clients trust the shop stand-in's certificate and nothing else that is not
/// already trusted. The licence stays in force: no licence is installed here.
/// </summary>
public class ServiceFactory : WebApplicationFactory<Program>
{
    public const string PhcUser = "phc_leitura";
    public const string PhcPassword = "Leitura.2026";

    private readonly List<IAsyncDisposable> _standIns = [];
    private readonly HashSet<string> _trusted = new(StringComparer.OrdinalIgnoreCase);

    public ServiceFactory()
    {
        Root = Directory.CreateTempSubdirectory("galralix-service-").FullName;
        Environment.SetEnvironmentVariable(ConnectorPaths.RootVariable, Root);
    }

    public string Root { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Program roots its content at the program folder; the factory must agree with it.
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.ConfigureServices(services => services.PostConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(handlers => TrustStandIns(handlers.PrimaryHandler))));
    }

    private void TrustStandIns(HttpMessageHandler handler)
    {
        RemoteCertificateValidationCallback callback = (_, certificate, _, errors) =>
            errors == SslPolicyErrors.None || (certificate is not null && _trusted.Contains(certificate.GetCertHashString()));
        if (handler is SocketsHttpHandler sockets)
        {
            sockets.SslOptions.RemoteCertificateValidationCallback = callback;
            sockets.ConnectCallback = ConnectAsync;
        }
        else if (handler is HttpClientHandler client) client.ServerCertificateCustomValidationCallback = (m, c, ch, e) => callback(m, c, ch, e);
    }

    /// <summary>The shop stand-in's port that answers for the supplier site (https://fornecedor.example/).</summary>
    public int? SupplierSitePort { get; set; }

    // The supplier site must be reached on its public name and port 443, as the URL policy demands;
    // the connection itself goes to the stand-in on loopback.
    private async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var target = context.DnsEndPoint.Host == "fornecedor.example" && SupplierSitePort is { } port
            ? new System.Net.DnsEndPoint("127.0.0.1", port)
            : context.DnsEndPoint;
        var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
        try { await socket.ConnectAsync(target, ct); }
        catch { socket.Dispose(); throw; }
        return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>A client that sends the antiforgery header the state-changing endpoints ask for.</summary>
    public async Task<HttpClient> CsrfClientAsync()
    {
        var client = CreateClient();
        var token = await client.GetFromJsonAsync<JsonElement>("/api/antiforgery/token");
        client.DefaultRequestHeaders.Add("X-CSRF-TOKEN", token.GetProperty("requestToken").GetString());
        return client;
    }

    public async Task<ShopServerHost> StartShopAsync()
    {
        var shop = await ShopServerHost.StartAsync(new ShopServerSettings { Port = 0, CertPath = Path.Combine(Root, "shop", "shop-cert.pem") });
        _trusted.Add(shop.Certificate.GetCertHashString());
        _standIns.Add(shop);
        return shop;
    }

    public PhcSqlServerHost StartPhc()
    {
        var phc = PhcSqlServerHost.Start(new PhcSqlServerSettings(0, "PHCDEMO", "seed.sql",
        [
            new PhcSqlLogin(PhcUser, PhcPassword, ["CONNECT", "SELECT"]),
            new PhcSqlLogin("phc_admin", "Escrita.2026", ["CONNECT", "SELECT", "INSERT", "UPDATE", "DELETE", "ALTER"]),
        ]));
        _standIns.Add(phc);
        return phc;
    }

    public static object PhcRequest(PhcSqlServerHost phc, string user = PhcUser, string password = PhcPassword) => new
    {
        server = $"127.0.0.1,{phc.Port}", database = "PHCDEMO", integratedSecurity = false, username = user, password,
        encrypt = true, trustServerCertificate = true, profileName = "example-readonly", warehouseCode = "1", priceListCode = (string?)null,
    };

    public static object ShopRequest(ShopServerHost shop, string? consumerSecret = null) => new
    {
        storeUrl = shop.BaseUrl.ToString(), consumerKey = shop.Settings.WooConsumerKey,
        consumerSecret = consumerSecret ?? shop.Settings.WooConsumerSecret,
    };

    public static object RulesRequest(params object[] taxMappings) => new
    {
        warehouseCode = "1", priceListCode = (string?)null, inactiveProductPolicy = 1, priceTaxMode = 0,
        taxMappings, syncCategories = true, syncIntervalMinutes = 15, maxParallelWooRequests = 2,
    };

    /// <summary>PHC and shop saved and tested, rules saved: the state the setup pages leave behind.</summary>
    public async Task<HttpClient> ConfiguredClientAsync()
    {
        var client = await CsrfClientAsync();
        var phc = StartPhc();
        var shop = await StartShopAsync();
        // The scheduled read would start as soon as PHC is saved and hold the gate a test's own read needs.
        (await client.PostAsJsonAsync("/api/catalog-read/settings", new { enabled = false, intervalMinutes = 15 })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/setup/phc", PhcRequest(phc))).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/setup/woocommerce", ShopRequest(shop))).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/setup/rules", RulesRequest(new { phcRate = 23, wooTaxClassSlug = "standard" },
            new { phcRate = 6, wooTaxClassSlug = "reduced-rate" }))).EnsureSuccessStatusCode();
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The factory may be disposed twice (Dispose and DisposeAsync); the stand-ins are stopped once.
        foreach (var standIn in _standIns) standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _standIns.Clear();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
