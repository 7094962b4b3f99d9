/*
 * Stores typed settings as JSON text under string keys, using the shared Sql.Json options for both
 * serializing and deserializing so reads and writes agree.
 */
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Infrastructure.Persistence.Database;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

/// <summary>
/// One JSON document per key; a key never written reads as default(T).
/// </summary>
public sealed class SettingsStore(ConnectorDb db) : ISettingsStore
{
    public async Task<T?> GetAsync<T>(string key, CancellationToken ct)
    {
        var rows = await db.QueryAsync("SELECT value_json FROM settings WHERE key = $key", [("$key", key)], r => r.GetString(0), ct);
        // Only a missing row maps to default; any existing row goes to the deserializer, so a
        // value saved as another type may fail or read differently.
        return rows.Count == 0 ? default : JsonSerializer.Deserialize<T>(rows[0], Sql.Json);
    }

    public Task SetAsync<T>(string key, T value, DateTimeOffset updatedAt, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO settings (key, value_json, updated_at) VALUES ($key, $value, $updated)
            ON CONFLICT (key) DO UPDATE SET value_json = excluded.value_json, updated_at = excluded.updated_at
            """,
            [("$key", key), ("$value", JsonSerializer.Serialize(value, Sql.Json)), ("$updated", Sql.Time(updatedAt))],
            ct);
}
