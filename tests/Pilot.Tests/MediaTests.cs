using System.Text;
using System.Text.Json.Nodes;
using GALRALIX.Connector.Domain.Catalog;
using SkiaSharp;
using static ShopServer.ShopStore;

namespace Pilot.Tests;

public sealed class MediaTests
{
    private static readonly CancellationToken Ct = World.Ct;

    [Fact]
    public async Task Upload_keeps_the_original_and_a_webp_copy_once_and_the_first_photo_of_a_colour_is_primary()
    {
        await using var w = await World.StartAsync();
        var png = World.Image(SKColors.Red, SKEncodedImageFormat.Png);

        var first = await w.Upload.SaveAsync("P1", "Preto", new MemoryStream(png), "a.png", "image/png", Ct);
        // Same bytes under another file name: the asserts expect the existing asset's id back, so
        // the name alone does not make a new asset.
        var again = await w.Upload.SaveAsync("P1", "Preto", new MemoryStream(png), "copia.png", "image/png", Ct);
        // A second photo of the same colour, in JPEG, is expected to take sort order 1 and not to
        // be primary.
        var second = await w.PhotoAsync("Preto", SKColors.Blue, SKEncodedImageFormat.Jpeg);

        Assert.Equal(first.Id, again.Id);
        // World.Image draws a 4 by 3 bitmap, hence the width and height.
        Assert.Equal(("image/png", 4, 3), (first.MimeType, first.Width, first.Height));
        Assert.Equal(png, await File.ReadAllBytesAsync(first.OriginalPath));
        // A WebP file is a RIFF container whose bytes 8 to 11 spell WEBP, so this reads the format
        // of the stored web copy.
        Assert.Equal("WEBP", Encoding.ASCII.GetString(await File.ReadAllBytesAsync(first.WebPath), 8, 4));
        Assert.Equal([(first.Id, 0, true), (second.Id, 1, false)],
            (await w.Media.ListAssignmentsAsync("P1", Ct)).OrderBy(x => x.SortOrder).Select(x => (x.AssetId, x.SortOrder, x.IsPrimary)));
        // 20 * 1024 * 1024 + 1 bytes, one byte past 20 MiB, is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            w.Upload.SaveAsync("P1", "Preto", new MemoryStream(new byte[20 * 1024 * 1024 + 1]), "d.jpg", "image/jpeg", Ct));
    }

    [Fact]
    public async Task Managed_photos_go_to_the_shop_with_the_pilot_and_a_second_sync_reuses_them()
    {
        await using var w = await World.StartAsync();
        w.Row("P1", "Preto", "M", 49.9m);
        w.Row("P1", "Branco", "L", 49.9m);
        var red = await w.PhotoAsync("Preto", SKColors.Red);
        await w.PhotoAsync("Preto", SKColors.Blue);
        var green = await w.PhotoAsync("Branco", SKColors.Green);
        // The product is marked Managed before the sync, and the test expects its photos to be
        // sent.
        await w.Catalog.SetMediaStateAsync("P1", MediaOwnershipState.Managed, Ct);

        var result = (await w.ReadAndSyncAsync("P1")).Products[0];

        // Three photos were saved, two for Preto and one for Branco, so three images are uploaded.
        Assert.Equal(("created", 3), (result.Status, result.UploadedImages));
        var mediaOf = async (string assetId) => (await w.Media.FindWooMappingAsync(assetId, Ct))!.WooMediaId;
        var parent = w.Product("P1");
        var variations = w.Variations(parent);
        var images = ((JsonArray)parent["images"]!).Select(i => Long(i!["id"])).ToArray();
        Assert.Equal(3, images.Length);
        // The expected parent order puts the Branco primary before the Preto primary, with the
        // second Preto photo last.
        Assert.Equal([await mediaOf(green.Id), await mediaOf(red.Id)], images[..2]);
        // Each variation carries the primary photo of its colour; the variation is found by the
        // upper-cased colour inside its SKU.
        Assert.Equal(await mediaOf(red.Id), Long(variations.Single(v => Str(v["sku"])!.Contains("PRETO"))["image"]!["id"]));
        Assert.Equal(await mediaOf(green.Id), Long(variations.Single(v => Str(v["sku"])!.Contains("BRANCO"))["image"]!["id"]));

        var again = await w.MediaSync.SyncAsync("P1", Ct);

        // The second sync uploads nothing and reuses all three mappings, and the shop still holds
        // exactly three media items.
        Assert.Equal((0, 3, false), (again.Uploaded, again.Reused, again.Changed));
        Assert.Equal(3, w.Shop.Store.Media.Count);
    }

    [Fact]
    public async Task Import_existing_brings_the_shop_photos_in_as_unclassified_and_keeps_their_media_ids()
    {
        await using var w = await World.StartAsync();
        w.Row("P1", "Preto", "M", 49.9m);
        // While the product is absent from the shop, the import brings in nothing, leaves the
        // state NotAnalyzed and gives a single warning.
        var notInShop = await w.Importer().ImportExistingAsync("P1", Ct);
        Assert.Equal((0, 0, "NotAnalyzed"), (notInShop.Imported, notInShop.AlreadyPresent, notInShop.State));
        Assert.Contains("ainda não existe na loja", Assert.Single(notInShop.Warnings));
        await w.ReadAndSyncAsync("P1");
        var productId = (await w.Catalog.FindParentMappingAsync("P1", Ct))!.WooProductId;
        // Uploaded straight to the media library and set as the parent's only image, so the
        // connector has no record of it yet.
        var shopPhoto = await w.WordPress.UploadAsync(
            new MemoryStream(World.Image(SKColors.Red, SKEncodedImageFormat.Jpeg)), "loja.jpg", "image/jpeg", "", Ct);
        await w.Woo.SetParentImagesAsync(productId, [shopPhoto.Id], Ct);

        var result = await w.Importer().ImportExistingAsync("P1", Ct);

        Assert.Equal((1, 0, "Imported"), (result.Imported, result.AlreadyPresent, result.State));
        var assignment = Assert.Single(await w.Media.ListAssignmentsAsync("P1", Ct));
        // Imported photos have no colour, so they go under Unclassified, and the only one is
        // primary.
        Assert.Equal(("Unclassified", true), (assignment.Color, assignment.IsPrimary));
        // The asset keeps the shop's media id, so the photo is not uploaded a second time.
        Assert.Equal(shopPhoto.Id, (await w.Media.FindWooMappingAsync(assignment.AssetId, Ct))!.WooMediaId);
        Assert.Equal("Imported", (await w.Catalog.GetParentStateAsync("P1", Ct))!.MediaState);
    }
}
