// Part of the shop stand-in (stubs/ShopServer); not part of the product.
namespace ShopServer;

/// <summary>
/// Bound from the "ShopServer" section of appsettings.json or --ShopServer:Name=value arguments.
/// Port 0 takes a free port (tests).
/// </summary>
public sealed class ShopServerSettings
{
    public int Port { get; set; } = 443;
    /// <summary>PEM certificate; its key is kept beside it with the extension .key.</summary>
    public string CertPath { get; set; } = "shop-cert.pem";
    public string WooConsumerKey { get; set; } = "ck_local_shop";
    public string WooConsumerSecret { get; set; } = "cs_local_shop";
    public string WordPressUsername { get; set; } = "loja";
    public string WordPressApplicationPassword { get; set; } = "local app password";
    public string WooCommerceVersion { get; set; } = "9.8.5";
    /// <summary>The monitor plugin's pairing code (MonitorRoutes.cs).</summary>
    public MonitorPluginSettings Monitor { get; set; } = new();
    /// <summary>The SMTP receiver for alert e-mails (SmtpReceiver.cs).</summary>
    public SmtpReceiverSettings Smtp { get; set; } = new();
    /// <summary>Tax classes besides "standard", which every shop has.</summary>
    public List<string> TaxClasses { get; set; } = ["reduced-rate", "zero-rate"];
    /// <summary>The supplier site's catalogue (host fornecedor.example), by manufacturer reference.</summary>
    public List<SupplierProduct> SupplierProducts { get; set; } =
    [
        new() { Reference = "CAM001", Name = "Camisa Oxford", Colors = { ["01"] = "Branco", ["45"] = "Azul" } },
        new() { Reference = "POL001", Name = "Polo Piqué", Colors = { ["41"] = "Navy Marinho", ["01"] = "Branco" } },
    ];
}
