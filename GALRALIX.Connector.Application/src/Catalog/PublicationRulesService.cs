/*
 * Loads, normalizes, previews and stores the publication rules kept in settings under one key.
 * Each entry point normalizes the rules first. The state and preview paths then read the whole
 * product catalog page by page and run each product through PublicationPolicyEvaluator. The panel
 * state adds family, subfamily and tag options with counts built from that same product list.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Application.Catalog;

public sealed class PublicationRulesService
{
    private const string RulesKey = ConnectorSettingKeys.PublicationRules;

    private readonly ISettingsStore _settings;
    private readonly ICatalogStore _catalog;

    public PublicationRulesService(ISettingsStore settings, ICatalogStore catalog)
    {
        _settings = settings;
        _catalog = catalog;
    }

    /// <summary>
    /// Falls back to PublicationRules.Default when nothing is stored. The result is not normalized
    /// here, so GetStateAsync passes it through Normalize before evaluating.
    /// </summary>
    public async Task<PublicationRules> GetRulesAsync(CancellationToken ct)
        => await _settings.GetAsync<PublicationRules>(RulesKey, ct)
           ?? PublicationRules.Default;

    public async Task<PublicationPanelState> GetStateAsync(CancellationToken ct)
    {
        var rules = Normalize(await GetRulesAsync(ct));
        return BuildState(await ReadAllProductsAsync(ct), rules);
    }

    public async Task<PublicationPreview> PreviewAsync(PublicationRules rules, CancellationToken ct)
    {
        rules = Normalize(rules);
        return BuildPreview(await ReadAllProductsAsync(ct), rules);
    }

    public async Task<PublicationRules> SaveAsync(PublicationRules rules, CancellationToken ct)
    {
        rules = Normalize(rules);
        // The normalized copy is both stored and returned, so the caller sees which entries were
        // dropped or merged.
        await _settings.SetAsync(RulesKey, rules, DateTimeOffset.UtcNow, ct);
        return rules;
    }

    /// <summary>
    /// Every rule set passes through here before it is saved or evaluated. Blank entries and
    /// entries over the length limit are dropped, duplicates are removed ignoring case, and the
    /// lists are capped at 500 category keys and 250 tags. Undefined enum values fall back to All
    /// or AllowMissing.
    /// </summary>
    public static PublicationRules Normalize(PublicationRules rules)
    {
        // A null argument is treated as the default rule set instead of failing.
        rules ??= PublicationRules.Default;
        // Example: [" A ", "a", "", "B"] becomes ["A", "B"]. The blank is dropped, and Distinct
        // keeps the first spelling of a case-insensitive duplicate. Trimming happens before the
        // length check, so padding does not count toward the limit.
        var categories = (rules.SelectedCategoryKeys ?? Array.Empty<string>())
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => x.Length is > 0 and <= 320)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(500)
            .ToArray();
        var tags = (rules.SelectedTags ?? Array.Empty<string>())
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => x.Length is > 0 and <= 120)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(250)
            .ToArray();
        var categoryMode = Enum.IsDefined(rules.CategoryMode) ? rules.CategoryMode : PublicationSelectionMode.All;
        var tagMode = Enum.IsDefined(rules.TagMode) ? rules.TagMode : PublicationSelectionMode.All;
        var photoPolicy = Enum.IsDefined(rules.PhotoPolicy) ? rules.PhotoPolicy : PublicationPhotoPolicy.AllowMissing;
        return rules with
        {
            CategoryMode = categoryMode,
            SelectedCategoryKeys = categories,
            TagMode = tagMode,
            SelectedTags = tags,
            PhotoPolicy = photoPolicy
        };
    }

    private async Task<IReadOnlyList<CatalogProductSummary>> ReadAllProductsAsync(CancellationToken ct)
    {
        var all = new List<CatalogProductSummary>();
        // Example: with Total 450 the offsets go 0, 200, 400, 450 and then the loop stops. An
        // empty page also stops it, which keeps the loop finite if Total is larger than the rows
        // actually returned.
        const int page = 200;
        var offset = 0;
        while (true)
        {
            var chunk = await _catalog.SearchProductsFilteredAsync(
                new CatalogProductSearchQuery(null, null, null, null, null, null, null, null, page, offset), ct);
            all.AddRange(chunk.Items);
            offset += chunk.Items.Count;
            if (chunk.Items.Count == 0 || offset >= chunk.Total) break;
        }
        return all;
    }

    private static PublicationPanelState BuildState(
        IReadOnlyList<CatalogProductSummary> products,
        PublicationRules rules)
    {
        // Products without a family are left out of the options. A blank or missing subfamily is
        // grouped under an empty key and shown as null, but it still gets its own category key.
        var families = products
            .Where(x => !string.IsNullOrWhiteSpace(x.PhcFamily))
            .GroupBy(x => x.PhcFamily!, StringComparer.OrdinalIgnoreCase)
            .Select(family => new PublicationFamilyOption(
                family.Key,
                family.Count(),
                family.GroupBy(x => x.SubFamily?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new PublicationCategoryItem(
                        PublicationPolicyEvaluator.BuildCategoryKey(family.Key,
                            string.IsNullOrWhiteSpace(group.Key) ? null : group.Key),
                        string.IsNullOrWhiteSpace(group.Key) ? null : group.Key,
                        group.Count()))
                    .OrderBy(x => x.SubFamily ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .OrderBy(x => x.Family, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Each tag's count is the number of distinct parent keys carrying it. A product that lists
        // the same tag twice in different case counts once.
        var tags = products
            .SelectMany(x => x.Tags.Select(tag => (ParentKey: x.ParentKey, Tag: tag)))
            .GroupBy(x => x.Tag, StringComparer.OrdinalIgnoreCase)
            .Select(group => new PublicationTagOption(group.Key, group.Select(x => x.ParentKey).Distinct(StringComparer.OrdinalIgnoreCase).Count()))
            .OrderBy(x => x.Tag, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new PublicationPanelState(rules, families, tags, BuildPreview(products, rules));
    }

    private static PublicationPreview BuildPreview(
        IReadOnlyList<CatalogProductSummary> products,
        PublicationRules rules)
    {
        var eligible = 0;
        var category = 0;
        var tag = 0;
        var photo = 0;
        var noPhoto = 0;
        var missingPhoto = 0;
        foreach (var product in products)
        {
            // These two counts describe the catalog itself and do not depend on the rules.
            if (product.PhotoCount == 0) noPhoto++;
            if (product.MissingPhotoColors > 0) missingPhoto++;
            var decision = PublicationPolicyEvaluator.Evaluate(
                product.PhcFamily, product.SubFamily, product.Tags, product.PhotoCount,
                product.MissingPhotoColors, rules);
            if (decision.IsEligible) eligible++;
            // The rejection counters are not exclusive. A product failing both the category and
            // photo checks adds to both, so their sum can exceed the ineligible total.
            if (!decision.CategoryAllowed) category++;
            if (!decision.TagAllowed) tag++;
            if (!decision.PhotoAllowed) photo++;
        }
        return new PublicationPreview(products.Count, eligible, products.Count - eligible,
            category, tag, photo, noPhoto, missingPhoto);
    }
}
