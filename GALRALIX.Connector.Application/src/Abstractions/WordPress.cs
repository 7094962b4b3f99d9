/*
 * Contract for WordPress media: a connection check that reports a user name or an error, image
 * lookup by media id, and upload from a stream with alt text.
 */
namespace GALRALIX.Connector.Application.Abstractions;

public sealed record WordPressMediaConnectionCheck(
    bool Success,
    string? UserName,
    string? Error);

/// <summary>
/// Holds the whole downloaded file in memory; MimeType is required and FileName is optional.
/// </summary>
public sealed record WordPressMediaDownload(
    byte[] Content,
    string? FileName,
    string MimeType);

public interface IWordPressMediaAdapter
{
    Task<WordPressMediaConnectionCheck> TestConnectionAsync(CancellationToken ct);
    Task<WordPressMediaRef?> FindImageAsync(long mediaId, CancellationToken ct);
    Task<WordPressMediaRef> UploadAsync(Stream content, string fileName, string mimeType, string altText, CancellationToken ct);
    Task<WordPressMediaDownload> DownloadAsync(string sourceUrl, CancellationToken ct);
}
