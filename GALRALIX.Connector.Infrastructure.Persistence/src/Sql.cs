/*
 * Plumbing shared by the SQLite stores. The ConnectorDb extensions open a fresh connection for
 * each call, which initialises the database on first use, and dispose it afterwards. The overload
 * that takes a connection lets a caller run several statements on one connection. Times are stored
 * as UTC text in the round-trip "O" format and parsed back with that same format.
 */
using System.Globalization;
using System.Text.Json;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence;

/// <summary>
/// Shared plumbing of the stores: parameterised commands, JSON options and the one time format.
/// </summary>
internal static class Sql
{
    /// <summary>
    /// Web defaults serialize property names in camel case and read them ignoring case. Shapes are
    /// written and read back with these same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null value is bound as DBNull so SQLite receives NULL. The caller owns and disposes the
    /// returned command.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, string text, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = text;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Returns the number of rows the statement changed.
    /// </summary>
    public static async Task<int> ExecuteAsync(this ConnectorDb db, string text, (string Name, object? Value)[] parameters, CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        await using var command = Command(connection, text, parameters);
        return await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Rows are fully read into the list before the connection is disposed, so the result stays
    /// usable afterwards.
    /// </summary>
    public static async Task<List<T>> QueryAsync<T>(this ConnectorDb db, string text, (string Name, object? Value)[] parameters, Func<SqliteDataReader, T> map, CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        return await QueryAsync(connection, text, parameters, map, ct);
    }

    /// <summary>
    /// The caller's connection is left open, so several queries can share it.
    /// </summary>
    public static async Task<List<T>> QueryAsync<T>(SqliteConnection connection, string text, (string Name, object? Value)[] parameters, Func<SqliteDataReader, T> map, CancellationToken ct)
    {
        await using var command = Command(connection, text, parameters);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct)) rows.Add(map(reader));
        return rows;
    }

    // Fixed-width UTC text keeps comparisons and ORDER BY on time columns correct.
    public static string Time(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null passes through so nullable time columns store NULL.
    /// </summary>
    public static string? Time(DateTimeOffset? value) => value is null ? null : Time(value.Value);

    /// <summary>
    /// Throws when the stored text is not in the "O" format that Time writes.
    /// </summary>
    public static DateTimeOffset ReadTime(this SqliteDataReader reader, int ordinal) =>
        DateTimeOffset.ParseExact(reader.GetString(ordinal), "O", CultureInfo.InvariantCulture);

    public static DateTimeOffset? ReadTimeOrNull(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.ReadTime(ordinal);

    /// <summary>
    /// These null-tolerant readers are for nullable columns; the plain Get methods throw on NULL.
    /// </summary>
    public static string? ReadStringOrNull(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    public static long? ReadInt64OrNull(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
}
