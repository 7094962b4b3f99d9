using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Catalog;

/// <summary>
/// Links catalog parents to online products from older per-SKU mappings, and runs only once.
/// </summary>
public sealed class V1CatalogMigrationService
{
    public const string CompletionKey = "migration.catalog2.v1.completed";

    private readonly IProductMappingStore _legacyMappings;
    private readonly ICatalogStore _catalog;
    private readonly ISettingsStore _settings;

    public V1CatalogMigrationService(
        IProductMappingStore legacyMappings,
        ICatalogStore catalog,
        ISettingsStore settings)
    {
        _legacyMappings = legacyMappings;
        _catalog = catalog;
        _settings = settings;
    }

    /// <summary>
    /// Seeds parent mappings from existing V1 SKU mappings exactly once. Single-variant parents
    /// inherit the V1 product id. Multi-variant historical models have no unambiguous parent and
    /// remain for explicit, confirmed repair instead of being guessed.
    /// </summary>
    public async Task<V1CatalogMigrationResult> SeedAsync(
        IReadOnlyList<CatalogParent> parents,
        CancellationToken ct)
    {
        // After the completion flag is set, every later call does nothing and reports zeros.
        if (await _settings.GetAsync<bool?>(CompletionKey, ct) == true)
            return new V1CatalogMigrationResult(0, 0, 0);

        var seen = 0;
        var seeded = 0;
        var skipped = 0;
        foreach (var parent in parents)
        {
            // Parents that are not Simple or that have several variants are never linked. Each
            // of their variants that has an old mapping is counted as seen and skipped.
            if (parent.Kind != CatalogProductKind.Simple || parent.Variants.Count != 1)
            {
                foreach (var variant in parent.Variants)
                {
                    if (await _legacyMappings.FindByPhcReferenceAsync(variant.Sku, ct) is null) continue;
                    seen++;
                    skipped++;
                }
                continue;
            }
            var reference = parent.Variants[0].Sku;
            var legacy = await _legacyMappings.FindByPhcReferenceAsync(reference, ct);
            if (legacy is null) continue;
            seen++;
            var existing = await _catalog.FindParentMappingAsync(parent.ParentKey, ct);
            // An existing parent mapping is never overwritten. It counts as skipped only when it
            // points to a different product id, so a matching link is neither seeded nor skipped.
            if (existing is not null)
            {
                if (existing.WooProductId != legacy.WooProductId) skipped++;
                continue;
            }
            await _catalog.UpsertParentMappingAsync(
                new WooParentMapping(parent.ParentKey, legacy.WooProductId, DateTimeOffset.UtcNow),
                ct);
            seeded++;
        }

        // The flag is written only after the loop completes. If an exception or cancellation
        // happens earlier, the whole run repeats next time, and the existing-mapping check keeps
        // that repeat from creating duplicates.
        await _settings.SetAsync(CompletionKey, true, DateTimeOffset.UtcNow, ct);
        return new V1CatalogMigrationResult(seen, seeded, skipped);
    }
}
