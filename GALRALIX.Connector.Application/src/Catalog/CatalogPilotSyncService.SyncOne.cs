/*
 * Synchronises one PHC catalogue product to the shop and records the result locally. SyncOneAsync
 * reloads the stored product, applies the VAT mappings and taxonomy again, stops on blocking
 * issues, applies the publication rules and computes the fingerprints. It then updates, adopts or
 * creates the shop parent, or in recovery mode writes a separate draft whose SKUs carry a suffix.
 * The parent mapping is stored right after that. Variations are then created, updated or disabled,
 * media is synced for Managed products, and the parent state is saved. Apart from thrown
 * conflicts, the status is review_hold, draft_recovered, created, updated or unchanged.
 */
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Errors;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Catalog;

public sealed partial class CatalogPilotSyncService
{
    /// <summary>
    /// recoverDrafts writes a draft copy instead of the mapped product. recreateMissingOriginal
    /// sends a mapping whose shop product can no longer be found by id to the lookup-by-key branch.
    /// The method throws when the product was never read from PHC or has blocking issues.
    /// </summary>
    private async Task<CatalogPilotSyncProductResult> SyncOneAsync(
        string key,
        CancellationToken ct,
        bool recoverDrafts,
        bool recreateMissingOriginal)
    {
        var stored = await _catalog.GetCatalogShapeAsync(key, ct)
            ?? throw new InvalidOperationException(
                $"O produto '{key}' não existe no catálogo lido do PHC. Execute primeiro a leitura do catálogo.");
        // An absent settings record falls back to the defaults rather than failing, and so do the
        // publication rules below.
        var settings = await _settingsStore.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct)
            ?? ConnectorSettings.Default;
        var rules = await _settingsStore.GetAsync<PublicationRules>(ConnectorSettingKeys.PublicationRules, ct)
            ?? PublicationRules.Default;

        // The tax classes are applied again with the current mappings, exactly as the dry run
        // does, so the hashes stored below are the ones the next dry run computes.
        var taxIssues = new List<CatalogValidationIssue>();
        var parent = stored with
        {
            Variants = stored.Variants.Select(v =>
            {
                // The first mapping with exactly the variant's rate wins. A rate with no mapping
                // leaves the variant untouched and adds a blocking issue, which stops the sync a
                // few lines below.
                var tax = settings.TaxMappings.FirstOrDefault(x => x.PhcRate == v.TaxRate);
                if (tax is not null) return v with { TaxClass = tax.WooTaxClassSlug.Trim() };
                taxIssues.Add(new CatalogValidationIssue(
                    "missing-tax-mapping", $"Não existe mapping de IVA para {v.TaxRate:0.##}% (SKU {v.Sku}).", true));
                return v;
            }).ToArray(),
        };
        var enriched = await _taxonomy.EnrichAsync(parent, settings.SyncCategories, ct);
        var issues = enriched.Issues.Concat(taxIssues).ToArray();
        // Every blocking message is joined with " | " into one exception, so two missing VAT rates
        // are reported together in a single message.
        var blocking = issues.Where(x => x.IsBlocking).Select(x => x.Message).ToArray();
        if (blocking.Length > 0) throw new InvalidOperationException(string.Join(" | ", blocking));
        var warnings = issues.Where(x => !x.IsBlocking).Select(x => x.Message).ToList();

        var assignments = await _mediaStore.ListAssignmentsAsync(parent.ParentKey, ct);
        // Counts distinct non-blank colours, ignoring case, that have no photo assignment. For
        // example, variants "Red", "red" and "Blue" with only Blue assigned give 1.
        var missingColors = parent.Variants
            .Select(x => x.Color?.Trim() ?? string.Empty)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(color => !assignments.Any(x => string.Equals(x.Color, color, StringComparison.OrdinalIgnoreCase)));
        var publication = PublicationPolicyEvaluator.Evaluate(
            parent.Family, parent.SubFamily, enriched.Tags, assignments.Count, missingColors, rules);
        // The tags the publication rules keep replace the enriched ones before the hashes are
        // taken, so the fingerprint reflects what is actually synced.
        enriched = enriched with { Tags = publication.TagsToSync };
        var fingerprints = CatalogFingerprints.Compute(
            parent,
            enriched.CategoryPath,
            enriched.Tags,
            enriched.Attributes,
            assignments.Select(x => new CatalogMediaFingerprint(x.Color, x.AssetId, x.SortOrder, x.IsPrimary)).ToArray());
        // This combined fingerprint is passed into the identity conflict exceptions thrown further
        // down.
        var sourceFingerprint = CatalogSyncBlock.Fingerprint(fingerprints);

        // A pending recovery draft waits for someone to review it in the shop; only the recovery
        // path itself may write to it again.
        var recovery = await CatalogDraftRecovery.FindAsync(_settingsStore, parent.ParentKey, ct);
        if (recovery is not null && !recoverDrafts)
        {
            // Returned before any shop call, with all counts at zero.
            return new CatalogPilotSyncProductResult(
                parent.ParentKey, parent.Name, "review_hold", recovery.WooProductId, 0, 0, 0, 0,
                [$"Existe um rascunho de recuperação ({recovery.WooSku}) a aguardar revisão na loja."], null);
        }

        // The family's category mapping decides what the shop receives; the hashes keep the PHC
        // path so that they match the dry run's.
        var sent = enriched;
        // Only a product with a PHC family that has a category mapping is affected. Ignore or a
        // blank path sends no category; otherwise "A > B" becomes ["A", "B"].
        if (!string.IsNullOrWhiteSpace(parent.PhcFamily)
            && await _taxonomyStore.FindCategoryAsync(parent.PhcFamily, ct) is { } category)
        {
            sent = enriched with
            {
                CategoryPath = category.Ignore || string.IsNullOrWhiteSpace(category.WooCategoryPath)
                    ? []
                    : category.WooCategoryPath.Split('>', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            };
        }
        var bindings = await ResolveBindingsAsync(parent, sent, settings, ct);

        var now = DateTimeOffset.UtcNow;
        var mapping = await _catalog.FindParentMappingAsync(parent.ParentKey, ct);
        var variable = parent.Kind == CatalogProductKind.Variable;
        // Stays empty outside recovery mode, so variations keep their PHC SKU.
        var skuSuffix = string.Empty;
        long wooId;
        string status;
        var parentChanged = false;

        if (recoverDrafts)
        {
            if (recovery is null)
            {
                // A 32-hex-digit token, of which the first 8 go uppercase into the SKU. For
                // example, key "ABC" gives "ABC-REC-1A2B3C4D".
                var token = Guid.NewGuid().ToString("N");
                // Recorded before anything is created, so a retry after a crash finds the draft by
                // its SKU and token instead of creating a second one.
                recovery = new CatalogDraftRecovery(
                    parent.ParentKey,
                    $"{parent.ParentKey}-REC-{token[..8].ToUpperInvariant()}",
                    token,
                    null,
                    false,
                    // Id 0 when the parent had no shop product yet.
                    mapping ?? new WooParentMapping(parent.ParentKey, 0, now),
                    await _catalog.ListVariantMappingsAsync(parent.ParentKey, ct),
                    now);
                await CatalogDraftRecovery.SaveAsync(_settingsStore, recovery, ct);
            }

            // Variation SKUs must differ from the original's too, since the shop keeps SKUs unique.
            skuSuffix = recovery.WooSku[parent.ParentKey.Length..];
            bindings = bindings with { RecoverySku = recovery.WooSku, RecoveryToken = recovery.Token };
            // The draft is looked up by SKU, token and any saved id; when none is found, a new
            // draft is created.
            var draft = await _woo.FindRecoveryDraftAsync(recovery.WooSku, recovery.Token, recovery.WooProductId, ct);
            if (draft is null)
            {
                wooId = variable
                    ? await _woo.CreateVariableParentAsync(parent, bindings, ct)
                    : await _woo.CreateSimpleParentAsync(parent, bindings, ct);
            }
            else
            {
                wooId = draft.Id;
                await UpdateParentAsync(wooId, parent, bindings, variable, ct);
            }

            // Saved with the shop id straight after creation or update, so a retry of this run
            // finds the same draft.
            recovery = recovery with { WooProductId = wooId };
            await CatalogDraftRecovery.SaveAsync(_settingsStore, recovery, ct);
            status = "draft_recovered";
        }
        else if (mapping is not null
            && !(recreateMissingOriginal
                && await _woo.FindParentByIdAsync(mapping.WooProductId, parent.ParentKey, ct) is null))
        {
            // This branch is taken when a mapping exists, unless recreateMissingOriginal is set
            // and the shop no longer finds the mapped id; in that case control falls through to
            // the lookup by key.
            wooId = mapping.WooProductId;
            // The update's result feeds parentChanged, which later decides between "updated" and
            // "unchanged".
            parentChanged = await UpdateParentAsync(wooId, parent, bindings, variable, ct);
            status = "updated";
        }
        else
        {
            // Without a usable mapping the shop is asked for a product that already carries this
            // key before one is created, so a lost mapping never duplicates the product.
            var existing = await _woo.FindParentByZgKeyAsync(parent.ParentKey, ct);
            if (existing is not null)
            {
                // A product found under this key but recording a different parent key is never
                // adopted.
                if (!string.Equals(existing.ParentKey, parent.ParentKey, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CatalogIdentityConflictException(
                        $"O produto WooCommerce #{existing.Id} usa o SKU '{parent.ParentKey}' mas não pertence a este produto do conector. Resolva o conflito na loja ou recupere o produto como rascunho.",
                        sourceFingerprint);
                }
                wooId = existing.Id;
                await UpdateParentAsync(wooId, parent, bindings, variable, ct);
                status = "updated";
                // An adopted product counts as changed whatever the update returned, so its status
                // stays "updated".
                parentChanged = true;
            }
            else
            {
                try
                {
                    wooId = variable
                        ? await _woo.CreateVariableParentAsync(parent, bindings, ct)
                        : await _woo.CreateSimpleParentAsync(parent, bindings, ct);
                }
                catch (WooSkuConflictException ex)
                {
                    // A SKU clash while creating becomes an identity conflict carrying the
                    // fingerprint and, when the shop gave one, the product id.
                    throw new CatalogIdentityConflictException(
                        $"O SKU '{parent.ParentKey}' já existe na loja{(ex.ResourceId is { } id ? $" (produto #{id})" : string.Empty)} sem a identificação deste conector. Resolva o conflito na loja ou recupere o produto como rascunho.",
                        sourceFingerprint,
                        ex);
                }
                status = "created";
            }
        }

        // Stored at once, so a failure further on never leads the next run to create the parent
        // again.
        await _catalog.UpsertParentMappingAsync(new WooParentMapping(parent.ParentKey, wooId, now), ct);

        int created = 0, updated = 0, unchanged = 0;
        if (variable)
        {
            // The shop's current variations of the parent, or of the draft in recovery mode.
            var remote = await _woo.ListVariationsAsync(wooId, ct);
            var remoteIds = remote.Select(x => x.Id).ToHashSet();
            // Read once before the loop, so the disable pass below sees the mappings as they were
            // before this run.
            var variantMappings = await _catalog.ListVariantMappingsAsync(parent.ParentKey, ct);
            foreach (var variant in parent.Variants)
            {
                // The shop gets the suffixed SKU, while the mapping and its hash below stay keyed
                // on the PHC SKU.
                var outgoing = variant with { Sku = variant.Sku + skuSuffix };
                var variantBindings = BuildVariantBindings(variant, bindings);
                // In recovery mode the mapped ids belong to the original product and are not among
                // the draft's variations, so the suffixed SKU decides between adopting and
                // creating.
                var known = variantMappings.FirstOrDefault(x => string.Equals(x.Sku, variant.Sku, StringComparison.OrdinalIgnoreCase));
                // The mapped id is kept while the shop still lists it; otherwise a variation that
                // already carries the SKU is adopted before a new one is created.
                long? variationId = known is not null && remoteIds.Contains(known.WooVariationId)
                    ? known.WooVariationId
                    : remote.FirstOrDefault(x => string.Equals(x.Sku, outgoing.Sku, StringComparison.OrdinalIgnoreCase))?.Id;
                if (variationId is { } id)
                {
                    if (await _woo.UpdateVariationIfChangedAsync(wooId, id, outgoing, variantBindings, ct)) updated++;
                    else unchanged++;
                }
                else
                {
                    variationId = await _woo.CreateVariationAsync(wooId, outgoing, variantBindings, ct);
                    created++;
                }

                // In recovery mode this points the PHC SKU at the draft's variation.
                await _catalog.UpsertVariantMappingAsync(new WooVariantMapping(
                    variant.Sku, parent.ParentKey, variationId.Value, CatalogFingerprints.ComputeVariant(variant), now), ct);
            }

            // Variations that left PHC are disabled, never deleted, so their ids and order
            // history stay valid in the shop.
            var current = parent.Variants.Select(x => x.Sku).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A variation already marked disabled, or no longer listed by the shop, is skipped, so
            // each one is disabled once.
            foreach (var gone in variantMappings.Where(x => !current.Contains(x.Sku)
                && x.LastHash != DisabledVariationHash
                && remoteIds.Contains(x.WooVariationId)))
            {
                await _woo.DisableVariationAsync(wooId, gone.WooVariationId, ct);
                // The DisabledVariationHash marker is what the filter above checks on later runs.
                await _catalog.UpsertVariantMappingAsync(gone with { LastHash = DisabledVariationHash, UpdatedAt = now }, ct);
                warnings.Add($"A variação {gone.Sku} deixou de existir no PHC e foi desativada na loja.");
                // Counted as an update, so the product's status cannot become "unchanged".
                updated++;
            }
        }

        var state = await _catalog.GetParentStateAsync(parent.ParentKey, ct);
        // A product with no stored state counts as NotAnalyzed; only Managed media is pushed to
        // the shop.
        var mediaState = state?.MediaState ?? nameof(MediaOwnershipState.NotAnalyzed);
        var uploaded = 0;
        var mediaChanged = false;
        if (string.Equals(mediaState, nameof(MediaOwnershipState.Managed), StringComparison.OrdinalIgnoreCase))
        {
            var media = await _mediaSync.SyncAsync(parent.ParentKey, ct);
            uploaded = media.Uploaded;
            mediaChanged = media.Changed;
        }

        // Stores the new fingerprints and carries the media state over as it was.
        await _catalog.UpsertParentStateAsync(new CatalogParentState(
            parent.ParentKey,
            fingerprints.Core,
            fingerprints.Taxonomy,
            fingerprints.Attributes,
            fingerprints.Commerce,
            fingerprints.Media,
            mediaState,
            now), ct);
        // A product synced again is published again, so a hidden or drafted state no longer holds.
        if (await _catalog.GetLifecycleStateAsync(parent.ParentKey, ct) is not null)
        {
            await _catalog.DeleteLifecycleStateAsync(parent.ParentKey, ct);
            // Removing a lifecycle state counts as a change, so the status stays "updated".
            parentChanged = true;
        }

        // The recovery branch above always assigns recovery, so it is not null here.
        if (recoverDrafts)
            await CatalogDraftRecovery.SaveAsync(_settingsStore, recovery! with { Completed = true }, ct);
        // Only an "updated" status can become "unchanged". Unchanged variations do not block this,
        // and "created" and "draft_recovered" keep their status.
        if (status == "updated" && !parentChanged && !mediaChanged && created == 0 && updated == 0)
            status = "unchanged";

        return new CatalogPilotSyncProductResult(
            parent.ParentKey,
            parent.Name,
            status,
            wooId,
            created,
            updated,
            unchanged,
            uploaded,
            warnings,
            null);
    }

    /// <summary>
    /// Chooses the variable or simple update; the returned flag reports whether the shop product
    /// was changed.
    /// </summary>
    private Task<bool> UpdateParentAsync(
        long wooId,
        CatalogParent parent,
        WooCatalogBindings bindings,
        bool variable,
        CancellationToken ct)
        => variable
            ? _woo.UpdateVariableParentIfChangedAsync(wooId, parent, bindings, ct)
            : _woo.UpdateSimpleParentIfChangedAsync(wooId, parent, bindings, ct);
}
