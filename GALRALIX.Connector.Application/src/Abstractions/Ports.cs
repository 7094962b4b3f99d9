/*
 * Declares the ports the application layer works through: stores for catalog state, product and
 * media mappings, a leased job queue, sync runs, settings, secrets and taxonomy, plus adapters
 * that read the source catalogue and write to WooCommerce. Parent keys and SKUs are the
 * identifiers that tie catalog state, Woo mappings, media assignments and tags together. Every
 * method takes a CancellationToken, and lookups that may find nothing return nullable results.
 */
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Products;

namespace GALRALIX.Connector.Application.Abstractions;

/// <summary>
/// Mostly keyed by parent key, covering sync state, media ownership, the stored shape, lifecycle
/// state and the Woo parent mapping; variant mappings are found by SKU and listed per parent, and
/// the search and detail methods serve the read side.
/// </summary>
public interface ICatalogStore
{
    Task<CatalogParentState?> GetParentStateAsync(string parentKey, CancellationToken ct);
    Task UpsertParentStateAsync(CatalogParentState state, CancellationToken ct);
    Task SetMediaStateAsync(string parentKey, MediaOwnershipState state, CancellationToken ct);
    Task UpsertCatalogShapeAsync(CatalogParent parent, CancellationToken ct);
    /// <summary>
    /// Null means no shape was stored for this parent; otherwise the parent as last read from PHC.
    /// </summary>
    Task<CatalogParent?> GetCatalogShapeAsync(string parentKey, CancellationToken ct);
    /// <summary>
    /// Receives the whole set of parent keys for the current catalog in one call, not one key at a
    /// time.
    /// </summary>
    Task SetCurrentCatalogScopeAsync(IReadOnlyCollection<string> parentKeys, CancellationToken ct);
    Task<WooParentMapping?> FindParentMappingAsync(string parentKey, CancellationToken ct);
    Task UpsertParentMappingAsync(WooParentMapping mapping, CancellationToken ct);
    Task<IReadOnlyList<WooParentMapping>> ListParentMappingsOutsideCurrentCatalogAsync(int limit, CancellationToken ct);
    Task<CatalogLifecycleState?> GetLifecycleStateAsync(string parentKey, CancellationToken ct);
    Task<IReadOnlyList<CatalogLifecycleState>> ListLifecycleStatesAsync(int limit, CancellationToken ct);
    Task UpsertLifecycleStateAsync(CatalogLifecycleState state, CancellationToken ct);
    /// <summary>
    /// DeleteLifecycleStateAsync removes one parent's entry, while ClearLifecycleStatesAsync takes
    /// no key and so applies to every parent.
    /// </summary>
    Task DeleteLifecycleStateAsync(string parentKey, CancellationToken ct);
    Task ClearLifecycleStatesAsync(CancellationToken ct);
    Task AddSyncHistoryAsync(CatalogSyncHistoryEntry entry, CancellationToken ct);
    Task<IReadOnlyList<CatalogSyncHistoryEntry>> ListSyncHistoryAsync(int limit, CancellationToken ct);
    Task<WooVariantMapping?> FindVariantMappingAsync(string sku, CancellationToken ct);
    Task<IReadOnlyList<WooVariantMapping>> ListVariantMappingsAsync(string parentKey, CancellationToken ct);
    Task UpsertVariantMappingAsync(WooVariantMapping mapping, CancellationToken ct);
    /// <summary>
    /// One of two search paths: this one takes loose arguments and pages with limit and offset,
    /// while SearchProductsFilteredAsync takes a query object and returns its own result type.
    /// </summary>
    Task<IReadOnlyList<CatalogProductSummary>> SearchProductsAsync(string? query, bool missingPhotosOnly, int limit, int offset, CancellationToken ct);
    Task<CatalogProductSearchResult> SearchProductsFilteredAsync(CatalogProductSearchQuery query, CancellationToken ct);
    Task<CatalogProductFilterOptions> GetProductFilterOptionsAsync(CancellationToken ct);
    Task<CatalogProductDetail?> GetProductAsync(string parentKey, CancellationToken ct);
    Task<IReadOnlyList<CatalogFamilySummary>> ListFamiliesAsync(CancellationToken ct);
}

/// <summary>
/// Links a source reference to a WooCommerce product id and can be searched from either side;
/// MarkSyncedAsync stores the hash and time of the last push for a reference.
/// </summary>
public interface IProductMappingStore
{
    Task<ProductMapping?> FindByPhcReferenceAsync(string reference, CancellationToken ct);
    Task<ProductMapping?> FindByWooProductIdAsync(long wooProductId, CancellationToken ct);
    Task UpsertIdentityAsync(string reference, long wooProductId, string status, CancellationToken ct);
    Task MarkSyncedAsync(string reference, string productHash, DateTimeOffset syncedAt, string status, CancellationToken ct);
    Task<int> CountAsync(CancellationToken ct);
}

/// <summary>
/// Assets are found by id or by SHA-256 of their content, so an identical file can be matched to an
/// existing asset.
/// </summary>
public interface IMediaStore
{
    Task<MediaAsset?> FindAssetAsync(string assetId, CancellationToken ct);
    Task<MediaAsset?> FindBySha256Async(string sha256, CancellationToken ct);
    Task UpsertAssetAsync(MediaAsset asset, CancellationToken ct);
    Task<IReadOnlyList<MediaAssignment>> ListAssignmentsAsync(string parentKey, CancellationToken ct);
    /// <summary>
    /// Replaces the whole assignment list for one parent and colour, so callers must pass the
    /// complete list for that colour.
    /// </summary>
    Task ReplaceAssignmentsAsync(string parentKey, string color, IReadOnlyList<MediaAssignment> assignments, CancellationToken ct);
    Task<MediaWooMapping?> FindWooMappingAsync(string assetId, CancellationToken ct);
    Task UpsertWooMappingAsync(MediaWooMapping mapping, CancellationToken ct);
}

/// <summary>
/// A leased work queue: a worker leases the next job for a set duration, then ends it with
/// CompleteAsync, RetryAsync or DeadLetterAsync, and RecoverExpiredLeasesAsync returns a count of
/// leases it handles. The current time comes from the caller on each call.
/// </summary>
public interface ISyncJobStore
{
    Task<bool> EnqueueAsync(NewSyncJob job, CancellationToken ct);
    Task<SyncJob?> LeaseNextAsync(DateTimeOffset now, TimeSpan leaseDuration, CancellationToken ct);
    Task CompleteAsync(long id, DateTimeOffset now, CancellationToken ct);
    /// <summary>
    /// Attempts are counted by the caller and passed in, and the error text must already be
    /// sanitized.
    /// </summary>
    Task RetryAsync(long id, int attempts, DateTimeOffset nextAttemptAt, string sanitizedError, CancellationToken ct);
    Task DeadLetterAsync(long id, int attempts, string sanitizedError, DateTimeOffset now, CancellationToken ct);
    Task<int> RecoverExpiredLeasesAsync(DateTimeOffset now, CancellationToken ct);
    Task<int> CountByStatusAsync(string status, CancellationToken ct);
    Task<IReadOnlyList<SyncJobSummary>> ListAsync(string? status, int limit, CancellationToken ct);
}

/// <summary>
/// Typed values stored under string keys such as the ConnectorSettingKeys constants.
/// </summary>
public interface ISettingsStore
{
    Task<T?> GetAsync<T>(string key, CancellationToken ct);
    Task SetAsync<T>(string key, T value, DateTimeOffset updatedAt, CancellationToken ct);
}

/// <summary>
/// Unlike the other ports, the token parameters default here, so callers may leave them out.
/// </summary>
public interface ISecretStore
{
    Task SetAsync(string name, string secret, CancellationToken ct = default);
    Task<string?> GetAsync(string name, CancellationToken ct = default);
    Task DeleteAsync(string name, CancellationToken ct = default);
}

/// <summary>
/// Each run is created once, then its five counters are written together, then it is closed with a
/// status and an optional error.
/// </summary>
public interface ISyncRunStore
{
    Task CreateAsync(SyncRunRecord run, CancellationToken ct);
    Task UpdateCountsAsync(string runId, int seen, int created, int updated, int unchanged, int failed, CancellationToken ct);
    Task FinishAsync(string runId, string status, DateTimeOffset finishedAt, string? sanitizedError, CancellationToken ct);
    Task<SyncRunRecord?> GetLatestAsync(CancellationToken ct);
    Task<IReadOnlyList<SyncRunRecord>> ListAsync(int limit, CancellationToken ct);
}

/// <summary>
/// Maps families to categories, keeps tag lists per parent key, and stores aliases that turn a
/// value for an attribute into a Woo value.
/// </summary>
public interface ITaxonomyStore
{
    Task<TaxonomyMapping?> FindCategoryAsync(string phcFamily, CancellationToken ct);
    Task<IReadOnlyList<TaxonomyMapping>> ListCategoriesAsync(CancellationToken ct);
    Task UpsertCategoryAsync(TaxonomyMapping mapping, CancellationToken ct);

    // Tags — per pai.
    Task<IReadOnlyList<string>> GetTagsAsync(string parentKey, CancellationToken ct);
    Task SetTagsAsync(string parentKey, IReadOnlyList<string> tags, CancellationToken ct);

    // Aliases de atributos globais.
    Task<string?> GetAttributeAliasAsync(string attributeName, string phcValue, CancellationToken ct);
    Task UpsertAttributeAliasAsync(string attributeName, string phcValue, string wooValue, CancellationToken ct);
}

/// <summary>
/// Read side for the source catalogue; GetProductAsync can return null for a reference.
/// </summary>
public interface IPhcAdapter
{
    Task<PhcConnectionCheck> TestConnectionAsync(CancellationToken ct);
    /// <summary>
    /// Streams products as the caller iterates instead of returning one list.
    /// </summary>
    IAsyncEnumerable<PhcProductSnapshot> GetProductsAsync(ProductCursor cursor, CancellationToken ct);
    Task<PhcProductSnapshot?> GetProductAsync(string reference, CancellationToken ct);
}

/// <summary>
/// A SKU lookup returns a list, so more than one product may match. CreateProductAsync returns the
/// id that UpdateProductAsync later takes. ResolveAttributeTermAsync needs an attribute id, such as
/// the one ResolveGlobalAttributeAsync returns.
/// </summary>
public interface IWooCommerceAdapter
{
    Task<WooConnectionCheck> TestConnectionAsync(CancellationToken ct);
    Task<IReadOnlyList<WooProductRef>> FindProductsBySkuAsync(string sku, CancellationToken ct);
    Task<long> CreateProductAsync(NormalizedProduct product, InactiveProductPolicy inactivePolicy, CancellationToken ct);
    Task UpdateProductAsync(long id, NormalizedProduct product, InactiveProductPolicy inactivePolicy, CancellationToken ct);
    Task<IReadOnlySet<string>> GetTaxClassSlugsAsync(CancellationToken ct);
    Task<long> ResolveBrandAsync(string name, CancellationToken ct);
    Task<long> ResolveCategoryPathAsync(IReadOnlyList<string> path, CancellationToken ct);
    Task<long> ResolveTagAsync(string name, CancellationToken ct);
    Task<long> ResolveGlobalAttributeAsync(string name, CancellationToken ct);
    Task<long> ResolveAttributeTermAsync(long attributeId, string name, CancellationToken ct);
}
