/*
 * Imports the photos a shop product already shows into the local media library and links each one
 * to its WordPress media id. For every product image, it downloads the file, hashes the bytes with
 * SHA-256 and checks whether that photo is already assigned to this product. If it is not,
 * MediaUploadService stores it under the Unclassified colour. A product without a shop mapping is
 * left untouched, and its current media state is returned. Otherwise the state becomes Imported,
 * even when some images failed and were only reported as warnings.
 */
using System.Security.Cryptography;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Media;

public sealed record ExistingMediaImportResult(
    string ParentKey,
    long WooProductId,
    int Imported,
    int AlreadyPresent,
    IReadOnlyList<string> Warnings,
    string State);

/// <summary>
/// Brings the shop product's current photos into the local library under "Unclassified", still
/// linked to their WordPress media ids, so they are not uploaded again.
/// </summary>
public sealed class ExistingMediaImportService(
    ICatalogStore catalog,
    IMediaStore media,
    IWooCatalogAdapter woo,
    IWordPressMediaAdapter wordpress,
    MediaUploadService uploader,
    TimeProvider clock)
{
    public const string UnclassifiedColor = "Unclassified";

    public async Task<ExistingMediaImportResult> ImportExistingAsync(string parentKey, CancellationToken ct)
    {
        var mapping = await catalog.FindParentMappingAsync(parentKey, ct);
        if (mapping is null)
            return new ExistingMediaImportResult(parentKey, 0, 0, 0,
                ["O produto ainda não existe na loja; não há fotografias para importar."],
                (await catalog.GetParentStateAsync(parentKey, ct))?.MediaState ?? nameof(MediaOwnershipState.NotAnalyzed));
        var assigned = (await media.ListAssignmentsAsync(parentKey, ct)).Select(x => x.AssetId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        int imported = 0, present = 0;
        foreach (var image in await woo.GetParentImagesAsync(mapping.WooProductId, ct))
        {
            var download = await wordpress.DownloadAsync(image.SourceUrl, ct);
            // A photo this product already holds, in any colour, keeps its place and
            // classification.
            var existing = await media.FindBySha256Async(
                Convert.ToHexString(SHA256.HashData(download.Content)).ToLowerInvariant(), ct);
            MediaAsset asset;
            // A hash match alone is not enough. An asset held only by another product goes through
            // the uploader, which finds the same hash, reuses the asset and assigns it to this
            // product.
            if (existing is not null && assigned.Contains(existing.Id))
            {
                asset = existing;
                present++;
            }
            else
            {
                try
                {
                    asset = await uploader.SaveAsync(parentKey, UnclassifiedColor, new MemoryStream(download.Content),
                        download.FileName ?? "imagem.jpg", download.MimeType, ct);
                }
                catch (InvalidDataException ex)
                {
                    // An image that is oversized, of an unsupported format or unreadable is
                    // skipped with a warning, so the remaining images still import.
                    warnings.Add($"{image.SourceUrl}: {ex.Message}");
                    continue;
                }
                imported++;
            }
            // Both new and already-present assets are linked to the shop's media id, so a later
            // media sync can reuse it.
            await media.UpsertWooMappingAsync(new MediaWooMapping(asset.Id, image.Id, clock.GetUtcNow()), ct);
        }

        await catalog.SetMediaStateAsync(parentKey, MediaOwnershipState.Imported, ct);
        return new ExistingMediaImportResult(parentKey, mapping.WooProductId, imported, present, warnings,
            nameof(MediaOwnershipState.Imported));
    }
}
