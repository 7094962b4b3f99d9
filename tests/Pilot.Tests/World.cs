using System.Runtime.CompilerServices;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Media;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Application.Runs;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using GALRALIX.Connector.Infrastructure.Persistence.Stores;
using GALRALIX.Connector.Infrastructure.WooCommerce;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;
using GALRALIX.Connector.Infrastructure.WordPress;
using GALRALIX.Connector.Infrastructure.WordPress.Configuration;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using ShopServer;
using SkiaSharp;
using static ShopServer.ShopStore;

namespace Pilot.Tests;

/// <summary>
/// The program's classes joined as the service joins them, on a temporary database, against the
/// shop stand-in; the shop clients are built without the licence gate.
/// </summary>
public sealed class World : IAsyncDisposable
{
    public static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// A new Guid per World keeps parallel tests from sharing a database or media folders.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pilot-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every public field below is assigned by StartAsync and is null before it runs.
    /// </summary>
    public ShopServerHost Shop = null!;
    public CatalogStore Catalog = null!;
    public MediaStore Media = null!;
    public SettingsStore Settings = null!;
    public WooCommerceClient Woo = null!;
    public WordPressMediaClient WordPress = null!;
    public MediaUploadService Upload = null!;
    public MediaSyncService MediaSync = null!;
    public CatalogScanService Scan = null!;
    public CatalogPilotSyncService Pilot = null!;
    /// <summary>What the PHC catalogue holds; the dry run reads it.</summary>
    public readonly List<PhcProductSnapshot> Phc = [];

    public static async Task<World> StartAsync()
    {
        var w = new World();
        // Port 0 lets the shop take a free port; the certificate path lies inside the World's
        // folder.
        w.Shop = await ShopServerHost.StartAsync(new ShopServerSettings { Port = 0, CertPath = Path.Combine(w._dir, "shop-cert.pem") });
        // One ConnectorDb backs every store below, so they all share one database file.
        var db = new ConnectorDb(Path.Combine(w._dir, "connector.db"));
        w.Catalog = new CatalogStore(db);
        w.Media = new MediaStore(db);
        w.Settings = new SettingsStore(db);
        var taxonomy = new TaxonomyStore(db);
        var s = w.Shop.Settings;
        var secrets = new Secrets(new()
        {
            ["WooConsumerKey"] = s.WooConsumerKey, ["WooConsumerSecret"] = s.WooConsumerSecret,
            ["WordPressUsername"] = s.WordPressUsername, ["WordPressApplicationPassword"] = s.WordPressApplicationPassword,
        });
        var url = w.Shop.BaseUrl.ToString();
        // The settings are written before the clients are built; the clients take the store
        // itself, which lets a test repoint the shop later by rewriting this key.
        await w.Settings.SetAsync("woocommerce.options", new WooCommerceOptions(url), DateTimeOffset.UtcNow, Ct);
        await w.Settings.SetAsync("wordpress.media", new WordPressMediaOptions(url), DateTimeOffset.UtcNow, Ct);
        // Rate 23 maps to the standard class, matching the 23 that Row gives every row;
        // SyncCategories is on for the category terms the pilot tests check.
        await w.Settings.SetAsync("connector.settings", ConnectorSettings.Default with
        {
            StoreUrl = url,
            TaxMappings = [new TaxMapping(23m, "standard")],
            SyncCategories = true,
        }, DateTimeOffset.UtcNow, Ct);

        // Each client gets its own HttpClient from Http().
        w.Woo = new WooCommerceClient(w.Http(), w.Settings, secrets);
        w.WordPress = new WordPressMediaClient(w.Http(), w.Settings, secrets);
        w.Upload = new MediaUploadService(w.Media, Path.Combine(w._dir, "originals"), Path.Combine(w._dir, "web"));
        // Media sync takes both the WordPress client for uploads and the shop client.
        w.MediaSync = new MediaSyncService(w.Catalog, w.Media, w.WordPress, w.Woo, TimeProvider.System);
        var enricher = new CatalogTaxonomyEnricher(taxonomy);
        var runs = new SyncRunCoordinator(new SyncRunStore(db));
        // The scan reads FakePhc over the shared Phc list, so any edit to that list shows at the
        // next dry run.
        w.Scan = new CatalogScanService(new FakePhc(w.Phc), w.Settings, enricher, w.Media, w.Catalog,
            new CatalogSyncPlanner(w.Catalog), new V1CatalogMigrationService(new ProductMappingStore(db), w.Catalog, w.Settings), runs);
        // The shop client is passed twice, filling two separate parameters.
        w.Pilot = new CatalogPilotSyncService(w.Catalog, taxonomy, w.Media, w.Settings, w.Woo, w.Woo, enricher, w.MediaSync, runs);
        return w;
    }

    /// <summary>
    /// Builds a new importer on each call, over the same stores and clients.
    /// </summary>
    public ExistingMediaImportService Importer() => new(Catalog, Media, Woo, WordPress, Upload, TimeProvider.System);

    /// <summary>A PHC row of the men's collection; colour and size make it a variation.</summary>
    public void Row(string reference, string? color, string? size, decimal price, string family = "Camisas", string gender = "HOMEM")
        => Phc.Add(new PhcProductSnapshot(reference, "Camisa " + reference, "Camisa " + reference, null, "Marca Azul", color, size,
            "Algodão", null, false, price, 5, 23m, true, family)
        { Gender = gender, Family = family, SubFamily = "Manga Curta", SeasonYear = "SS26" });

    /// <summary>
    /// The dry run comes before the sync so the pilot sees the current Phc list.
    /// </summary>
    public async Task<CatalogPilotSyncResult> ReadAndSyncAsync(params string[] keys)
    {
        await Scan.DryRunAsync(Ct);
        return await Pilot.SyncSelectedAsync(keys, Ct);
    }

    /// <summary>
    /// Finds the parent by SKU while skipping variations; Single throws if no post or more than one
    /// matches.
    /// </summary>
    public JsonObject Product(string sku)
    {
        lock (Shop.Store) return Shop.Store.Posts.Values.Single(p => Str(p["type"]) != "variation" && Str(p["sku"]) == sku);
    }

    /// <summary>
    /// A variation is any post whose parent_id equals the parent's id.
    /// </summary>
    public List<JsonObject> Variations(JsonObject parent)
    {
        lock (Shop.Store) return Shop.Store.Posts.Values.Where(p => Long(p["parent_id"]) == Long(parent["id"])).ToList();
    }

    /// <summary>
    /// Every photo goes to P1, under the name "foto" with an empty MIME type.
    /// </summary>
    public Task<MediaAsset> PhotoAsync(string color, SKColor paint, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
        => Upload.SaveAsync("P1", color, new MemoryStream(Image(paint, format)), "foto", "", Ct);

    /// <summary>
    /// A 4 by 3 bitmap filled with one colour and encoded at quality 90, hence the size asserted in
    /// MediaTests.
    /// </summary>
    public static byte[] Image(SKColor color, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(4, 3);
        bitmap.Erase(color);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(format, 90).ToArray();
    }

    private HttpClient Http() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == Shop.Certificate.GetCertHashString() },
    });

    /// <summary>
    /// The shop stops first; clearing the SQLite pools closes pooled connections that would
    /// otherwise keep the database file open and could block the folder deletion.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Shop.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Writes and deletes throw, so any attempt to change credentials during a test shows up as a
    /// failure.
    /// </summary>
    private sealed class Secrets(Dictionary<string, string> values) : ISecretStore
    {
        public Task SetAsync(string name, string secret, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string?> GetAsync(string name, CancellationToken ct = default) => Task.FromResult(values.GetValueOrDefault(name));
        public Task DeleteAsync(string name, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Only GetProductsAsync is implemented; it ignores the cursor and yields every row on each
    /// call.
    /// </summary>
    private sealed class FakePhc(List<PhcProductSnapshot> rows) : IPhcAdapter
    {
        public Task<PhcConnectionCheck> TestConnectionAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<PhcProductSnapshot?> GetProductAsync(string reference, CancellationToken ct) => throw new NotSupportedException();
        public async IAsyncEnumerable<PhcProductSnapshot> GetProductsAsync(ProductCursor cursor, [EnumeratorCancellation] CancellationToken ct)
        {
            // Yield makes the enumerator finish its first step asynchronously before any row is
            // produced.
            await Task.Yield();
            // Fewer rows than a page, so the dry run asks once.
            foreach (var row in rows) yield return row;
        }
    }
}
