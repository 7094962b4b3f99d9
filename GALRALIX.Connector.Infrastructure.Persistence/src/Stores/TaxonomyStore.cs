/*
 * Persists taxonomy choices in three tables: how a PHC family maps to a WooCommerce category path
 * or is ignored, the ordered tag list of each parent, and per-attribute aliases that turn a PHC
 * value into a WooCommerce value. Single-row writes are upserts on the natural key. The tag list
 * is rewritten whole inside a transaction.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

/// <summary>
/// Family-to-category mappings, each parent's tag list and attribute value aliases; all keys
/// compare ignoring case.
/// </summary>
public sealed class TaxonomyStore(ConnectorDb db) : ITaxonomyStore
{
    private const string SelectCategory = "SELECT phc_family, woo_category_path, is_ignored, updated_at FROM category_mappings";

    /// <summary>
    /// Returns null when the family has no saved mapping, which is distinct from a mapping saved as
    /// ignored.
    /// </summary>
    public async Task<TaxonomyMapping?> FindCategoryAsync(string phcFamily, CancellationToken ct) =>
        (await db.QueryAsync(SelectCategory + " WHERE phc_family = $family", [("$family", phcFamily)], MapCategory, ct)).FirstOrDefault();

    public async Task<IReadOnlyList<TaxonomyMapping>> ListCategoriesAsync(CancellationToken ct) =>
        await db.QueryAsync(SelectCategory + " ORDER BY phc_family", [], MapCategory, ct);

    /// <summary>
    /// On conflict the path, ignore flag and time are all replaced, so saving a family as ignored
    /// overwrites its earlier path.
    /// </summary>
    public Task UpsertCategoryAsync(TaxonomyMapping mapping, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO category_mappings (phc_family, woo_category_path, is_ignored, updated_at) VALUES ($family, $path, $ignore, $updated)
            ON CONFLICT (phc_family) DO UPDATE SET woo_category_path = excluded.woo_category_path,
                is_ignored = excluded.is_ignored, updated_at = excluded.updated_at
            """,
            [("$family", mapping.PhcFamily), ("$path", mapping.WooCategoryPath), ("$ignore", mapping.Ignore), ("$updated", Sql.Time(mapping.UpdatedAt))],
            ct);

    /// <summary>
    /// Tags come back in their saved position order.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetTagsAsync(string parentKey, CancellationToken ct) =>
        await db.QueryAsync("SELECT tag FROM parent_tags WHERE parent_key = $key ORDER BY position", [("$key", parentKey)], r => r.GetString(0), ct);

    /// <summary>
    /// Rewrites a parent's whole tag list: old rows are deleted, then each tag is inserted with its
    /// list index as position. An empty list just clears the tags.
    /// </summary>
    public async Task SetTagsAsync(string parentKey, IReadOnlyList<string> tags, CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        await using var transaction = connection.BeginTransaction();
        await using (var delete = Sql.Command(connection, "DELETE FROM parent_tags WHERE parent_key = $key", [("$key", parentKey)]))
            await delete.ExecuteNonQueryAsync(ct);
        // The first spelling of a tag wins when the list repeats it in another case.
        for (var i = 0; i < tags.Count; i++)
        {
            // When a repeat is ignored its index is not reused, so positions can skip; e.g. [Red,
            // red, Blue] stores Red at 0 and Blue at 2. GetTagsAsync only orders by position, so
            // gaps do not change the order read back.
            await using var insert = Sql.Command(connection,
                "INSERT OR IGNORE INTO parent_tags (parent_key, tag, position) VALUES ($key, $tag, $position)",
                [("$key", parentKey), ("$tag", tags[i]), ("$position", i)]);
            await insert.ExecuteNonQueryAsync(ct);
        }
        // Commit follows the last insert; an exception earlier leaves the method without
        // committing.
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Returns null when no alias exists for that attribute and value.
    /// </summary>
    public async Task<string?> GetAttributeAliasAsync(string attributeName, string phcValue, CancellationToken ct) =>
        (await db.QueryAsync(
            "SELECT woo_value FROM attribute_aliases WHERE attribute_name = $name AND phc_value = $value",
            [("$name", attributeName), ("$value", phcValue)], r => r.GetString(0), ct)).FirstOrDefault();

    public Task UpsertAttributeAliasAsync(string attributeName, string phcValue, string wooValue, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO attribute_aliases (attribute_name, phc_value, woo_value) VALUES ($name, $value, $woo)
            ON CONFLICT (attribute_name, phc_value) DO UPDATE SET woo_value = excluded.woo_value
            """,
            [("$name", attributeName), ("$value", phcValue), ("$woo", wooValue)],
            ct);

    // A mapping saved as ignored carries no category path.
    private static TaxonomyMapping MapCategory(SqliteDataReader r) =>
        new(r.GetString(0), r.ReadStringOrNull(1)!, r.GetBoolean(2), r.ReadTime(3));
}
