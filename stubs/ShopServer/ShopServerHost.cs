// Part of the shop stand-in (stubs/ShopServer); not part of the product.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace ShopServer;

/// <summary>
/// The running stand-in: HTTPS on 127.0.0.1 at the settings' port (0 takes a free one), routes
/// mapped from the route files. Tests start it with StartAsync and dispose it when done.
/// </summary>
public sealed class ShopServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ShopServerHost(WebApplication app, ShopStore store, ShopServerSettings settings, X509Certificate2 certificate, string certificatePath)
    {
        _app = app;
        Store = store;
        Settings = settings;
        Certificate = certificate;
        CertificatePath = certificatePath;
        Port = new Uri(app.Urls.First()).Port;
    }

    public ShopStore Store { get; }
    public ShopServerSettings Settings { get; }
    public X509Certificate2 Certificate { get; }
    /// <summary>The PEM file a client trusts (SSL_CERT_FILE).</summary>
    public string CertificatePath { get; }
    public int Port { get; }
    public MonitorPlugin Monitor { get; private init; } = null!;
    public SmtpReceiver Smtp { get; private init; } = null!;
    /// <summary>The shop's address, ending in a slash.</summary>
    public Uri BaseUrl => new($"https://localhost:{Port}/");

    public static async Task<ShopServerHost> StartAsync(ShopServerSettings settings, CancellationToken ct = default)
    {
        var certificatePath = Path.GetFullPath(settings.CertPath);
        var certificate = ShopCertificate.LoadOrCreate(certificatePath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, settings.Port, listen => listen.UseHttps(certificate)));
        var store = new ShopStore();
        var app = builder.Build();
        app.MapWooRoutes(store, settings);
        app.MapWordPressRoutes(store, settings);
        app.MapSupplierSite(settings);
        var monitor = app.MapMonitorRoutes(settings.Monitor);
        await app.StartAsync(ct);
        return new ShopServerHost(app, store, settings, certificate, certificatePath) { Monitor = monitor, Smtp = SmtpReceiver.Start(settings.Smtp) };
    }

    public Task WaitForShutdownAsync(CancellationToken ct = default) => _app.WaitForShutdownAsync(ct);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        await Smtp.DisposeAsync();
        Certificate.Dispose();
    }
}
