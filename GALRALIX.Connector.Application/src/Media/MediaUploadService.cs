/*
 * Stores each photo once per content and assigns it to a product colour. SaveAsync buffers the
 * stream up to the size limit, recognises the format from the leading bytes, and looks up the
 * SHA-256 hash in the store. Only when no asset exists, or its WebP file is gone, does it decode
 * the image with SkiaSharp, write the original and a quality-85 WebP copy, and upsert the asset,
 * keeping any earlier id and creation time. It then appends the asset to the colour's assignments
 * unless that colour already holds it.
 */
using System.Security.Cryptography;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using SkiaSharp;

namespace GALRALIX.Connector.Application.Media;

/// <summary>
/// Keeps each uploaded photo once (by SHA-256) as the original file plus a WebP copy for the web,
/// and appends it to the colour's photos.
/// </summary>
public sealed class MediaUploadService(IMediaStore store, string originalsDir, string webDir)
{
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes.
    /// </summary>
    public const long MaxBytes = 20 * 1024 * 1024;

    public async Task<MediaAsset> SaveAsync(string parentKey, string color, Stream content, string fileName, string contentType, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await content.ReadAsync(chunk, ct)) > 0)
        {
            // The limit is checked before each write, so the buffer never grows past MaxBytes; a
            // stream of exactly MaxBytes is accepted.
            if (buffer.Length + read > MaxBytes) throw new InvalidDataException("A imagem excede o limite de 20 MB.");
            buffer.Write(chunk, 0, read);
        }
        var bytes = buffer.ToArray();
        // The bytes decide the format; the declared name and type come from the browser and may lie.
        var (mime, extension) = Detect(bytes)
            ?? throw new InvalidDataException("Formato de imagem não suportado. Envie JPEG, PNG ou WebP.");
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        var asset = await store.FindBySha256Async(sha256, ct);
        // A known hash whose WebP file is missing is rebuilt under the same id.
        if (asset is null || !File.Exists(asset.WebPath))
        {
            using var bitmap = SKBitmap.Decode(bytes)
                ?? throw new InvalidDataException("Não foi possível ler a imagem; o ficheiro pode estar danificado.");
            using var image = SKImage.FromBitmap(bitmap);
            using var webp = image.Encode(SKEncodedImageFormat.Webp, 85)
                ?? throw new InvalidDataException("Não foi possível converter a imagem para WebP.");
            var id = asset?.Id ?? Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(originalsDir);
            Directory.CreateDirectory(webDir);
            var originalPath = Path.Combine(originalsDir, id + extension);
            var webPath = Path.Combine(webDir, id + ".webp");
            await File.WriteAllBytesAsync(originalPath, bytes, ct);
            await File.WriteAllBytesAsync(webPath, webp.ToArray(), ct);
            var now = DateTimeOffset.UtcNow;
            asset = new MediaAsset(id, sha256, originalPath, webPath, mime, bitmap.Width, bitmap.Height, bytes.Length, asset?.CreatedAt ?? now, now);
            await store.UpsertAssetAsync(asset, ct);
        }

        // A blank colour is grouped under "Sem cor", the same bucket MediaSyncService uses for
        // variants without a colour.
        color = string.IsNullOrWhiteSpace(color) ? "Sem cor" : color.Trim();
        var current = (await store.ListAssignmentsAsync(parentKey, ct))
            .Where(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.SortOrder)
            .ToList();
        // The same photo sent twice to one colour stays a single entry.
        if (!current.Any(x => string.Equals(x.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase)))
        {
            // The new entry goes last, with SortOrder equal to the current count (three entries
            // give 3). It becomes primary only when the colour had no primary, so the first photo
            // of an empty colour is primary.
            current.Add(new MediaAssignment(parentKey, color, asset.Id, current.Count, !current.Any(x => x.IsPrimary)));
            await store.ReplaceAssignmentsAsync(parentKey, color, current, ct);
        }
        return asset;
    }

    private static (string Mime, string Extension)? Detect(byte[] bytes)
    {
        // Signatures checked in order: JPEG starts with FF D8 FF, PNG with its eight-byte
        // signature, and WebP with "RIFF" at offset 0 and "WEBP" at offset 8. Anything else
        // returns null and is refused.
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ("image/jpeg", ".jpg");
        if (bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return ("image/png", ".png");
        if (bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8)) return ("image/webp", ".webp");
        return null;
    }
}
