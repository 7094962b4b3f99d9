using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Infrastructure.PHC.Configuration;
using GALRALIX.Connector.Infrastructure.PHC.Profiles;
using GALRALIX.Connector.Infrastructure.PHC.Sql;
using PhcSqlServer;

namespace Phc.Tests;

/// <summary>The SQL Server stand-in, started once on a free port with its shipped settings and seed.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; the null-forgiving default means it reads as null until xUnit
    /// has initialised the fixture.
    /// </summary>
    public PhcSqlServerHost Host { get; private set; } = null!;
    /// <summary>
    /// Created when the fixture is constructed, before InitializeAsync writes the profiles into it;
    /// nothing in the fixture deletes it afterwards.
    /// </summary>
    public string ProfilesDir { get; } = Directory.CreateTempSubdirectory("phc-profiles").FullName;

    public Task InitializeAsync()
    {
        Host = PhcSqlServerHost.Start(PhcSqlServerSettings.Load(["--port", "0"]));
        // The example profile is copied from the test output folder, so it must be deployed there
        // under a profiles subfolder.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "profiles", "example-readonly.json"), Path.Combine(ProfilesDir, "example-readonly.json"));
        // Holds two statements, the second an UPDATE; the escrita test expects the adapter to
        // refuse it for having more than one statement.
        File.WriteAllText(Path.Combine(ProfilesDir, "escrita.json"), """{ "sql": ["SELECT ref AS Reference FROM st;", "UPDATE st SET inactivo = 1"] }""");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

/// <summary>
/// xUnit shares one StandInFixture across every test here, so all of them read the same seeded
/// catalogue and none may change it.
/// </summary>
public sealed class PhcAdapterTests(StandInFixture stub) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// Builds a new adapter on each call; only the profile name and the warehouse vary between
    /// tests.
    /// </summary>
    private PhcSqlReadOnlyAdapter Adapter(string profile = "example-readonly", string? warehouse = null)
    {
        var settings = new MemorySettings();
        settings.Values["phc.sql"] = new PhcSqlOptions($"127.0.0.1,{stub.Host.Port}", "PHCDEMO", false, "phc_leitura", true, true, profile, warehouse, null);
        var secrets = new MemorySecrets();
        secrets.Values["PhcSqlPassword"] = "Leitura.2026";
        // The loader reads profiles from the fixture folder and checks each one with
        // PhcQueryProfileValidator, the same validator the Theory below calls directly.
        return new PhcSqlReadOnlyAdapter(settings, secrets, new PhcQueryProfileLoader(stub.ProfilesDir, new PhcQueryProfileValidator()), new PhcPermissionInspector());
    }

    [Fact]
    public async Task Pages_hold_whole_references_and_cover_the_catalogue()
    {
        var adapter = Adapter();
        var pages = new List<List<PhcProductSnapshot>>();
        // The batch size counts references, not rows: the asserts below expect three references
        // but ten rows on the first page.
        var cursor = new ProductCursor(BatchSize: 3);
        while (true)
        {
            var page = new List<PhcProductSnapshot>();
            // One call to GetProductsAsync yields one page, and an empty page ends the loop.
            await foreach (var row in adapter.GetProductsAsync(cursor, default)) page.Add(row);
            if (page.Count == 0) break;
            pages.Add(page);
            // The next page starts after the last reference seen, which works only if a page never
            // splits a reference across two pages.
            cursor = cursor with { ReferenceAfter = page[^1].Reference };
        }

        Assert.Equal(["CAL001", "CAM001", "CAM002"], pages[0].Select(x => x.Reference).Distinct());
        Assert.Equal(10, pages[0].Count);
        // Ten references taken three at a time give 3+3+3+1, so four pages; the SkipLast(1) check
        // below confirms the first three pages are full.
        Assert.Equal(4, pages.Count);
        Assert.Equal(20, pages.Sum(x => x.Count));
        var references = pages.Select(p => p.Select(x => x.Reference).Distinct().ToArray()).ToArray();
        Assert.Equal(10, references.SelectMany(x => x).Distinct().Count());
        Assert.All(references.SkipLast(1), x => Assert.Equal(3, x.Length));

        // The pattern match picks the blue large variant of CAM001, which the seed holds as
        // inactive.
        var blueLarge = pages[0].Single(x => x is { Reference: "CAM001", Color: "AZUL", Size: "L" });
        Assert.False(blueLarge.IsActive);
        Assert.Equal((39.9m, 23m, "H CAMISAS", "HOMEM", "OX-AZ"), (blueLarge.Price, blueLarge.TaxRate, blueLarge.Family, blueLarge.Gender, blueLarge.VariantCode));
    }

    [Fact]
    public async Task Single_product_reads_the_warehouse_stock_and_misses_unknown_references()
    {
        // With warehouse "1" the test expects Stock to be 5; the belt has no colour, so Color is
        // null.
        var adapter = Adapter(warehouse: "1");
        var belt = await adapter.GetProductAsync("CIN001", default);
        Assert.NotNull(belt);
        Assert.Equal((5m, 29.95m, (string?)null, true), (belt.Stock, belt.Price, belt.Color, belt.IsActive));
        // An unknown reference gives null rather than an exception.
        Assert.Null(await adapter.GetProductAsync("NAO-EXISTE", default));
    }

    [Fact]
    public async Task Diagnosis_counts_rows_families_and_rows_the_group_rules_hold_back()
    {
        var report = await Adapter().DiagnoseCatalogAsync(default);
        // Twenty rows across ten references, two of them inactive.
        Assert.Equal((20, 10, 2), (report.Rows, report.References, report.InactiveRows));
        // SEM001 has no family (1 row) and VES001 is not HOMEM (2 rows).
        Assert.Equal(3, report.RowsFailingGroupRules);
        // Rows with no family are counted under this label rather than dropped.
        Assert.Contains(new PhcFamilyRows("(sem família)", 1), report.RowsPerFamily);
        Assert.Equal(["CAM002"], report.Issues.Single(x => x.Code == "missing-web-name").References);
    }

    [Fact]
    public async Task A_profile_that_writes_is_refused_before_reaching_the_server()
    {
        // TestConnectionAsync reports the profile error in its result instead of throwing.
        var check = await Adapter(profile: "escrita").TestConnectionAsync(default);
        Assert.False(check.Success);
        Assert.Contains("mais do que uma instrução", check.Error);
    }

    /// <summary>
    /// The accepted cases show that keywords inside string literals, line comments and bracketed
    /// identifiers are ignored and that a CTE feeding a SELECT is allowed; the refused cases cover
    /// SELECT INTO, EXEC, DECLARE, a CTE feeding a DELETE and an unclosed block comment.
    /// </summary>
    [Theory]
    [InlineData("SELECT ref FROM st WHERE design = 'DELETE; DROP' -- UPDATE", true)]
    [InlineData("WITH a AS (SELECT ref FROM st) SELECT [update] FROM a;", true)]
    [InlineData("SELECT ref INTO copia FROM st", false)]
    [InlineData("EXEC sp_who", false)]
    [InlineData("DECLARE @x INT", false)]
    [InlineData("WITH a AS (SELECT ref FROM st) DELETE FROM st", false)]
    [InlineData("SELECT ref FROM st /* por fechar", false)]
    public void Validator_accepts_only_one_read_only_select(string sql, bool accepted)
    {
        // The profile wraps the single statement; refusal shows as an InvalidDataException, and an
        // accepted case passes simply by not throwing.
        var validate = () => new PhcQueryProfileValidator().Validate(new PhcQueryProfile("teste", null, [sql]));
        if (accepted) validate();
        else Assert.Throws<InvalidDataException>(validate);
    }

    /// <summary>
    /// GetAsync casts the stored object to T, so a value stored under another type throws
    /// InvalidCastException, and a missing key gives default.
    /// </summary>
    private sealed class MemorySettings : ISettingsStore
    {
        public Dictionary<string, object?> Values { get; } = [];
        public Task<T?> GetAsync<T>(string key, CancellationToken ct) => Task.FromResult(Values.TryGetValue(key, out var v) ? (T?)v : default);
        public Task SetAsync<T>(string key, T value, DateTimeOffset updatedAt, CancellationToken ct) { Values[key] = value; return Task.CompletedTask; }
    }

    /// <summary>
    /// A missing name gives null; writes and deletes only touch the dictionary.
    /// </summary>
    private sealed class MemorySecrets : ISecretStore
    {
        public Dictionary<string, string> Values { get; } = [];
        public Task SetAsync(string name, string secret, CancellationToken ct = default) { Values[name] = secret; return Task.CompletedTask; }
        public Task<string?> GetAsync(string name, CancellationToken ct = default) => Task.FromResult(Values.GetValueOrDefault(name));
        public Task DeleteAsync(string name, CancellationToken ct = default) { Values.Remove(name); return Task.CompletedTask; }
    }
}
