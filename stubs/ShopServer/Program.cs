// ShopServer: a stand-in for the shop the connector writes to (WordPress with WooCommerce), for
// runs and tests on this machine. It is not part of the product. It answers the WooCommerce REST v3
// and WordPress REST routes the connector calls, over HTTPS with its own self-signed certificate,
// keeping in memory what it is sent.
//   dotnet run --project stubs/ShopServer -- --ShopServer:Port=443 --ShopServer:CertPath=/path/shop-cert.pem
using ShopServer;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
    .AddCommandLine(args)
    .Build();
var settings = configuration.GetSection("ShopServer").Get<ShopServerSettings>() ?? new ShopServerSettings();

await using var host = await ShopServerHost.StartAsync(settings);
Console.WriteLine($"ShopServer em {host.BaseUrl} (certificado: {host.CertificatePath})");
Console.WriteLine($"SMTP em 127.0.0.1:{host.Smtp.Port} (mensagens em {host.Smtp.Folder})");
await host.WaitForShutdownAsync();
