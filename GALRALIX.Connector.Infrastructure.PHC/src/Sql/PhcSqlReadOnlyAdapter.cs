/*
 * Reads the PHC catalogue from SQL Server. Each public method loads the saved PHC options and the
 * named query profile, then pulls rows through QueryAsync, which opens its own connection, binds
 * four NVarChar parameters and turns each row into a PhcProductSnapshot through PhcColumns. Paging
 * counts distinct references rather than rows and depends on the profile returning rows ordered by
 * reference. TestConnectionAsync reads one reference and then opens a second connection to check
 * for write permissions. DiagnoseCatalogAsync reads the whole result into memory and groups it
 * with CatalogAggregator and CatalogGroupValidator.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Infrastructure.PHC.Configuration;
using GALRALIX.Connector.Infrastructure.PHC.Profiles;
using Microsoft.Data.SqlClient;

namespace GALRALIX.Connector.Infrastructure.PHC.Sql;

/// <summary>
/// Reads the PHC catalogue through the query profile named in "phc.sql", on a connection that asks
/// for ApplicationIntent=ReadOnly. Each call opens its own pooled connection.
/// </summary>
public sealed class PhcSqlReadOnlyAdapter : IPhcAdapter
{
    /// <summary>
    /// The PHC options come from the settings store, but the SQL password is read separately from
    /// the secret store under "PhcSqlPassword" each time a connection opens.
    /// </summary>
    private readonly ISettingsStore settings;
    private readonly ISecretStore secrets;
    private readonly PhcQueryProfileLoader profiles;
    private readonly PhcPermissionInspector permissions;

    public PhcSqlReadOnlyAdapter(
        ISettingsStore settings,
        ISecretStore secrets,
        PhcQueryProfileLoader profiles,
        PhcPermissionInspector permissions)
    {
        this.settings = settings;
        this.secrets = secrets;
        this.profiles = profiles;
        this.permissions = permissions;
    }

    /// <summary>
    /// Every failure except cancellation comes back as a PhcConnectionCheck with success false.
    /// This includes missing configuration, a profile missing a required column, and a login error.
    /// </summary>
    public async Task<PhcConnectionCheck> TestConnectionAsync(CancellationToken ct)
    {
        try
        {
            var (options, profile) = await LoadAsync(ct);
            // Reading one row proves the profile runs and that its columns map onto the snapshot.
            await foreach (var _ in QueryAsync(options, profile, null, null, 1, ct)) break;
            // A second connection is needed here because the query's connection is already
            // disposed when the loop above ends. Breaking out of that loop disposes the
            // enumerator, which runs QueryAsync's finally block.
            await using var connection = await OpenAsync(options, ct);
            // Write permission does not fail the check: success stays true, and only the warning
            // text is set.
            var canWrite = await permissions.HasWritePermissionsAsync(connection, ct);
            return new PhcConnectionCheck(
                true,
                canWrite,
                canWrite ? "Ligação estabelecida, mas o utilizador SQL tem permissões de escrita no PHC; use um utilizador só de leitura." : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new PhcConnectionCheck(false, false, Describe(ex));
        }
    }

    /// <summary>
    /// Keyset paging: rows after cursor.ReferenceAfter, up to BatchSize distinct references with
    /// every row of each, so a page never splits a reference.
    /// </summary>
    public async IAsyncEnumerable<PhcProductSnapshot> GetProductsAsync(ProductCursor cursor, [EnumeratorCancellation] CancellationToken ct)
    {
        // As an async iterator, this method does not load the settings or touch the database until
        // enumeration starts.
        var (options, profile) = await LoadAsync(ct);
        // cursor.ReferenceAfter is bound as @after and @reference stays DBNull; any filtering on
        // them is up to the profile's SQL. With BatchSize 50, the page holds every row of the
        // first 50 distinct references returned.
        await foreach (var row in QueryAsync(options, profile, cursor.ReferenceAfter, null, cursor.BatchSize, ct))
            yield return row;
    }

    public async Task<PhcProductSnapshot?> GetProductAsync(string reference, CancellationToken ct)
    {
        var (options, profile) = await LoadAsync(ct);
        // Only the first row is returned, even when the trimmed reference has several rows.
        // Returning early disposes the enumerator, which cancels the rest of the command.
        await foreach (var row in QueryAsync(options, profile, null, reference.Trim(), 1, ct))
            return row;
        return null;
    }

    /// <summary>
    /// What the profile returns: rows, references, rows per family and the rows of products that
    /// the group rules would hold back, with the issues found.
    /// </summary>
    public async Task<PhcCatalogDiagnostic> DiagnoseCatalogAsync(CancellationToken ct)
    {
        var (options, profile) = await LoadAsync(ct);
        var rows = new List<PhcProductSnapshot>();
        // int.MaxValue removes the reference cap in practice, so every row the profile returns is
        // held in the list.
        await foreach (var row in QueryAsync(options, profile, null, null, int.MaxValue, ct))
            rows.Add(row);

        var parents = CatalogAggregator.Build(rows)
            .Select(parent => (parent.ParentKey, Issues: CatalogGroupValidator.Validate(parent)))
            .ToArray();
        // A parent is blocked when at least one of its issues is blocking. Keys are compared
        // ignoring case, matching how QueryAsync compares references.
        var blocked = parents.Where(x => x.Issues.Any(i => i.IsBlocking))
            .Select(x => x.ParentKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank families are counted under "(sem família)" and the others are trimmed and merged
        // ignoring case. A row counts as failing when its own trimmed Reference equals a blocked
        // parent key. Issues are grouped by Code; message and blocking flag come from the first
        // occurrence, and the key list is not deduplicated.
        return new PhcCatalogDiagnostic(
            DateTimeOffset.UtcNow,
            profile.Name,
            rows.Count,
            parents.Length,
            rows.Count(x => !x.IsActive),
            rows.GroupBy(x => string.IsNullOrWhiteSpace(x.Family) ? "(sem família)" : x.Family.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => new PhcFamilyRows(x.Key, x.Count()))
                .ToArray(),
            rows.Count(x => blocked.Contains(x.Reference.Trim())),
            parents.SelectMany(x => x.Issues.Select(issue => (x.ParentKey, issue)))
                .GroupBy(x => x.issue.Code, StringComparer.Ordinal)
                .Select(x => new PhcIssueSummary(
                    x.Key,
                    x.First().issue.Message,
                    x.First().issue.IsBlocking,
                    x.Select(y => y.ParentKey).ToArray()))
                .ToArray());
    }

    /// <summary>
    /// A missing configuration throws InvalidOperationException, and Describe passes its message
    /// through unchanged.
    /// </summary>
    private async Task<(PhcSqlOptions Options, PhcQueryProfile Profile)> LoadAsync(CancellationToken ct)
    {
        var options = await settings.GetAsync<PhcSqlOptions>(ConnectorSettingKeys.PhcSql, ct)
            ?? throw new InvalidOperationException("A ligação PHC ainda não foi configurada.");
        return (options, await profiles.LoadAsync(options.ProfileName, ct));
    }

    private async Task<SqlConnection> OpenAsync(PhcSqlOptions options, CancellationToken ct)
    {
        // Encrypt false maps to Optional rather than to no encryption at all. Every connection
        // asks for ReadOnly application intent.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = options.Server,
            InitialCatalog = options.Database,
            IntegratedSecurity = options.IntegratedSecurity,
            Encrypt = options.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = options.TrustServerCertificate,
            ApplicationIntent = ApplicationIntent.ReadOnly,
        };
        // A SQL login is used only without integrated security. A missing username or stored
        // password becomes an empty string instead of null.
        if (!options.IntegratedSecurity)
        {
            builder.UserID = options.Username ?? string.Empty;
            builder.Password = await secrets.GetAsync("PhcSqlPassword", ct) ?? string.Empty;
        }

        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open, so it is disposed here
            // before the exception is rethrown.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs the profile and stops before the (maxReferences + 1)th distinct reference. The rows
    /// come ordered by reference, so the rows of one reference are adjacent.
    /// </summary>
    private async IAsyncEnumerable<PhcProductSnapshot> QueryAsync(
        PhcSqlOptions options,
        PhcQueryProfile profile,
        string? after,
        string? reference,
        int maxReferences,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await using var connection = await OpenAsync(options, ct);
        await using var command = new SqlCommand(profile.Query, connection);
        // All four parameters are always bound, so a profile may reference any of them; blank
        // values arrive as NULL.
        AddParameter(command, "@after", after);
        AddParameter(command, "@reference", reference);
        AddParameter(command, "@warehouse", options.WarehouseCode);
        AddParameter(command, "@priceList", options.PriceListCode);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // The reader's column names are checked before the first row is read, so a profile missing
        // a required alias fails even when it returns no rows.
        var columns = new PhcColumns(reader);
        // Stays false whenever the loop stops early, either through the reference cap or because
        // the consumer stopped enumerating, so the finally block cancels the command.
        var drained = false;
        try
        {
            string? current = null;
            var references = 0;
            while (true)
            {
                if (!await reader.ReadAsync(ct))
                {
                    drained = true;
                    break;
                }

                var row = columns.Read(reader);
                // References are trimmed and compared ignoring case, so "ab1 " and "AB1" count as
                // the same reference.
                var key = row.Reference.Trim();
                if (!string.Equals(key, current, StringComparison.OrdinalIgnoreCase))
                {
                    // The row of the next reference has already been read but is not yielded. With
                    // maxReferences 2 and rows A, A, B, C, the output is A, A, B. With unordered
                    // rows A, B, A, three references are counted.
                    if (references == maxReferences) break;
                    references++;
                    current = key;
                }

                yield return row;
            }
        }
        finally
        {
            // Without the cancel, disposing the reader would read every remaining row first.
            if (!drained) command.Cancel();
        }
    }

    /// <summary>
    /// Values are trimmed, and whitespace-only or null values become DBNull.
    /// </summary>
    private static void AddParameter(SqlCommand command, string name, string? value)
        => command.Parameters.Add(new SqlParameter(name, SqlDbType.NVarChar, 100)
        {
            Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim(),
        });

    /// <summary>
    /// SQL Server error 18456 (login failed) and error 4060 (database cannot be opened) get fixed
    /// messages. Data and configuration exceptions keep their own text, and anything else gets a
    /// generic prefix.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        SqlException { Number: 18456 } => "O SQL Server recusou o utilizador ou a palavra-passe do PHC.",
        SqlException { Number: 4060 } => "A base de dados PHC indicada não existe ou o utilizador não tem acesso a ela.",
        SqlException sql => $"Erro do SQL Server do PHC: {sql.Message}",
        InvalidDataException or InvalidOperationException => ex.Message,
        _ => $"Não foi possível ligar ao PHC: {ex.Message}",
    };

    /// <summary>
    /// Ordinals of the profile's aliases. Values are read with Convert, so a computed column of
    /// another numeric type still maps.
    /// </summary>
    private sealed class PhcColumns
    {
        /// <summary>
        /// Only these six aliases are required. Any other alias the profile omits reads as null,
        /// false or 0.
        /// </summary>
        private static readonly string[] Required = ["Reference", "FallbackName", "Price", "Stock", "TaxRate", "IsActive"];
        private readonly Dictionary<string, int> ordinals = new(StringComparer.OrdinalIgnoreCase);

        public PhcColumns(SqlDataReader reader)
        {
            // TryAdd keeps the first column when the profile returns two columns with the same
            // alias, ignoring case.
            for (var i = 0; i < reader.FieldCount; i++) ordinals.TryAdd(reader.GetName(i), i);
            var missing = Required.FirstOrDefault(x => !ordinals.ContainsKey(x));
            if (missing is not null)
                throw new InvalidDataException($"O perfil PHC não devolve a coluna obrigatória '{missing}'.");
        }

        public PhcProductSnapshot Read(SqlDataReader reader)
        {
            // Value is null both for an alias the profile does not return and for a NULL value.
            object? Value(string name) => ordinals.TryGetValue(name, out var i) && !reader.IsDBNull(i) ? reader.GetValue(i) : null;
            string? Text(string name) => Value(name) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
            decimal Number(string name) => Value(name) is { } v ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;
            // A bool is taken as is; any other value is converted to decimal and is true when
            // non-zero, so 1 and -1 are true. Text that is not numeric throws.
            bool Flag(string name) => Value(name) switch
            {
                null => false,
                bool b => b,
                var v => Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0,
            };

            // Reference is the only value whose absence fails the row. FallbackName falls back to
            // an empty string, and Price, Stock and TaxRate fall back to 0.
            return new PhcProductSnapshot(
                Text("Reference") ?? throw new InvalidDataException("O perfil PHC devolveu uma linha sem referência."),
                Text("FallbackName") ?? string.Empty,
                Text("WebName"),
                Text("ParentReference"),
                Text("Brand"),
                Text("Color"),
                Text("Size"),
                Text("Material"),
                Text("CareInstructions"),
                Flag("IsFeatured"),
                Number("Price"),
                Number("Stock"),
                Number("TaxRate"),
                Flag("IsActive"),
                Text("Category"))
            {
                SeasonYear = Text("SeasonYear"),
                Gender = Text("Gender"),
                Family = Text("Family"),
                SubFamily = Text("SubFamily"),
                VariantCode = Text("VariantCode"),
            };
        }
    }
}

/// <summary>
/// One entry of RowsPerFamily: a trimmed family label and its row count.
/// </summary>
public sealed record PhcFamilyRows(string Family, int Rows);

/// <summary>
/// One issue code with the parent keys that raised it; a key appears once per occurrence.
/// </summary>
public sealed record PhcIssueSummary(string Code, string Message, bool IsBlocking, IReadOnlyList<string> References);

/// <summary>
/// Rows and InactiveRows count profile rows, while References counts the parents built from those
/// rows.
/// </summary>
public sealed record PhcCatalogDiagnostic(
    DateTimeOffset GeneratedAt,
    string ProfileName,
    int Rows,
    int References,
    int InactiveRows,
    IReadOnlyList<PhcFamilyRows> RowsPerFamily,
    int RowsFailingGroupRules,
    IReadOnlyList<PhcIssueSummary> Issues);
