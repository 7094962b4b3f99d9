/*
 * Holds catalog and media data records, plus a list of sync blocks keyed by parent key and kept in
 * the settings store. CatalogSyncBlock's static helpers read the whole array from one settings
 * key, filter it by parent key ignoring case, and write the array back. SetAsync replaces any
 * earlier block for that parent key, and ClearAsync removes it.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogFamilySummary(
    string PhcFamily,
    int ProductCount,
    IReadOnlyList<CatalogSubFamilySummary> SubFamilies);

public sealed record CatalogSyncBlock(
    string ParentKey,
    string SourceFingerprint,
    string Detail,
    DateTimeOffset OccurredAt)
{
    public const string SettingsKey = "catalog.identity_blocks";

    /// <summary>
    /// Joins the five parts with colons in the fixed order Core, Taxonomy, Attributes, Commerce,
    /// Media; parts "a" through "e" give "a:b:c:d:e", so reordering changes every result.
    /// </summary>
    public static string Fingerprint(CatalogFingerprintSet value) =>
        string.Join(":", [value.Core, value.Taxonomy, value.Attributes, value.Commerce, value.Media]);

    public static async Task<IReadOnlyList<CatalogSyncBlock>> ListAsync(ISettingsStore settings, CancellationToken ct) =>
        await settings.GetAsync<CatalogSyncBlock[]>(SettingsKey, ct) ?? [];

    public static async Task SetAsync(ISettingsStore settings, CatalogSyncBlock block, CancellationToken ct)
    {
        var current = await ListAsync(settings, ct);
        // Drops every block whose parent key matches ignoring case, then appends the new one at
        // the end.
        var next = current.Where(x => !x.ParentKey.Equals(block.ParentKey, StringComparison.OrdinalIgnoreCase))
            .Append(block).ToArray();
        await settings.SetAsync(SettingsKey, next, DateTimeOffset.UtcNow, ct);
    }

    public static async Task ClearAsync(ISettingsStore settings, string parentKey, CancellationToken ct)
    {
        var current = await ListAsync(settings, ct);
        var next = current.Where(x => !x.ParentKey.Equals(parentKey, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Only writes when a block was actually removed, so clearing an unknown key leaves the
        // store untouched.
        if (next.Length != current.Count)
        {
            await settings.SetAsync(SettingsKey, next, DateTimeOffset.UtcNow, ct);
        }
    }
}

public sealed record CatalogTagAssignment(string ParentKey, string Tag);

public sealed record MediaAsset(
    string Id,
    string Sha256,
    string OriginalPath,
    string WebPath,
    string MimeType,
    int Width,
    int Height,
    long Bytes,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record MediaAssignment(
    string ParentKey,
    string Color,
    string AssetId,
    int SortOrder,
    bool IsPrimary);
