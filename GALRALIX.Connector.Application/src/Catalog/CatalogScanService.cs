/*
 * Reads the whole PHC product list in pages, groups the snapshots into parent products and builds
 * a per-variant dry-run report of what a sync would create, update, leave unchanged, block or
 * exclude. DryRunAsync opens a sync run, reads and aggregates snapshots, checks SKU uniqueness,
 * applies VAT mappings and writes catalogue shapes, scope and migration seeds to the stores. It
 * then enriches each parent, checks media and publication rules, fingerprints it and asks
 * CatalogSyncPlanner for an action. CatalogSyncPlanner picks that action by comparing stored
 * hashes with the new fingerprints. The run is closed as completed, completed_with_errors or
 * failed.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Catalog;

public sealed class CatalogScanService
{
    private readonly IPhcAdapter phc;
    private readonly ISettingsStore settingsStore;
    private readonly CatalogTaxonomyEnricher taxonomy;
    private readonly IMediaStore media;
    private readonly ICatalogStore catalogStore;
    private readonly CatalogSyncPlanner planner;
    private readonly V1CatalogMigrationService migration;
    private readonly Runs.SyncRunCoordinator runs;

    public CatalogScanService(
        IPhcAdapter phc,
        ISettingsStore settingsStore,
        CatalogTaxonomyEnricher taxonomy,
        IMediaStore media,
        ICatalogStore catalogStore,
        CatalogSyncPlanner planner,
        V1CatalogMigrationService migration,
        Runs.SyncRunCoordinator runs)
    {
        this.phc = phc;
        this.settingsStore = settingsStore;
        this.taxonomy = taxonomy;
        this.media = media;
        this.catalogStore = catalogStore;
        this.planner = planner;
        this.migration = migration;
        this.runs = runs;
    }

    /// <summary>
    /// Works in two passes: the first persists every tax-normalised parent, then sets the scope and
    /// seeds the migration with the complete set; only after that does the second pass plan each
    /// parent and emit one item per variant.
    /// </summary>
    public async Task<CatalogDryRunResult> DryRunAsync(CancellationToken ct)
    {
        // A missing settings entry falls back to ConnectorSettings.Default rather than failing.
        var settings = await settingsStore.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct)
            ?? ConnectorSettings.Default;
        // The run is started outside the try, so a failure in StartAsync itself is not recorded as
        // a failed run here.
        var run = await runs.StartAsync(SyncMode.DryRun, ct);

        try
        {
            var snapshots = await ReadAllAsync(ct);
            // Thrown before any upsert or scope change, so an empty read leaves the stored
            // catalogue as it was.
            if (snapshots.Count == 0)
            {
                throw new InvalidOperationException(
                    "A consulta PHC devolveu zero artigos. O catálogo anterior foi preservado. Verifique a base de dados, o perfil PHC e as famílias Homem (prefixo H). Nenhum envio Woo será executado neste ciclo.");
            }
            var parents = CatalogAggregator.Build(snapshots);
            // Also runs before any store write, so a SKU conflict aborts the scan without touching
            // stored data.
            EnsureGlobalVariantSkuUniqueness(parents);
            var items = new List<CatalogDryRunItem>();
            var publicationRules = await settingsStore.GetAsync<PublicationRules>(ConnectorSettingKeys.PublicationRules, ct)
                ?? PublicationRules.Default;
            // blockingParents, eligibleParents and excludedParents count parents; creates, updates
            // and unchanged count variant rows, and only rows of eligible parents.
            var blockingParents = 0;
            var creates = 0;
            var updates = 0;
            var unchanged = 0;
            var eligibleParents = 0;
            var excludedParents = 0;

            var normalizedParents = new List<(CatalogParent Parent, IReadOnlyList<CatalogValidationIssue> TaxIssues)>(parents.Count);
            foreach (var parent in parents)
            {
                // Tax issues are kept aside here and merged into the enrichment issues further
                // down, where the planner sees them.
                var normalizedParent = ApplyTaxMappings(parent, settings, out var taxIssues);
                await catalogStore.UpsertCatalogShapeAsync(normalizedParent, ct);
                normalizedParents.Add((normalizedParent, taxIssues));
            }

            await catalogStore.SetCurrentCatalogScopeAsync(
                normalizedParents.Select(x => x.Parent.ParentKey).ToArray(),
                ct);
            await migration.SeedAsync(normalizedParents.Select(x => x.Parent).ToArray(), ct);

            foreach (var normalized in normalizedParents)
            {
                var parent = normalized.Parent;
                var taxIssues = normalized.TaxIssues;
                var enriched = await taxonomy.EnrichAsync(parent, settings.SyncCategories, ct);
                await taxonomy.PersistTagsAsync(parent.ParentKey, enriched.Tags, ct);
                if (taxIssues.Count > 0)
                {
                    // Appending tax issues lets a missing VAT mapping drive the plan the same way
                    // as taxonomy issues do.
                    enriched = enriched with { Issues = enriched.Issues.Concat(taxIssues).ToArray() };
                }

                var assignments = await media.ListAssignmentsAsync(parent.ParentKey, ct);
                // Colours are trimmed, blanks dropped and duplicates merged ignoring case, so
                // "Red", "red " and "" yield one colour.
                var variantColors = parent.Variants
                    .Select(x => x.Color?.Trim() ?? string.Empty)
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Counts colours with no media assignment; with colours Red and Blue and
                // assignments only for Red, missingColors is 1. Assignment colours are compared
                // untrimmed.
                var missingColors = variantColors.Count(color => !assignments.Any(x => string.Equals(
                    x.Color,
                    color,
                    StringComparison.OrdinalIgnoreCase)));
                var publication = PublicationPolicyEvaluator.Evaluate(
                    parent.Family,
                    parent.SubFamily,
                    enriched.Tags,
                    assignments.Count,
                    missingColors,
                    publicationRules);
                // Each parent lands in exactly one of the two counters.
                if (publication.IsEligible) eligibleParents++; else excludedParents++;

                // Fingerprints and the plan use only publishable tags, while the report item below
                // still shows the full enriched tags and category path.
                var publicationFilteredEnriched = enriched with { Tags = publication.TagsToSync };
                var mediaFingerprints = assignments
                    .Select(x => new CatalogMediaFingerprint(x.Color, x.AssetId, x.SortOrder, x.IsPrimary))
                    .ToArray();
                var fingerprints = CatalogFingerprints.Compute(
                    parent,
                    publicationFilteredEnriched.CategoryPath,
                    publicationFilteredEnriched.Tags,
                    publicationFilteredEnriched.Attributes,
                    mediaFingerprints);
                var plan = await planner.PlanAsync(
                    publicationFilteredEnriched,
                    fingerprints,
                    ct);
                // Blocking issues on excluded parents do not count toward the run's error total.
                if (publication.IsEligible && plan.BlockingIssues.Count > 0) blockingParents++;

                foreach (var variant in parent.Variants)
                {
                    WooVariantMapping? existingVariation = null;
                    // Every variant inherits the parent's plan action unless the checks below
                    // override it.
                    var action = publication.IsEligible ? plan.Action : "excluded-by-rules";
                    // Only variable products look up a variation mapping; simple products keep the
                    // parent action and a null WooVariationId.
                    if (parent.Kind == CatalogProductKind.Variable)
                    {
                        existingVariation = await catalogStore.FindVariantMappingAsync(variant.Sku, ct);
                        // create-variation needs the parent to be known in Woo already; for a
                        // create-parent plan WooProductId is null, so the variants keep
                        // "create-parent". A parent planned as unchanged can still yield
                        // create-variation rows for new variants.
                        if (publication.IsEligible &&
                            plan.Action != "blocked" &&
                            existingVariation is null &&
                            plan.WooProductId is not null)
                        {
                            action = "create-variation";
                        }
                        else if (publication.IsEligible &&
                                 plan.Action != "blocked" &&
                                 existingVariation is not null &&
                                 existingVariation.LastHash != CatalogFingerprints.ComputeVariant(variant))
                        {
                            action = "update-variation";
                        }
                    }

                    // Matching is by prefix, so create-parent and create-variation both add to
                    // creates; "blocked" rows are counted nowhere. A variable parent planned
                    // update-parent with three variants that already have matching variation
                    // mappings adds 3 to updates.
                    if (publication.IsEligible)
                    {
                        if (action.StartsWith("create", StringComparison.Ordinal)) creates++;
                        else if (action.StartsWith("update", StringComparison.Ordinal)) updates++;
                        else if (action == "unchanged") unchanged++;
                    }

                    // Compares the raw variant colour, unlike the trimmed colours used for
                    // missingColors above.
                    var mediaCount = assignments.Count(x => string.Equals(
                        x.Color,
                        variant.Color,
                        StringComparison.OrdinalIgnoreCase));
                    items.Add(new CatalogDryRunItem(
                        ParentKey: parent.ParentKey,
                        Sku: variant.Sku,
                        Name: parent.Name,
                        Brand: parent.Brand,
                        CategoryPath: enriched.CategoryPath.Count > 0 ? string.Join(" > ", enriched.CategoryPath) : null,
                        Tags: enriched.Tags,
                        ProductType: parent.Kind.ToString(),
                        Color: variant.Color,
                        Size: variant.Size,
                        Material: parent.Material,
                        ImageCount: mediaCount,
                        Price: variant.RegularPrice,
                        Stock: variant.StockQuantity,
                        TaxClass: variant.TaxClass,
                        WooProductId: plan.WooProductId,
                        WooVariationId: existingVariation?.WooVariationId,
                        Action: action,
                        Warnings: plan.Warnings,
                        BlockingIssues: plan.BlockingIssues)
                    {
                        SourceFingerprint = CatalogSyncBlock.Fingerprint(fingerprints),
                        Gender = parent.Gender,
                        Family = parent.Family,
                        SubFamily = parent.SubFamily,
                        PublicationEligible = publication.IsEligible,
                        PublicationExclusionReasons = publication.Reasons,
                        TagsToSync = publication.TagsToSync
                    });
                }
            }

            // The scanned total passed here is the raw snapshot count, not the parent count.
            await runs.UpdateAsync(run.Id, snapshots.Count, creates, updates, unchanged, blockingParents, ct);
            await runs.FinishAsync(
                run.Id,
                blockingParents == 0 ? "completed" : "completed_with_errors",
                blockingParents == 0 ? null : $"{blockingParents} produto(s) com bloqueios.",
                ct);
            return new CatalogDryRunResult(run.Id, items, snapshots.Count, parents.Count, blockingParents, creates, updates, unchanged)
            {
                EligibleParentCount = eligibleParents,
                ExcludedParentCount = excludedParents
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await runs.FinishAsync(
                run.Id,
                "failed",
                ex.Message.Length > 300 ? ex.Message[..300] : ex.Message,
                ct);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Groups SKUs ignoring case and keeps distinct parent keys, so "AB1" under P1 and "ab1" under
    /// P2 throws, while a SKU repeated within one parent passes. Only the first conflicting SKU is
    /// reported.
    /// </summary>
    private static void EnsureGlobalVariantSkuUniqueness(IReadOnlyList<CatalogParent> parents)
    {
        var duplicate = parents
            .SelectMany(parent => parent.Variants.Select(variant => new { parent.ParentKey, variant.Sku }))
            .GroupBy(x => x.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Sku = group.Key,
                Parents = group.Select(x => x.ParentKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            })
            .FirstOrDefault(x => x.Parents.Length > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException(
                $"O SKU de variação '{duplicate.Sku}' pertence a mais do que um produto no scan atual: {string.Join(", ", duplicate.Parents)}.");
        }
    }

    /// <summary>
    /// Pages through PHC by reference: each request asks for references after the last one seen,
    /// 500 at a time.
    /// </summary>
    private async Task<IReadOnlyList<Domain.Products.PhcProductSnapshot>> ReadAllAsync(CancellationToken ct)
    {
        var all = new List<Domain.Products.PhcProductSnapshot>();
        var cursor = new ProductCursor(BatchSize: 500);
        while (true)
        {
            // Each page is fully buffered first so its size and last reference can decide whether
            // to continue.
            var page = new List<Domain.Products.PhcProductSnapshot>();
            await foreach (var snapshot in phc.GetProductsAsync(cursor, ct))
            {
                page.Add(snapshot);
            }

            if (page.Count == 0) break;
            all.AddRange(page);
            // Paging stops on distinct trimmed references, not rows: a page with 500 distinct
            // references continues from the last one, one with 320 ends the loop.
            var uniqueCount = page.Select(x => x.Reference.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var lastReference = page[^1].Reference.Trim();
            // If the last reference equals the cursor's starting point, the next request would
            // repeat forever, so the scan fails instead.
            if (string.Equals(lastReference, cursor.ReferenceAfter, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A paginação PHC não avançou para uma nova referência.");
            }
            if (uniqueCount < cursor.BatchSize) break;
            cursor = cursor with { ReferenceAfter = lastReference };
        }
        return all;
    }

    /// <summary>
    /// Sets each variant's TaxClass from the mapping whose PhcRate equals the variant's TaxRate
    /// exactly; unmatched variants keep their TaxClass and add an issue.
    /// </summary>
    private static CatalogParent ApplyTaxMappings(
        CatalogParent parent,
        ConnectorSettings settings,
        out IReadOnlyList<CatalogValidationIssue> issues)
    {
        var collected = new List<CatalogValidationIssue>();
        // The lambda fills collected as a side effect, and ToArray forces it before the list is
        // handed out through issues.
        var variants = parent.Variants.Select(v =>
        {
            // SingleOrDefault throws if two mappings share the same rate.
            var mapping = settings.TaxMappings.SingleOrDefault(x => x.PhcRate == v.TaxRate);
            if (mapping is null)
            {
                collected.Add(new CatalogValidationIssue("missing-tax-mapping", $"Não existe mapping de IVA para {v.TaxRate:0.##}% (SKU {v.Sku}).", true));
                return v;
            }
            // The Woo slug is trimmed before it is stored on the variant.
            return v with { TaxClass = mapping.WooTaxClassSlug.Trim() };
        }).ToArray();
        issues = collected;
        return parent with { Variants = variants };
    }
}

/// <summary>
/// Chooses one action per parent (blocked, create-parent, unchanged or update-parent) from the
/// enrichment issues, the stored Woo mapping and the stored hashes.
/// </summary>
public sealed class CatalogSyncPlanner
{
    private readonly ICatalogStore catalogStore;

    public CatalogSyncPlanner(ICatalogStore catalogStore)
    {
        this.catalogStore = catalogStore;
    }

    public async Task<CatalogParentPlan> PlanAsync(CatalogEnrichedParent enriched, CatalogFingerprintSet fingerprints, CancellationToken ct)
    {
        // Issues are split by IsBlocking; warnings travel with every plan, while blocking messages
        // appear only in a blocked plan.
        var blocking = enriched.Issues.Where(x => x.IsBlocking).Select(x => x.Message).ToArray();
        var warnings = enriched.Issues.Where(x => !x.IsBlocking).Select(x => x.Message).ToArray();
        // Looked up before the blocking check so a blocked plan still reports a known
        // WooProductId.
        var mapping = await catalogStore.FindParentMappingAsync(enriched.Parent.ParentKey, ct);
        if (blocking.Length > 0)
        {
            return new CatalogParentPlan("blocked", mapping?.WooProductId, fingerprints, warnings, blocking);
        }
        // With no stored mapping the parent is new and has no Woo id yet.
        if (mapping is null)
        {
            return new CatalogParentPlan("create-parent", null, fingerprints, warnings, Array.Empty<string>());
        }

        // All five hashes must match for "unchanged"; a missing stored state counts as a change
        // and gives update-parent.
        var oldState = await catalogStore.GetParentStateAsync(enriched.Parent.ParentKey, ct);
        if (oldState is not null &&
            oldState.CoreHash == fingerprints.Core &&
            oldState.TaxonomyHash == fingerprints.Taxonomy &&
            oldState.AttributeHash == fingerprints.Attributes &&
            oldState.CommerceHash == fingerprints.Commerce &&
            oldState.MediaHash == fingerprints.Media)
        {
            return new CatalogParentPlan("unchanged", mapping.WooProductId, fingerprints, warnings, Array.Empty<string>());
        }

        return new CatalogParentPlan("update-parent", mapping.WooProductId, fingerprints, warnings, Array.Empty<string>());
    }
}
