using System.Net;
using System.Text.RegularExpressions;
using GALRALIX.Connector.Service.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace GALRALIX.Connector.Admin.Tests;

/// <summary>The real service over a fresh data root in a temporary folder; it serves the admin library's pages.</summary>
public sealed class AdminFactory : WebApplicationFactory<Program>
{
    private readonly string _root = Directory.CreateTempSubdirectory("galralix-admin-").FullName;

    /// <summary>
    /// The variable is process-wide, and the host is only built on the first CreateClient, so the
    /// service starts over this temporary root.
    /// </summary>
    public AdminFactory() => Environment.SetEnvironmentVariable(ConnectorPaths.RootVariable, _root);

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(AppContext.BaseDirectory);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Removal is best effort: a file still held open raises IOException and leaves the folder
        // behind.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

public class PageTests(AdminFactory factory) : IClassFixture<AdminFactory>
{
    // Each page with a text only it holds: its heading, or the script or asset it needs.
    [Theory]
    [InlineData("/", "/api/health")]
    [InlineData("/Setup/Welcome", "/_content/GALRALIX.Connector.Admin/brand/logo-white.png?v=v56.0.1")]
    [InlineData("/Setup/License", "/_content/GALRALIX.Connector.Admin/js/license.js")]
    [InlineData("/Setup/Phc", "/api/catalog-read/settings")]
    [InlineData("/Setup/WooCommerce", "/api/setup/wordpress-media/test")]
    [InlineData("/Setup/Rules", "/api/setup/rules")]
    [InlineData("/Setup/Publication", "/api/publication/preview")]
    [InlineData("/Setup/DryRun", "/api/setup/dry-run")]
    [InlineData("/Setup/SyncPilot", "/api/catalog-sync/pilot/run")]
    [InlineData("/Setup/AutoSync", "/api/catalog-auto/retry-failed")]
    [InlineData("/Setup/Protection", "/api/protection/backup")]
    [InlineData("/Setup/PhotoSuppliers", "supplierPhotos.showSettings()")]
    [InlineData("/Setup/RemoteMonitor", "/_content/GALRALIX.Connector.Admin/vendor/qrcodejs/qrcode.min.js")]
    [InlineData("/Products", "/api/catalog/products/filters")]
    [InlineData("/Products/Detail?product=X1", "productPhotos.render(p,r.photos||[])")]
    [InlineData("/Photos", "missingPhotos=true")]
    public async Task Page_renders_in_the_layout_with_its_scripts_and_assets_reachable(string path, string marker)
    {
        var client = factory.CreateClient();

        var html = await client.GetStringAsync(path);

        Assert.Contains(marker, html);
        // The layout's menu links every page, and its ds helper comes before any script of the page.
        Assert.Contains("href=\"/Setup/RemoteMonitor\"", html);
        // Only the first script tag is checked, so ds.js must be the first script on every page.
        Assert.Contains("/js/ds.js", Regex.Match(html, "<script[^>]*>").Value);
        // Attribute values are HTML-encoded, so an asset URL whose query holds & would arrive as
        // &amp; without the decode.
        var assets = Regex.Matches(html, "(?:src|href)=\"(/_content/[^\"]+)\"").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();
        Assert.Contains(assets, a => a.Contains("/css/site.css"));
        // Every layout asset must answer with success, so a renamed or missing static file fails
        // the page.
        foreach (var asset in assets)
            Assert.True((await client.GetAsync(asset)).IsSuccessStatusCode, asset);
    }
}
