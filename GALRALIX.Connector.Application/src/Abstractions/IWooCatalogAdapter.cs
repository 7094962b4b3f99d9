/*
 * Declares the operations the connector needs from the remote catalog. It can find parents by key,
 * id or draft SKU, create and update simple or variable parents and their variations, and set
 * images and publication state. The id returned by a create method is the wooParentId or
 * variationId that the other calls take. Several members have default bodies: FindParentByIdAsync
 * returns null, FindRecoveryDraftAsync throws NotSupportedException, and the three IfChanged
 * methods forward to the plain updates.
 */
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Application.Abstractions;

public interface IWooCatalogAdapter
{
    Task<WooParentRef?> FindParentByZgKeyAsync(string parentKey, CancellationToken ct);
    /// <summary>Confirms a remembered draft id belongs to this exact local parent before reuse.</summary>
    Task<WooParentRef?> FindParentByIdAsync(long wooProductId, string expectedParentKey,
        CancellationToken ct) => Task.FromResult<WooParentRef?>(null);

    /// <summary>Exact draft parent by SKU, optionally hardened by its recovery metadata.</summary>
    Task<WooParentRef?> FindRecoveryDraftAsync(string sku, string? token,
        long? knownId, CancellationToken ct)
        => throw new NotSupportedException("Este adaptador não suporta recuperação em rascunho.");

    /// <summary>
    /// Returns the new remote parent id, which is the wooParentId that the update, variation and
    /// image methods expect.
    /// </summary>
    Task<long> CreateVariableParentAsync(CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct);
    Task UpdateVariableParentAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct);
    Task<long> CreateSimpleParentAsync(CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct);
    Task UpdateSimpleParentAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct);
    Task<IReadOnlyList<WooVariantRef>> ListVariationsAsync(long wooParentId, CancellationToken ct);
    Task<long> CreateVariationAsync(long wooParentId, CatalogVariant variant, WooVariantBindings bindings, CancellationToken ct);
    Task UpdateVariationAsync(long wooParentId, long variationId, CatalogVariant variant, WooVariantBindings bindings, CancellationToken ct);
    Task DisableVariationAsync(long wooParentId, long variationId, CancellationToken ct);
    Task SetParentImagesAsync(long wooParentId, IReadOnlyList<long> mediaIds, CancellationToken ct);
    Task SetVariationImageAsync(long wooParentId, long variationId, long mediaId, CancellationToken ct);
    Task<IReadOnlyList<WooMediaRef>> GetParentImagesAsync(long wooParentId, CancellationToken ct);
    Task SetParentPublicationStateAsync(long wooParentId, WooParentPublicationState state, CancellationToken ct);

    /// <summary>
    /// The default body always forwards to UpdateVariableParentAsync and returns true, so without
    /// an override every call counts as a change. The simple-parent and variation versions below
    /// behave the same way.
    /// </summary>
    async Task<bool> UpdateVariableParentIfChangedAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
    {
        await UpdateVariableParentAsync(wooParentId, parent, bindings, ct);
        return true;
    }

    async Task<bool> UpdateSimpleParentIfChangedAsync(long wooParentId, CatalogParent parent, WooCatalogBindings bindings, CancellationToken ct)
    {
        await UpdateSimpleParentAsync(wooParentId, parent, bindings, ct);
        return true;
    }

    async Task<bool> UpdateVariationIfChangedAsync(long wooParentId, long variationId, CatalogVariant variant, WooVariantBindings bindings, CancellationToken ct)
    {
        await UpdateVariationAsync(wooParentId, variationId, variant, bindings, ct);
        return true;
    }
}
