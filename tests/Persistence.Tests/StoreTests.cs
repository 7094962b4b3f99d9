using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using GALRALIX.Connector.Infrastructure.Persistence.Stores;
using Microsoft.Data.Sqlite;

namespace Persistence.Tests;

/// <summary>
/// Each test gets its own folder and database, and Dispose removes both.
/// </summary>
public sealed class StoreTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "persistence-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ConnectorDb _db;

    /// <summary>
    /// The "data" folder is never made here, yet Dispose deletes _folder, so opening the database
    /// has to create it.
    /// </summary>
    public StoreTests() => _db = new ConnectorDb(Path.Combine(_folder, "data", "connector.db"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, and an open file would make the delete
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Settings_round_trip_and_missing_key_reads_default()
    {
        var settings = new SettingsStore(_db);
        // A key that was never set reads as default(T), here false.
        Assert.False(await settings.GetAsync<bool>("setup.complete", Ct));
        Assert.Empty(await CatalogSyncBlock.ListAsync(settings, Ct));

        await settings.SetAsync("setup.complete", true, T0, Ct);
        await CatalogSyncBlock.SetAsync(settings, new CatalogSyncBlock("P1", "c:t:a:m:x", "conflito", T0), Ct);

        Assert.True(await settings.GetAsync<bool>("setup.complete", Ct));
        Assert.Equal(new CatalogSyncBlock("P1", "c:t:a:m:x", "conflito", T0), Assert.Single(await CatalogSyncBlock.ListAsync(settings, Ct)));
    }

    [Fact]
    public async Task Job_queue_leases_retries_recovers_and_dead_letters()
    {
        var jobs = new SyncJobStore(_db);
        var job = new NewSyncJob("product.update", "R1", "{}", "h1", T0);
        Assert.True(await jobs.EnqueueAsync(job, Ct));
        // The same job (hash "h1") is refused while the first one is still held.
        Assert.False(await jobs.EnqueueAsync(job, Ct));

        var leased = await jobs.LeaseNextAsync(T0, TimeSpan.FromMinutes(5), Ct);
        Assert.Equal("processing", leased!.Status);
        // A leased job is not handed out a second time.
        Assert.Null(await jobs.LeaseNextAsync(T0, TimeSpan.FromMinutes(5), Ct));

        await jobs.RetryAsync(leased.Id, 1, T0.AddMinutes(10), "timeout", Ct);
        // The retry is due at T0+10. A minute earlier nothing is leased; at exactly T0+10 it is.
        Assert.Null(await jobs.LeaseNextAsync(T0.AddMinutes(9), TimeSpan.FromMinutes(5), Ct));
        var retried = await jobs.LeaseNextAsync(T0.AddMinutes(10), TimeSpan.FromMinutes(5), Ct);
        Assert.Equal((leased.Id, 1, "timeout"), (retried!.Id, retried.Attempts, retried.LastError));

        // The retry lease started at T0+10 for 5 minutes, so it ends at T0+15. It is still held at
        // +14 and recovered at exactly +15.
        Assert.Equal(0, await jobs.RecoverExpiredLeasesAsync(T0.AddMinutes(14), Ct));
        Assert.Equal(1, await jobs.RecoverExpiredLeasesAsync(T0.AddMinutes(15), Ct));
        var recovered = await jobs.LeaseNextAsync(T0.AddMinutes(15), TimeSpan.FromMinutes(5), Ct);
        Assert.Equal(leased.Id, recovered!.Id);

        await jobs.DeadLetterAsync(recovered.Id, 2, "recusado", T0.AddMinutes(16), Ct);
        Assert.Equal(0, await jobs.CountByStatusAsync("processing", Ct));
        var dead = Assert.Single(await jobs.ListAsync("dead_letter", 10, Ct));
        Assert.Equal((2, "recusado"), (dead.Attempts, dead.LastError));
        // A dead-lettered job is not leased again, even an hour later.
        Assert.Null(await jobs.LeaseNextAsync(T0.AddHours(1), TimeSpan.FromMinutes(5), Ct));
        // A dead-lettered job no longer blocks enqueueing the same job.
        Assert.True(await jobs.EnqueueAsync(job, Ct));
    }

    [Fact]
    public async Task Search_applies_two_filters_counts_before_paging_and_fills_summaries()
    {
        var catalog = new CatalogStore(_db);
        await catalog.UpsertCatalogShapeAsync(Parent("A", "Calça Alfa", "Zeta", ("Azul", 3), ("Preto", 2)), Ct);
        await catalog.UpsertCatalogShapeAsync(Parent("B", "Calça Beta", "zeta", ("Verde", 0)), Ct);
        await catalog.UpsertCatalogShapeAsync(Parent("C", "Calça Gama", "Outra", ("Azul", 1)), Ct);
        await catalog.UpsertCatalogShapeAsync(Parent("D", "Calça Delta", "Zeta", ("Azul", 1)), Ct);
        await new TaxonomyStore(_db).SetTagsAsync("A", ["outlet", "novo"], Ct);
        var media = new MediaStore(_db);
        await media.UpsertAssetAsync(Asset("a1"), Ct);
        await media.UpsertAssetAsync(Asset("a2"), Ct);
        await media.ReplaceAssignmentsAsync("A", "Azul", [new MediaAssignment("A", "Azul", "a1", 0, true)], Ct);
        await media.ReplaceAssignmentsAsync("D", "azul", [new MediaAssignment("D", "azul", "a2", 0, true)], Ct);

        // Brand "ZETA" matches both "Zeta" and "zeta" but not C. "incomplete" then drops D, whose
        // only colour has a primary photo filed under "azul", so colour matching ignores case. The
        // page size is 1.
        CatalogProductSearchQuery Page(int offset) => new(null, "ZETA", null, null, null, null, "incomplete", null, 1, offset);
        var first = await catalog.SearchProductsFilteredAsync(Page(0), Ct);
        var second = await catalog.SearchProductsFilteredAsync(Page(1), Ct);

        // Total counts both matches on each page, before paging is applied.
        Assert.Equal((2, 2), (first.Total, second.Total));
        var a = Assert.Single(first.Items);
        // A has a photo for Azul but not for Preto: one photo, one missing colour, and stock 3 + 2
        // = 5.
        Assert.Equal(("A", 1, 1, 5), (a.ParentKey, a.PhotoCount, a.MissingPhotoColors, a.TotalStock));
        // Tags come back in the order they were set, not sorted.
        Assert.Equal(["outlet", "novo"], a.Tags);
        Assert.Equal("B", Assert.Single(second.Items).ParentKey);
    }

    [Fact]
    public async Task Stored_shape_reads_back_whole_and_as_detail()
    {
        var catalog = new CatalogStore(_db);
        var parent = Parent("P/1", "Casaco", "Zeta", ("Azul", 4)) with { Material = "Lã", SubFamily = "CASACOS", SeasonYear = "2026" };
        await catalog.UpsertCatalogShapeAsync(parent, Ct);
        await catalog.SetMediaStateAsync("P/1", MediaOwnershipState.Managed, Ct);

        var shape = await catalog.GetCatalogShapeAsync("P/1", Ct);
        Assert.Equal(("Lã", "CASACOS", "2026"), (shape!.Material, shape.SubFamily, shape.SeasonYear));
        Assert.Equal(parent.Variants[0], Assert.Single(shape.Variants));
        Assert.Null(await catalog.GetCatalogShapeAsync("P/2", Ct));

        // Detail lookup ignores the key's case, so "p/1" finds "P/1".
        var detail = await catalog.GetProductAsync("p/1", Ct);
        Assert.Equal(("Variable", "Managed", "CASACOS", "Lã"), (detail!.Kind, detail.MediaState, detail.SubFamily, detail.Material));
        var variant = Assert.Single(detail.Variants);
        // The variant's tax class reads back as an empty string, not null.
        Assert.Equal(("P/1-Azul", 4, string.Empty), (variant.Sku, variant.StockQuantity, variant.TaxClass));
    }

    [Fact]
    public async Task Replacing_assignments_touches_only_that_colour()
    {
        var media = new MediaStore(_db);
        foreach (var id in new[] { "a1", "a2", "a3" }) await media.UpsertAssetAsync(Asset(id), Ct);
        await media.ReplaceAssignmentsAsync("P", "Azul", [new("P", "Azul", "a1", 0, true), new("P", "Azul", "a2", 1, false)], Ct);
        await media.ReplaceAssignmentsAsync("P", "Preto", [new("P", "Preto", "a3", 0, true)], Ct);

        // Replacing "azul" clears both Azul rows and leaves Preto alone. The new single item is
        // primary at order 0.
        await media.ReplaceAssignmentsAsync("P", "azul", [new("P", "azul", "a2", 0, true)], Ct);

        var all = await media.ListAssignmentsAsync("P", Ct);
        Assert.Equal(["a2", "a3"], all.Select(x => x.AssetId));
        Assert.True(all.All(x => x.IsPrimary && x.SortOrder == 0));
    }

    [Fact]
    public async Task Parent_mappings_outside_the_current_scope_are_listed()
    {
        var catalog = new CatalogStore(_db);
        await catalog.UpsertCatalogShapeAsync(Parent("P1", "Um", "Zeta", ("Azul", 1)), Ct);
        await catalog.UpsertCatalogShapeAsync(Parent("P2", "Dois", "Zeta", ("Azul", 1)), Ct);
        foreach (var (key, id) in new[] { ("P1", 11L), ("P2", 12L), ("P3", 13L) })
            await catalog.UpsertParentMappingAsync(new WooParentMapping(key, id, T0), Ct);

        // Scope keys match without case, so "p1" covers P1.
        await catalog.SetCurrentCatalogScopeAsync(["p1"], Ct);

        // Listed here are a catalogue parent left out of scope (P2) and a mapping with no
        // catalogue parent at all (P3).
        Assert.Equal([("P2", 12L), ("P3", 13L)], (await catalog.ListParentMappingsOutsideCurrentCatalogAsync(10, Ct)).Select(x => (x.ParentKey, x.WooProductId)));
        // Search returns only the parents inside the current scope.
        Assert.Equal("P1", Assert.Single((await catalog.SearchProductsFilteredAsync(new(null, null, null, null, null, null, null, null, 10, 0), Ct)).Items).ParentKey);
    }

    [Fact]
    public async Task History_lists_newest_first_up_to_the_limit()
    {
        var catalog = new CatalogStore(_db);
        foreach (var (action, minutes) in new[] { ("b", 5), ("a", 0), ("c", 9) })
            await catalog.AddSyncHistoryAsync(new CatalogSyncHistoryEntry(0, "P", null, action, "success", "", T0.AddMinutes(minutes)), Ct);

        var entries = await catalog.ListSyncHistoryAsync(2, Ct);

        // Entries are ordered by OccurredAt descending, not by insertion, and cut at the limit of
        // 2.
        Assert.Equal(["c", "b"], entries.Select(x => x.Action));
        Assert.Equal(T0.AddMinutes(9), entries[0].OccurredAt);
    }

    /// <summary>
    /// Each variant's SKU is key-colour, with size M, price 19.90 and tax rate 0.23. A colour with
    /// stock 0 still makes a variant.
    /// </summary>
    private static CatalogParent Parent(string key, string name, string brand, params (string Color, int Stock)[] variants) =>
        new(key, CatalogProductKind.Variable, name, brand, "HCALCAS", null, null, false,
            variants.Select(v => new CatalogVariant($"{key}-{v.Color}", v.Color, "M", 19.90m, v.Stock, 0.23m, null, true)).ToArray());

    private static MediaAsset Asset(string id) => new(id, "sha-" + id, id + ".jpg", id + ".webp", "image/jpeg", 10, 10, 100, T0, T0);
}
