/*
 * Stores draft recoveries as one array under a single settings key. Every lookup reloads the whole
 * array, and every save reads it, edits it and writes all of it back with the current UTC time.
 * Parent keys are compared ignoring case, so the store keeps at most one entry per key.
 */
using GALRALIX.Connector.Application.Abstractions;

namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogDraftRecovery(
    string ParentKey,
    string WooSku,
    string Token,
    long? WooProductId,
    bool Completed,
    WooParentMapping PreviousParentMapping,
    IReadOnlyList<WooVariantMapping> PreviousVariantMappings,
    DateTimeOffset StartedAt)
{
    public const string SettingsKey = "catalog.draft_recoveries";

    public static async Task<IReadOnlyList<CatalogDraftRecovery>> ListAsync(ISettingsStore settings, CancellationToken ct)
        => await settings.GetAsync<CatalogDraftRecovery[]>(SettingsKey, ct) ?? [];

    public static async Task<CatalogDraftRecovery?> FindAsync(ISettingsStore settings, string parentKey, CancellationToken ct)
        => (await ListAsync(settings, ct)).FirstOrDefault(
            x => x.ParentKey.Equals(parentKey, StringComparison.OrdinalIgnoreCase));

    public static async Task SaveAsync(ISettingsStore settings, CatalogDraftRecovery recovery, CancellationToken ct)
    {
        // Any entry whose parent key matches, ignoring case, is dropped before the new one is
        // appended. Saving "ABC" over a stored "abc" leaves a single entry, now at the end.
        var values = (await ListAsync(settings, ct))
            .Where(x => !x.ParentKey.Equals(recovery.ParentKey, StringComparison.OrdinalIgnoreCase))
            .Append(recovery)
            .ToArray();
        await settings.SetAsync(SettingsKey, values, DateTimeOffset.UtcNow, ct);
    }
}
