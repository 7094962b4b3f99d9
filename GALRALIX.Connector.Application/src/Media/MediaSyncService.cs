using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Application.Media;

/// <summary>
/// Changed is true when a photo was uploaded or the product's image list had to be rewritten.
/// </summary>
public sealed record MediaSyncResult(
    string ParentKey,
    long WooProductId,
    int Uploaded,
    int Reused,
    int ParentImages,
    int VariationImages,
    bool Changed);

/// <summary>
/// Sends a product's photos to WordPress media and points the shop product and its variations at
/// them.
/// </summary>
public sealed class MediaSyncService(
    ICatalogStore catalog,
    IMediaStore media,
    IWordPressMediaAdapter wordpress,
    IWooCatalogAdapter woo,
    TimeProvider clock)
{
    public async Task<MediaSyncResult> SyncAsync(string parentKey, CancellationToken ct)
    {
        var mapping = await catalog.FindParentMappingAsync(parentKey, ct)
            ?? throw new InvalidOperationException("O produto ainda não existe na loja. Sincronize primeiro o produto.");
        var shape = await catalog.GetCatalogShapeAsync(parentKey, ct);
        // Each colour's primary photo comes first, so the shop's featured image is a primary one.
        var assignments = (await media.ListAssignmentsAsync(parentKey, ct))
            .OrderByDescending(x => x.IsPrimary)
            .ThenBy(x => x.Color, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.SortOrder)
            .ToArray();

        var mediaIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        int uploaded = 0, reused = 0;
        foreach (var assignment in assignments)
        {
            if (mediaIds.ContainsKey(assignment.AssetId)) continue;
            var known = await media.FindWooMappingAsync(assignment.AssetId, ct);
            // A mapping is trusted only while WordPress still has the image.
            if (known is not null && await wordpress.FindImageAsync(known.WooMediaId, ct) is not null)
            {
                mediaIds[assignment.AssetId] = known.WooMediaId;
                reused++;
                continue;
            }

            var asset = await media.FindAssetAsync(assignment.AssetId, ct)
                ?? throw new FileNotFoundException($"A imagem {assignment.AssetId} não existe no arquivo local.");
            await using var file = File.OpenRead(asset.WebPath);
            var remote = await wordpress.UploadAsync(
                file, $"{asset.Id}.webp", "image/webp", $"{shape?.Name ?? parentKey} - {assignment.Color}", ct);
            await media.UpsertWooMappingAsync(new MediaWooMapping(asset.Id, remote.Id, clock.GetUtcNow()), ct);
            mediaIds[assignment.AssetId] = remote.Id;
            uploaded++;
        }

        var wanted = mediaIds.Values.ToArray();
        var current = (await woo.GetParentImagesAsync(mapping.WooProductId, ct)).Select(x => x.Id);
        var parentChanged = !current.SequenceEqual(wanted);
        if (parentChanged) await woo.SetParentImagesAsync(mapping.WooProductId, wanted, ct);

        // Each variation shows the primary photo of its colour; variants without a colour use
        // the "Sem cor" photos.
        var variationImages = 0;
        foreach (var variant in shape?.Variants ?? [])
        {
            var color = string.IsNullOrWhiteSpace(variant.Color) ? "Sem cor" : variant.Color.Trim();
            var primary = assignments.FirstOrDefault(x => x.IsPrimary && string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase));
            var variation = await catalog.FindVariantMappingAsync(variant.Sku, ct);
            if (primary is null || variation is null
                || !string.Equals(variation.ParentKey, parentKey, StringComparison.OrdinalIgnoreCase)) continue;
            await woo.SetVariationImageAsync(mapping.WooProductId, variation.WooVariationId, mediaIds[primary.AssetId], ct);
            variationImages++;
        }

        return new MediaSyncResult(parentKey, mapping.WooProductId, uploaded, reused, wanted.Length, variationImages,
            uploaded > 0 || parentChanged);
    }
}
