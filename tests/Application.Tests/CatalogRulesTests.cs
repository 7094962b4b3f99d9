using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Domain.Products;

namespace Application.Tests;

public class CatalogRulesTests
{
    private static PhcProductSnapshot Row(string reference, string? color, string? size, decimal stock, bool active = true, string? web = "Camisa") =>
        new(reference, "CAMISA INT", web, null, "Marca", color, size, null, null, false, 19.999m, stock, 0.23m, active, null)
        { Gender = "HOMEM", Family = "Camisas" };

    [Fact]
    public void Aggregator_groups_rows_by_reference_and_sums_active_stock_only()
    {
        // "ab1", "AB1 " and "AB1" fall into one group, so matching ignores case and surrounding
        // spaces. The inactive row's 9 units must not count.
        var parents = CatalogAggregator.Build([
            Row("ab1", "Azul", "M", 2.7m), Row("AB1 ", "Azul", "M", 1.5m), Row("AB1", "Azul", "M", 9m, active: false),
            Row("AB1", "Branco", "L", 1m), Row("S1", null, null, 3m)]);

        // The key keeps the spelling of the first row seen, not a trimmed or upper-cased form.
        Assert.Equal(["ab1", "S1"], parents.Select(x => x.ParentKey));
        var variable = parents[0];
        Assert.Equal(CatalogProductKind.Variable, variable.Kind);
        // Colour and size are upper-cased in the SKU, but the reference keeps the key's spelling.
        Assert.Equal(["ab1-AZUL-M", "ab1-BRANCO-L"], variable.Variants.Select(x => x.Sku));
        // Only the active rows count: 2.7 + 1.5 = 4.2, kept as 4 whole units.
        Assert.Equal(4, variable.Variants[0].StockQuantity);
        // A cost of 19.999 is rounded to 20.00.
        Assert.Equal(20.00m, variable.Variants[0].RegularPrice);
        Assert.Equal(CatalogProductKind.Simple, parents[1].Kind);
        Assert.Equal("S1", Assert.Single(parents[1].Variants).Sku);
    }

    [Fact]
    public void Variant_sku_hashes_long_names_to_at_most_100_characters()
    {
        var longColor = new string('X', 120);
        var a = CatalogVariantSku.Build("REF", longColor, "M");
        var b = CatalogVariantSku.Build("REF", longColor + "Y", "M");
        Assert.Equal(100, a.Length);
        // Names differing only past the 100-character cut still give different SKUs, and the same
        // input always gives the same SKU.
        Assert.NotEqual(a, b);
        Assert.Equal(a, CatalogVariantSku.Build("REF", longColor, "M"));
        // Spaces are trimmed, a null colour is left out, and " (x.l) " becomes "X-L".
        Assert.Equal("REF-X-L", CatalogVariantSku.Build(" REF ", null, " (x.l) "));
    }

    [Fact]
    public void Validator_separates_blocking_issues_from_warnings()
    {
        var parent = CatalogAggregator.Build([Row("P1", "Azul", "M", 1, web: null)])[0] with { Gender = "MULHER" };
        var issues = CatalogGroupValidator.Validate(parent);
        Assert.False(issues.Single(x => x.Code == "missing-web-name").IsBlocking);
        Assert.True(issues.Single(x => x.Code == "invalid-gender").IsBlocking);
        Assert.Empty(CatalogGroupValidator.Validate(CatalogAggregator.Build([Row("P2", "Azul", "M", 1)])[0]));
    }

    [Fact]
    public void Fingerprints_ignore_tag_order_and_change_with_price()
    {
        var parent = CatalogAggregator.Build([Row("P1", "Azul", "M", 1)])[0];
        var one = CatalogFingerprints.Compute(parent, ["Camisas"], ["b", "a"], [], []);
        var two = CatalogFingerprints.Compute(parent, ["Camisas"], ["a", "b"], [], []);
        Assert.Equal(one.Taxonomy, two.Taxonomy);
        var repriced = parent with { Variants = [parent.Variants[0] with { RegularPrice = 1m, TaxClass = null }] };
        Assert.NotEqual(one.Commerce, CatalogFingerprints.Compute(repriced, ["Camisas"], [], [], []).Commerce);

        var product = new NormalizedProduct("R", "N", 12.5m, 1, "standard", true, null);
        Assert.Equal(ProductFingerprint.Compute(product), ProductFingerprint.Compute(product with { RegularPrice = 12.50m, Category = "" }));
        Assert.Matches("^[0-9a-f]{64}$", ProductFingerprint.Compute(product));
    }

    [Fact]
    public void Publication_policy_applies_category_tag_and_photo_rules()
    {
        var key = PublicationPolicyEvaluator.BuildCategoryKey("Camisas", "Lisas");
        var rules = new PublicationRules(PublicationSelectionMode.SelectedOnly, [key], PublicationSelectionMode.SelectedOnly, ["Verão"], false, PublicationPhotoPolicy.RequireCompleteByColor);

        // Category and tag matching ignores case, and tags that are not selected do no harm.
        Assert.True(PublicationPolicyEvaluator.Evaluate("camisas", "lisas", ["verão", "x"], 2, 0, rules).IsEligible);
        var refused = PublicationPolicyEvaluator.Evaluate("Calças", null, [], 1, 1, rules);
        Assert.False(refused.IsEligible);
        // There is one reason for each failed rule: category, tag and photos.
        Assert.Equal(3, refused.Reasons.Count);
        // Default rules accept a product with no category, no tags and no photos.
        Assert.True(PublicationPolicyEvaluator.Evaluate(null, null, [], 0, 0, PublicationRules.Default).IsEligible);
    }

    [Fact]
    public void Publication_rules_normalize_trims_dedups_and_repairs_undefined_modes()
    {
        // Undefined enum values fall back to All and AllowMissing. Empty and over-long keys are
        // dropped. Duplicates are removed regardless of case, keeping the first trimmed spelling.
        var rules = PublicationRulesService.Normalize(new PublicationRules(
            (PublicationSelectionMode)9, [" a ", "A", "", new string('x', 400)], PublicationSelectionMode.SelectedOnly,
            ["t", " T "], true, (PublicationPhotoPolicy)7));
        Assert.Equal(PublicationSelectionMode.All, rules.CategoryMode);
        Assert.Equal(["a"], rules.SelectedCategoryKeys);
        Assert.Equal(["t"], rules.SelectedTags);
        Assert.Equal(PublicationPhotoPolicy.AllowMissing, rules.PhotoPolicy);
    }

    [Fact]
    public void Automatic_sync_selects_changed_eligible_parents_and_backs_off_failures()
    {
        static CatalogDryRunItem Item(string key, string action, bool eligible = true, string[]? blocking = null) =>
            new(key, key + "-M", "n", "b", null, [], "Variable", "c", "M", null, 0, 1, 1, null, null, null, action, [], blocking ?? [])
            { PublicationEligible = eligible };
        var dryRun = new CatalogDryRunResult("run",
            [Item("A", "update"), Item("B", "unchanged"), Item("C", "create", blocking: ["x"]), Item("D", "create", eligible: false)], 4, 4, 1, 2, 1, 1);
        // Only an eligible "update" with no blocking issue is selected. Unchanged, blocked and
        // ineligible parents are left out.
        Assert.Equal(["A"], CatalogAutomaticSyncService.SelectChangedParentKeys(dryRun));
        Assert.Equal(["D"], CatalogAutomaticSyncService.SelectPublicationIneligibleParentKeys(dryRun));

        var now = DateTimeOffset.UtcNow;
        CatalogSyncHistoryEntry Entry(string key, string status, int minutesAgo) => new(0, key, null, "sync", status, null, now.AddMinutes(-minutesAgo));
        var history = new[] { Entry("A", "failed", 3), Entry("A", "failed", 4), Entry("B", "failed", 2), Entry("C", "updated", 1) };
        // B's single failure two minutes ago is already due, but A's two failures push its next
        // try past three minutes. D, with no history, is due at once.
        Assert.Equal(["B", "C", "D"], CatalogAutomaticSyncService.SelectDueChangedParentKeys(["A", "B", "C", "D"], history, now));
        Assert.Equal(TimeSpan.FromMinutes(60), CatalogAutomaticSyncService.RetryDelay(9));
        Assert.Equal((72, 18), CatalogAutomaticSyncService.CalculateInitialProgress(100, 10, 30, 12));
    }
}
