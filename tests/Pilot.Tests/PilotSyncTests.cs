using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Infrastructure.WooCommerce.Configuration;
using static ShopServer.ShopStore;

namespace Pilot.Tests;

public sealed class PilotSyncTests
{
    private static readonly CancellationToken Ct = World.Ct;

    [Fact]
    public async Task Pilot_publishes_the_catalogue_finds_it_unchanged_then_sends_a_new_price_and_disables_a_variant_gone_from_phc()
    {
        await using var w = await World.StartAsync();
        w.Row("P1", "Preto", "M", 49.9m);
        w.Row("P1", "Branco", "L", 49.9m);
        w.Row("P2", null, null, 19.9m);
        // P3 is given the MULHER gender, and the third result expects it to fail with the gender
        // error.
        w.Row("P3", "Azul", "S", 9m, gender: "MULHER");

        // ReadAndSyncAsync runs the dry run first, so the rows just added are seen.
        var first = await w.ReadAndSyncAsync("P1", "P2", "P3");

        Assert.Equal((3, 2, 1), (first.Requested, first.Succeeded, first.Failed));
        Assert.Equal(["created", "created", "failed"], first.Products.Select(x => x.Status));
        Assert.Contains("O produto não pertence ao género Homem.", first.Products[2].Error);
        var p1 = w.Product("P1");
        Assert.Equal("Marca Azul", Str(p1["brands"]![0]!["name"]));
        Assert.Equal("SS26", Str(p1["tags"]![0]!["name"]));
        // The product's category is the subfamily term, and that term's parent is the family,
        // matching what Row sets.
        var leaf = w.Shop.Store.TermsOf("product_cat").Single(t => Long(t["id"]) == Long(p1["categories"]![0]!["id"]));
        var root = w.Shop.Store.TermsOf("product_cat").Single(t => Long(t["id"]) == Long(leaf["parent"]));
        Assert.Equal(("Manga Curta", "Camisas"), (Str(leaf["name"]), Str(root["name"])));
        // Superset allows further attributes besides colour, size and material.
        Assert.Superset(new HashSet<string?> { "Cor", "Tamanho", "Material" },
            ((JsonArray)p1["attributes"]!).Select(a => Str(a!["name"])).ToHashSet());
        Assert.Equal(2, w.Variations(p1).Count);
        // The failed P3 leaves no post at all in the shop.
        Assert.DoesNotContain(w.Shop.Store.Posts.Values, p => Str(p["sku"])!.StartsWith("P3"));

        var dryRun = await w.Scan.DryRunAsync(Ct);
        // P3 never reached the shop, so it is left out of this check; every other item is expected
        // to be unchanged.
        Assert.All(dryRun.Items.Where(x => x.ParentKey != "P3"), x => Assert.Equal("unchanged", x.Action));
        var second = await w.Pilot.SyncSelectedAsync(["P1", "P2"], Ct);
        Assert.All(second.Products, x => Assert.Equal("unchanged", x.Status));

        // The snapshots are records, so the price change replaces the first row, P1 Preto M, with
        // a modified copy.
        w.Phc[0] = w.Phc[0] with { Price = 59.9m };
        // Only the Preto variation changed: one variation is updated and one is unchanged.
        var third = (await w.ReadAndSyncAsync("P1")).Products[0];
        Assert.Equal(("updated", 1, 1), (third.Status, third.VariationsUpdated, third.VariationsUnchanged));
        Assert.Contains(w.Variations(p1), v => decimal.Parse(Str(v["regular_price"])!, CultureInfo.InvariantCulture) == 59.9m);

        // Removes the P1 Branco L row; the test expects its shop variation to be set private with
        // a warning rather than deleted.
        w.Phc.RemoveAt(1);
        var fourth = (await w.ReadAndSyncAsync("P1")).Products[0];
        Assert.Contains(fourth.Warnings, x => x.Contains("desativada"));
        Assert.Equal(["private", "publish"], w.Variations(p1).Select(v => Str(v["status"])).Order());

        // A shop that stops answering fails each product on its own timeout, and the run still ends.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener is started but never answers, so requests to it can only end by timing out.
        silent.Start();
        // The clients hold the settings store itself, so rewriting this key sends the next sync to
        // the silent listener.
        await w.Settings.SetAsync("woocommerce.options",
            new WooCommerceOptions($"https://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", false, 1), DateTimeOffset.UtcNow, Ct);
        var timedOut = await w.Pilot.SyncSelectedAsync(["P1", "P2"], Ct);
        // Both products fail and none succeeds, yet the call still returns a result.
        Assert.Equal((2, 0, 2), (timedOut.Requested, timedOut.Succeeded, timedOut.Failed));
    }

    [Fact]
    public async Task A_sku_held_by_another_product_fails_then_recovers_as_a_draft_once()
    {
        await using var w = await World.StartAsync();
        w.Row("P1", "Preto", "M", 49.9m);
        // The dry run reads P1 before the conflicting product is created in the shop.
        await w.Scan.DryRunAsync(Ct);
        // A product the first-generation sync made: same SKU, no parent key of this connector.
        var foreign = await w.Woo.CreateProductAsync(
            new NormalizedProduct("P1", "Produto de outro sistema", 10m, 1, "standard", true, null), InactiveProductPolicy.Ignore, Ct);

        // The sync fails, its error points to recovery as a draft, and one sync block is recorded.
        var failed = (await w.Pilot.SyncSelectedAsync(["P1"], Ct)).Products[0];
        Assert.Equal("failed", failed.Status);
        Assert.Contains("recupere o produto como rascunho", failed.Error);
        Assert.Single(await CatalogSyncBlock.ListAsync(w.Settings, Ct));

        var recovered = (await w.Pilot.RecoverFailedAsDraftsAsync(["P1"], Ct)).Products[0];

        Assert.Equal("draft_recovered", recovered.Status);
        var recovery = (await CatalogDraftRecovery.FindAsync(w.Settings, "P1", Ct))!;
        Assert.True(recovery.Completed);
        // The draft is a new post whose SKU comes from the recovery record and which carries P1's
        // single variation, while the foreign product keeps its name.
        var draft = w.Shop.Store.Posts[recovery.WooProductId!.Value];
        Assert.Equal(("draft", recovery.WooSku), (Str(draft["status"]), Str(draft["sku"])));
        Assert.Single(w.Variations(draft));
        Assert.Equal("Produto de outro sistema", Str(w.Shop.Store.Posts[foreign]["name"]));
        // Recovery clears the block, but a further sync is held for review instead of writing to
        // the draft.
        Assert.Empty(await CatalogSyncBlock.ListAsync(w.Settings, Ct));
        Assert.Equal("review_hold", (await w.Pilot.SyncSelectedAsync(["P1"], Ct)).Products[0].Status);
    }

    [Fact]
    public async Task A_deleted_shop_product_is_recreated_and_remapped_when_asked()
    {
        await using var w = await World.StartAsync();
        w.Row("P1", "Preto", "M", 49.9m);
        await w.ReadAndSyncAsync("P1");
        var original = (await w.Catalog.FindParentMappingAsync("P1", Ct))!.WooProductId;
        lock (w.Shop.Store)
            foreach (var id in w.Shop.Store.Posts.Where(p => p.Key == original || Long(p.Value["parent_id"]) == original).Select(p => p.Key).ToArray())
                w.Shop.Store.Posts.Remove(id);

        // With the mapped product gone, a plain sync fails instead of recreating it.
        Assert.Equal(1, (await w.Pilot.SyncSelectedAsync(["P1"], Ct)).Failed);
        // Recreation happens only when asked for; it creates a product with a new id and remaps P1
        // to it.
        var recreated = (await w.Pilot.RecreateMissingOriginalsAsync(["P1"], Ct)).Products[0];

        Assert.Equal(("created", 1), (recreated.Status, recreated.VariationsCreated));
        Assert.NotEqual(original, recreated.WooProductId);
        Assert.Equal(recreated.WooProductId, (await w.Catalog.FindParentMappingAsync("P1", Ct))!.WooProductId);
        Assert.Single(w.Variations(w.Product("P1")));
    }
}
