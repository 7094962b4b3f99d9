/*
 * Runs a batch of parent products through a per-product sync inside one audited run; the public
 * entry points differ only in sync mode, product limit and the recovery flags they hand to
 * SyncManyAsync. SyncManyAsync cleans the keys, opens a run through SyncRunCoordinator, calls
 * SyncOneAsync for each key in turn, and records each outcome as both a product result and a
 * history entry. An identity conflict leaves a block on its key in the settings store, and a later
 * success on that key clears it. Counters gathered along the way are written to the run before it
 * is finished as completed, completed_with_errors or failed. ResolveBindingsAsync and
 * BuildVariantBindings turn enriched catalog data into WooCommerce taxonomy and attribute ids.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Application.Runs;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Catalog;

/// <summary>
/// Executa o fluxo auditado completo de produto pai para o WooCommerce.
/// A seleção manual permite até cinco produtos.
/// </summary>
public sealed partial class CatalogPilotSyncService
{
    private const string DisabledVariationHash = "zg-disabled-v54";

    private readonly ICatalogStore _catalog;
    private readonly ITaxonomyStore _taxonomyStore;
    private readonly IMediaStore _mediaStore;
    private readonly ISettingsStore _settingsStore;
    private readonly IWooCatalogAdapter _woo;
    private readonly IWooCommerceAdapter _wooTaxonomies;
    private readonly CatalogTaxonomyEnricher _taxonomy;
    private readonly GALRALIX.Connector.Application.Media.MediaSyncService _mediaSync;
    private readonly SyncRunCoordinator _runs;

    /// <summary>
    /// Caps manual selection; automatic runs pass no limit, and the two recovery entry points use a
    /// fixed 20 instead.
    /// </summary>
    public const int MaxProducts = 5;

    public CatalogPilotSyncService(
        ICatalogStore catalog,
        ITaxonomyStore taxonomyStore,
        IMediaStore mediaStore,
        ISettingsStore settingsStore,
        IWooCatalogAdapter woo,
        IWooCommerceAdapter wooTaxonomies,
        CatalogTaxonomyEnricher taxonomy,
        GALRALIX.Connector.Application.Media.MediaSyncService mediaSync,
        SyncRunCoordinator runs)
    {
        _catalog = catalog;
        _taxonomyStore = taxonomyStore;
        _mediaStore = mediaStore;
        _settingsStore = settingsStore;
        _woo = woo;
        _wooTaxonomies = wooTaxonomies;
        _taxonomy = taxonomy;
        _mediaSync = mediaSync;
        _runs = runs;
    }

    /// <summary>
    /// Manual mode capped at MaxProducts, so six distinct keys are rejected before any run is
    /// opened.
    /// </summary>
    public Task<CatalogPilotSyncResult> SyncSelectedAsync(
        IReadOnlyList<string> requestedParentKeys,
        CancellationToken ct)
        => SyncManyAsync(requestedParentKeys, SyncMode.Manual, MaxProducts, ct);

    /// <summary>
    /// A null limit lets any number of keys run in one batch.
    /// </summary>
    public Task<CatalogPilotSyncResult> SyncAutomaticAsync(
        IReadOnlyList<string> requestedParentKeys,
        CancellationToken ct)
        => SyncManyAsync(requestedParentKeys, SyncMode.Automatic, null, ct);

    /// <summary>
    /// Manual run of up to 20 keys with recoverDrafts set; SyncOneAsync receives the flag for every
    /// key.
    /// </summary>
    public Task<CatalogPilotSyncResult> RecoverFailedAsDraftsAsync(
        IReadOnlyList<string> requestedParentKeys,
        CancellationToken ct)
        => SyncManyAsync(requestedParentKeys, SyncMode.Manual, 20, ct, recoverDrafts: true);

    /// <summary>
    /// Manual run of up to 20 keys with recreateMissingOriginal set and recoverDrafts left false.
    /// </summary>
    public Task<CatalogPilotSyncResult> RecreateMissingOriginalsAsync(
        IReadOnlyList<string> requestedParentKeys,
        CancellationToken ct)
        => SyncManyAsync(
            requestedParentKeys,
            SyncMode.Manual,
            20,
            ct,
            recreateMissingOriginal: true);

    private async Task<CatalogPilotSyncResult> SyncManyAsync(
        IReadOnlyList<string> requestedParentKeys,
        SyncMode mode,
        int? maxProducts,
        CancellationToken ct,
        bool recoverDrafts = false,
        bool recreateMissingOriginal = false)
    {
        ArgumentNullException.ThrowIfNull(requestedParentKeys);

        // Keys are trimmed, null or blank entries dropped and duplicates removed ignoring case,
        // keeping the first spelling; [" A1 ", "a1", null, ""] becomes ["A1"].
        var keys = requestedParentKeys
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Validation runs before StartAsync, so a rejected request leaves no run record.
        if (keys.Length == 0)
            throw new ArgumentException("Selecione pelo menos um produto.", nameof(requestedParentKeys));

        // The limit counts distinct keys after cleanup, so ["A", "a", "B"] counts as two.
        if (maxProducts is { } limit && keys.Length > limit)
        {
            throw new ArgumentException(
                $"Esta execução permite no máximo {limit} produtos.",
                nameof(requestedParentKeys));
        }

        // The run is opened before any product work; a cancellation of ct propagates out of both
        // handlers without reaching FinishAsync.
        var run = await _runs.StartAsync(mode, ct);

        // Succeeded and failed together equal the keys processed; created, updated and unchanged
        // split only the successes, by Status.
        var results = new List<CatalogPilotSyncProductResult>(keys.Length);
        var succeeded = 0;
        var failed = 0;
        var created = 0;
        var updated = 0;
        var unchanged = 0;

        try
        {
            // Keys are processed one at a time in order, and a failure on one key still lets the
            // following keys run.
            foreach (var key in keys)
            {
                try
                {
                    var result = await SyncOneAsync(
                        key,
                        ct,
                        recoverDrafts,
                        recreateMissingOriginal);
                    results.Add(result);
                    // A successful sync lifts any identity-conflict block left on this key by an
                    // earlier failed run, so the next run is not refused. The product is already
                    // written, so a failure to lift the block does not make it a failed result.
                    try { await CatalogSyncBlock.ClearAsync(_settingsStore, key, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }
                    await TryAddHistoryAsync(new CatalogSyncHistoryEntry(
                        Id: 0,
                        ParentKey: key,
                        WooProductId: result.WooProductId,
                        Action: result.Status,
                        Status: "success",
                        Detail: result.Warnings.Count == 0
                            ? null
                            : string.Join(" | ", result.Warnings),
                        OccurredAt: DateTimeOffset.UtcNow), ct);

                    succeeded++;
                    // "draft_recovered" counts as created and "review_hold" as unchanged; any
                    // other status the sync returns counts as updated.
                    if (result.Status is "created" or "draft_recovered") created++;
                    else if (result.Status is "unchanged" or "review_hold") unchanged++;
                    else updated++;
                }
                // A timed-out shop call fails only its product; the caller's cancellation stops the run.
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // A failed key still gets a result row and a history entry, so Products keeps
                    // one entry per requested key.
                    failed++;
                    // The same text, capped at 500 characters, goes into the block, the result row
                    // and the history entry.
                    var error = Truncate(ex.Message);
                    // Only identity conflicts set a block, storing the exception's source
                    // fingerprint with the error under this key; other failures leave any existing
                    // block untouched.
                    if (ex is CatalogIdentityConflictException conflict)
                    {
                        await CatalogSyncBlock.SetAsync(
                            _settingsStore,
                            new CatalogSyncBlock(
                                key,
                                conflict.SourceFingerprint,
                                error,
                                DateTimeOffset.UtcNow),
                            ct);
                    }
                    // The key doubles as Name because no synced product result exists for a failed
                    // key.
                    results.Add(new CatalogPilotSyncProductResult(
                        ParentKey: key,
                        Name: key,
                        Status: "failed",
                        WooProductId: null,
                        VariationsCreated: 0,
                        VariationsUpdated: 0,
                        VariationsUnchanged: 0,
                        UploadedImages: 0,
                        Warnings: Array.Empty<string>(),
                        Error: error));

                    // The history entry takes its Woo id from any stored parent mapping, so an
                    // earlier publication stays linked; no mapping gives a null id. If this lookup
                    // or the block write throws, the exception leaves the loop and the outer
                    // handler ends the whole run as failed.
                    var mapping = await _catalog.FindParentMappingAsync(key, ct);
                    await TryAddHistoryAsync(new CatalogSyncHistoryEntry(
                        Id: 0,
                        ParentKey: key,
                        WooProductId: mapping?.WooProductId,
                        Action: "sync",
                        Status: "failed",
                        Detail: error,
                        OccurredAt: DateTimeOffset.UtcNow), ct);
                }
            }

            // Totals are written once after the loop; three keys with one created, one unchanged
            // and one failed give requested 3, created 1, updated 0, unchanged 1, failed 1.
            await _runs.UpdateAsync(
                run.Id,
                keys.Length,
                created,
                updated,
                unchanged,
                failed,
                ct);

            // A single failed product is enough to end the run as completed_with_errors, with the
            // failure count in the message.
            await _runs.FinishAsync(
                run.Id,
                status: failed == 0 ? "completed" : "completed_with_errors",
                error: failed == 0
                    ? null
                    : $"{failed} produto(s) falharam na sincronização real.",
                ct);

            return new CatalogPilotSyncResult(
                RunId: run.Id,
                Requested: keys.Length,
                Succeeded: succeeded,
                Failed: failed,
                Products: results);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached only when something outside the per-product handling throws, such as writing
            // the totals; the run is marked failed with the truncated message and the exception is
            // rethrown to the caller.
            await _runs.FinishAsync(run.Id, "failed", Truncate(ex.Message), ct);
            throw;
        }
    }

    /// <summary>
    /// Resolve os ids WooCommerce de marca, categoria, etiquetas e atributos
    /// usados na publicação do produto pai.
    /// </summary>
    private async Task<WooCatalogBindings> ResolveBindingsAsync(
        CatalogParent parent,
        CatalogEnrichedParent enriched,
        ConnectorSettings settings,
        CancellationToken ct)
    {
        // The brand is looked up, trimmed, only when one is present; otherwise BrandId stays null.
        long? brandId = null;
        if (!string.IsNullOrWhiteSpace(parent.Brand))
            brandId = await _wooTaxonomies.ResolveBrandAsync(parent.Brand.Trim(), ct);

        long? categoryId = null;
        // A category is resolved only when the setting is on and the enriched path is non-empty.
        if (settings.SyncCategories && enriched.CategoryPath.Count > 0)
            categoryId = await _wooTaxonomies.ResolveCategoryPathAsync(enriched.CategoryPath, ct);

        var tagIds = new List<long>();
        // Tags are deduplicated ignoring case and resolved one call each, keeping first-seen
        // order.
        foreach (var tag in enriched.Tags.Distinct(StringComparer.OrdinalIgnoreCase))
            tagIds.Add(await _wooTaxonomies.ResolveTagAsync(tag, ct));

        var attributeBindings = new List<WooAttributeBinding>();
        foreach (var attribute in enriched.Attributes)
        {
            // Each attribute is resolved to a global id first, because its terms are resolved
            // against that id.
            var attributeId = await _wooTaxonomies.ResolveGlobalAttributeAsync(attribute.Name, ct);
            foreach (var value in attribute.Values)
            {
                // The call's result is not kept; the binding carries the raw value strings as
                // Options.
                await _wooTaxonomies.ResolveAttributeTermAsync(attributeId, value, ct);
            }

            attributeBindings.Add(new WooAttributeBinding(
                AttributeId: attributeId,
                Name: attribute.Name,
                Options: attribute.Values,
                IsVariation: attribute.IsVariation,
                IsVisible: attribute.IsVisible));
        }

        return new WooCatalogBindings(
            BrandId: brandId,
            CategoryId: categoryId,
            TagIds: tagIds,
            Attributes: attributeBindings);
    }

    /// <summary>
    /// Only variation attributes named "Cor" or "Tamanho", ignoring case, receive the variant's
    /// Color or Size, keyed by attribute id; other variation attributes and blank values are left
    /// out, so a variant with Color "Azul" and no size yields a single entry.
    /// </summary>
    private static WooVariantBindings BuildVariantBindings(
        CatalogVariant variant,
        WooCatalogBindings bindings)
    {
        var values = new Dictionary<long, string>();
        foreach (var attribute in bindings.Attributes.Where(a => a.IsVariation))
        {
            if (attribute.Name.Equals("Cor", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(variant.Color))
            {
                values[attribute.AttributeId] = variant.Color;
            }
            else if (attribute.Name.Equals("Tamanho", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(variant.Size))
            {
                values[attribute.AttributeId] = variant.Size;
            }
        }

        return new WooVariantBindings(values);
    }

    /// <summary>
    /// Any non-cancellation error from the history store is swallowed, so an audit failure neither
    /// turns a success into a failure nor stops the batch; cancellation still propagates.
    /// </summary>
    private async Task TryAddHistoryAsync(CatalogSyncHistoryEntry entry, CancellationToken ct)
    {
        try
        {
            await _catalog.AddSyncHistoryAsync(entry, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Falha de auditoria nunca substitui o resultado operacional já confirmado.
        }
    }

    /// <summary>
    /// Keeps the first 500 characters, so a 720-character message is cut to 500 and a shorter one
    /// passes unchanged.
    /// </summary>
    private static string Truncate(string message)
        => message.Length <= 500 ? message : message[..500];
}
