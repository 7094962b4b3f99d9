using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence.Database;

/// <summary>
/// The connector's one SQLite file. The first connection creates the folder, switches the file to
/// WAL and runs the shipped schema script; every connection has foreign keys on.
/// </summary>
public sealed class ConnectorDb
{
    private readonly SemaphoreSlim _initGate = new(1, 1);
    private volatile bool _initialized;

    public ConnectorDb(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            ForeignKeys = true,
        }.ToString();
    }

    public string Path { get; }

    public string ConnectionString { get; }

    /// <summary>
    /// Opens a new connection on an initialised database; the caller disposes it.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized) await InitializeAsync(ct);
        var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        return connection;
    }

    private async Task InitializeAsync(CancellationToken ct)
    {
        await _initGate.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            var folder = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode = WAL;\n" + ReadSchema();
            await command.ExecuteNonQueryAsync(ct);
            _initialized = true;
        }
        finally
        {
            _initGate.Release();
        }
    }

    private static string ReadSchema()
    {
        using var stream = typeof(ConnectorDb).Assembly.GetManifestResourceStream("GALRALIX.Connector.Infrastructure.Persistence.Schema.sql")
            ?? throw new InvalidOperationException("Script do esquema da base de dados em falta.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
