/*
 * Keeps the catalogue as last read from PHC in SQLite, together with its shop mappings, per-parent
 * state, lifecycle policies and sync history. UpsertCatalogShapeAsync writes a parent's row and
 * its colour set. SetCurrentCatalogScopeAsync then decides which rows belong to the current read.
 * Searches, filter lists and family lists see only rows with in_current_scope = 1, mostly through
 * the Products CTE, while lookups by key ignore scope. Most methods are single upserts keyed by
 * parent_key or sku on their own connection. The shape and scope updates each run in one
 * transaction, and the filter and search methods reuse one connection for several queries.
 */
using System.Text.Json;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Domain.Catalog;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

/// <summary>
/// Each parent's shape as last read from PHC (the whole CatalogParent as JSON, plus the columns
/// the searches filter on), its shop mappings and states, and the sync history. Searches, filter
/// options and families cover only the parents of the current PHC read.
/// </summary>
public sealed class CatalogStore(ConnectorDb db) : ICatalogStore
{
    // Current-scope products with their photo figures; the searches filter and page this set.
    private const string Products =
        """
        WITH p AS (
            SELECT s.parent_key, s.kind, s.name, s.brand, s.phc_family, s.sub_family, s.variant_count, s.total_stock,
                COALESCE(ps.media_state, 'NotAnalyzed') AS media_state,
                (SELECT COUNT(*) FROM media_assignments a WHERE a.parent_key = s.parent_key) AS photo_count,
                (SELECT COUNT(*) FROM catalog_shape_colors c WHERE c.parent_key = s.parent_key AND NOT EXISTS
                    (SELECT 1 FROM media_assignments a WHERE a.parent_key = c.parent_key AND a.color = c.color)) AS missing_colors
            FROM catalog_shapes s LEFT JOIN catalog_parent_state ps ON ps.parent_key = s.parent_key
            WHERE s.in_current_scope = 1)
        """;

    /// <summary>
    /// The readers map these columns by position, so the column order must match MapLifecycle and
    /// MapVariantMapping.
    /// </summary>
    private const string SelectLifecycle = "SELECT parent_key, policy, woo_product_id, updated_at FROM catalog_lifecycle_states";
    private const string SelectVariantMapping = "SELECT sku, parent_key, woo_variation_id, last_hash, updated_at FROM woo_variant_mappings";

    /// <summary>
    /// parent_key is unique, as the ON CONFLICT upserts require, so at most one row comes back;
    /// null means no state yet. Every hash column is read as non-null text.
    /// </summary>
    public async Task<CatalogParentState?> GetParentStateAsync(string parentKey, CancellationToken ct) =>
        (await db.QueryAsync(
            """
            SELECT parent_key, core_hash, taxonomy_hash, attribute_hash, commerce_hash, media_hash, media_state, updated_at
            FROM catalog_parent_state WHERE parent_key = $key
            """,
            [("$key", parentKey)],
            r => new CatalogParentState(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                r.GetString(6), r.ReadTime(7)),
            ct)).FirstOrDefault();

    /// <summary>
    /// Replaces every hash, the media state and the time in one statement, inserting the row when
    /// the parent has none yet.
    /// </summary>
    public Task UpsertParentStateAsync(CatalogParentState state, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO catalog_parent_state (parent_key, core_hash, taxonomy_hash, attribute_hash, commerce_hash, media_hash, media_state, updated_at)
            VALUES ($key, $core, $taxonomy, $attribute, $commerce, $media, $state, $updated)
            ON CONFLICT (parent_key) DO UPDATE SET core_hash = excluded.core_hash, taxonomy_hash = excluded.taxonomy_hash,
                attribute_hash = excluded.attribute_hash, commerce_hash = excluded.commerce_hash, media_hash = excluded.media_hash,
                media_state = excluded.media_state, updated_at = excluded.updated_at
            """,
            [
                ("$key", state.ParentKey), ("$core", state.CoreHash), ("$taxonomy", state.TaxonomyHash), ("$attribute", state.AttributeHash),
                ("$commerce", state.CommerceHash), ("$media", state.MediaHash), ("$state", state.MediaState), ("$updated", Sql.Time(state.UpdatedAt)),
            ],
            ct);

    // A parent not synced yet gets a state row with empty hashes, which never match a dry run's.
    public Task SetMediaStateAsync(string parentKey, MediaOwnershipState state, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO catalog_parent_state (parent_key, media_state, updated_at) VALUES ($key, $state, $updated)
            ON CONFLICT (parent_key) DO UPDATE SET media_state = excluded.media_state, updated_at = excluded.updated_at
            """,
            [("$key", parentKey), ("$state", state.ToString()), ("$updated", Sql.Time(DateTimeOffset.UtcNow))],
            ct);

    /// <summary>
    /// The whole CatalogParent is stored as JSON for GetCatalogShapeAsync and GetProductAsync.
    /// Name, brand, family, counts and stock are copied into columns for the searches. Writing a
    /// shape always puts it back into the current scope.
    /// </summary>
    public async Task UpsertCatalogShapeAsync(CatalogParent parent, CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        // The transaction makes the shape row and its colour set change together, so searches
        // never count missing colours against a half-written set.
        await using var transaction = connection.BeginTransaction();
        await using (var upsert = Sql.Command(connection,
            """
            INSERT INTO catalog_shapes (parent_key, kind, name, brand, phc_family, sub_family, variant_count, total_stock, shape_json, in_current_scope, updated_at)
            VALUES ($key, $kind, $name, $brand, $family, $subFamily, $variants, $stock, $json, 1, $updated)
            ON CONFLICT (parent_key) DO UPDATE SET kind = excluded.kind, name = excluded.name, brand = excluded.brand,
                phc_family = excluded.phc_family, sub_family = excluded.sub_family, variant_count = excluded.variant_count,
                total_stock = excluded.total_stock, shape_json = excluded.shape_json, in_current_scope = 1, updated_at = excluded.updated_at
            """,
            [
                ("$key", parent.ParentKey), ("$kind", parent.Kind.ToString()), ("$name", parent.Name), ("$brand", parent.Brand ?? string.Empty),
                ("$family", parent.PhcFamily), ("$subFamily", parent.SubFamily), ("$variants", parent.Variants.Count),
                ("$stock", parent.Variants.Sum(x => x.StockQuantity)), ("$json", JsonSerializer.Serialize(parent, Sql.Json)),
                ("$updated", Sql.Time(DateTimeOffset.UtcNow)),
            ]))
            await upsert.ExecuteNonQueryAsync(ct);
        // The old colours are deleted before the new ones are inserted, so a colour removed in PHC
        // stops counting as a colour that needs a photo.
        await using (var delete = Sql.Command(connection, "DELETE FROM catalog_shape_colors WHERE parent_key = $key", [("$key", parent.ParentKey)]))
            await delete.ExecuteNonQueryAsync(ct);
        // Blank colours are left out, as the dry run's missing-photo count leaves them out.
        foreach (var color in parent.Variants.Select(x => x.Color?.Trim() ?? string.Empty).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Colours are trimmed, blanks dropped and duplicates removed ignoring case, keeping
            // the first spelling. For example, "Red", " red" and "" give one row, "Red".
            await using var insert = Sql.Command(connection,
                "INSERT OR IGNORE INTO catalog_shape_colors (parent_key, color) VALUES ($key, $color)", [("$key", parent.ParentKey), ("$color", color)]);
            await insert.ExecuteNonQueryAsync(ct);
        }
        // If any step throws before this, disposing the uncommitted transaction rolls it back.
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Ignores scope, so the shape of a parent outside the current read is still returned.
    /// </summary>
    public async Task<CatalogParent?> GetCatalogShapeAsync(string parentKey, CancellationToken ct)
    {
        var rows = await db.QueryAsync("SELECT shape_json FROM catalog_shapes WHERE parent_key = $key", [("$key", parentKey)], r => r.GetString(0), ct);
        return rows.Count == 0 ? null : JsonSerializer.Deserialize<CatalogParent>(rows[0], Sql.Json);
    }

    /// <summary>
    /// Clears every flag, then sets it again for the given keys in one transaction, so other
    /// connections never see the cleared state. Keys without a shape row match nothing, and an
    /// empty collection leaves no parent in scope.
    /// </summary>
    public async Task SetCurrentCatalogScopeAsync(IReadOnlyCollection<string> parentKeys, CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        await using var transaction = connection.BeginTransaction();
        await using (var clear = Sql.Command(connection, "UPDATE catalog_shapes SET in_current_scope = 0", []))
            await clear.ExecuteNonQueryAsync(ct);
        foreach (var key in parentKeys)
        {
            await using var mark = Sql.Command(connection, "UPDATE catalog_shapes SET in_current_scope = 1 WHERE parent_key = $key", [("$key", key)]);
            await mark.ExecuteNonQueryAsync(ct);
        }
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Null when the parent has never been mapped to a shop product.
    /// </summary>
    public async Task<WooParentMapping?> FindParentMappingAsync(string parentKey, CancellationToken ct) =>
        (await db.QueryAsync(
            "SELECT parent_key, woo_product_id, updated_at FROM woo_parent_mappings WHERE parent_key = $key",
            [("$key", parentKey)], MapParentMapping, ct)).FirstOrDefault();

    /// <summary>
    /// One mapping per parent: a later call replaces the shop product id.
    /// </summary>
    public Task UpsertParentMappingAsync(WooParentMapping mapping, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO woo_parent_mappings (parent_key, woo_product_id, updated_at) VALUES ($key, $id, $updated)
            ON CONFLICT (parent_key) DO UPDATE SET woo_product_id = excluded.woo_product_id, updated_at = excluded.updated_at
            """,
            [("$key", mapping.ParentKey), ("$id", mapping.WooProductId), ("$updated", Sql.Time(mapping.UpdatedAt))],
            ct);

    /// <summary>
    /// Lists mapped parents that have no shape row or whose shape is outside the current scope,
    /// ordered by key so repeated calls page consistently.
    /// </summary>
    public async Task<IReadOnlyList<WooParentMapping>> ListParentMappingsOutsideCurrentCatalogAsync(int limit, CancellationToken ct) =>
        await db.QueryAsync(
            """
            SELECT m.parent_key, m.woo_product_id, m.updated_at FROM woo_parent_mappings m
            WHERE NOT EXISTS (SELECT 1 FROM catalog_shapes s WHERE s.parent_key = m.parent_key AND s.in_current_scope = 1)
            ORDER BY m.parent_key LIMIT $limit
            """,
            [("$limit", limit)], MapParentMapping, ct);

    public async Task<CatalogLifecycleState?> GetLifecycleStateAsync(string parentKey, CancellationToken ct) =>
        (await db.QueryAsync(SelectLifecycle + " WHERE parent_key = $key", [("$key", parentKey)], MapLifecycle, ct)).FirstOrDefault();

    /// <summary>
    /// Newest first, by the stored UTC text, which sorts in time order.
    /// </summary>
    public async Task<IReadOnlyList<CatalogLifecycleState>> ListLifecycleStatesAsync(int limit, CancellationToken ct) =>
        await db.QueryAsync(SelectLifecycle + " ORDER BY updated_at DESC LIMIT $limit", [("$limit", limit)], MapLifecycle, ct);

    /// <summary>
    /// One lifecycle state per parent; a new policy overwrites the old one.
    /// </summary>
    public Task UpsertLifecycleStateAsync(CatalogLifecycleState state, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO catalog_lifecycle_states (parent_key, policy, woo_product_id, updated_at) VALUES ($key, $policy, $id, $updated)
            ON CONFLICT (parent_key) DO UPDATE SET policy = excluded.policy, woo_product_id = excluded.woo_product_id, updated_at = excluded.updated_at
            """,
            [("$key", state.ParentKey), ("$policy", state.Policy), ("$id", state.WooProductId), ("$updated", Sql.Time(state.UpdatedAt))],
            ct);

    public Task DeleteLifecycleStateAsync(string parentKey, CancellationToken ct) =>
        db.ExecuteAsync("DELETE FROM catalog_lifecycle_states WHERE parent_key = $key", [("$key", parentKey)], ct);

    /// <summary>
    /// Removes every lifecycle state, for all parents.
    /// </summary>
    public Task ClearLifecycleStatesAsync(CancellationToken ct) =>
        db.ExecuteAsync("DELETE FROM catalog_lifecycle_states", [], ct);

    // The entry's Id is ignored: the database numbers history rows.
    public Task AddSyncHistoryAsync(CatalogSyncHistoryEntry entry, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO catalog_sync_history (parent_key, woo_product_id, action, status, detail, occurred_at)
            VALUES ($key, $id, $action, $status, $detail, $at)
            """,
            [
                ("$key", entry.ParentKey), ("$id", entry.WooProductId), ("$action", entry.Action), ("$status", entry.Status),
                ("$detail", entry.Detail), ("$at", Sql.Time(entry.OccurredAt)),
            ],
            ct);

    /// <summary>
    /// Newest first; the database id breaks ties between entries with the same time. Detail is read
    /// as non-null text.
    /// </summary>
    public async Task<IReadOnlyList<CatalogSyncHistoryEntry>> ListSyncHistoryAsync(int limit, CancellationToken ct) =>
        await db.QueryAsync(
            """
            SELECT id, parent_key, woo_product_id, action, status, detail, occurred_at FROM catalog_sync_history
            ORDER BY occurred_at DESC, id DESC LIMIT $limit
            """,
            [("$limit", limit)],
            r => new CatalogSyncHistoryEntry(r.GetInt64(0), r.GetString(1), r.ReadInt64OrNull(2), r.GetString(3), r.GetString(4), r.GetString(5), r.ReadTime(6)),
            ct);

    /// <summary>
    /// sku is the conflict key of the variant upsert, so at most one mapping matches.
    /// </summary>
    public async Task<WooVariantMapping?> FindVariantMappingAsync(string sku, CancellationToken ct) =>
        (await db.QueryAsync(SelectVariantMapping + " WHERE sku = $sku", [("$sku", sku)], MapVariantMapping, ct)).FirstOrDefault();

    public async Task<IReadOnlyList<WooVariantMapping>> ListVariantMappingsAsync(string parentKey, CancellationToken ct) =>
        await db.QueryAsync(SelectVariantMapping + " WHERE parent_key = $key ORDER BY sku", [("$key", parentKey)], MapVariantMapping, ct);

    /// <summary>
    /// A SKU that moves to another parent has its parent_key overwritten rather than gaining a
    /// second row.
    /// </summary>
    public Task UpsertVariantMappingAsync(WooVariantMapping mapping, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO woo_variant_mappings (sku, parent_key, woo_variation_id, last_hash, updated_at) VALUES ($sku, $key, $id, $hash, $updated)
            ON CONFLICT (sku) DO UPDATE SET parent_key = excluded.parent_key, woo_variation_id = excluded.woo_variation_id,
                last_hash = excluded.last_hash, updated_at = excluded.updated_at
            """,
            [("$sku", mapping.Sku), ("$key", mapping.ParentKey), ("$id", mapping.WooVariationId), ("$hash", mapping.LastHash), ("$updated", Sql.Time(mapping.UpdatedAt))],
            ct);

    /// <summary>
    /// Searches only by text and paging, with no field filters, and drops the total count.
    /// </summary>
    public async Task<IReadOnlyList<CatalogProductSummary>> SearchProductsAsync(string? query, bool missingPhotosOnly, int limit, int offset, CancellationToken ct) =>
        (await SearchAsync(new CatalogProductSearchQuery(query, null, null, null, null, null, null, null, limit, offset), missingPhotosOnly, ct)).Items;

    /// <summary>
    /// Same search without the missing-photos condition.
    /// </summary>
    public Task<CatalogProductSearchResult> SearchProductsFilteredAsync(CatalogProductSearchQuery query, CancellationToken ct) =>
        SearchAsync(query, false, ct);

    /// <summary>
    /// All lists are read on one connection and cover only in-scope shapes.
    /// </summary>
    public async Task<CatalogProductFilterOptions> GetProductFilterOptionsAsync(CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        var total = (await Sql.QueryAsync(connection, "SELECT COUNT(*) FROM catalog_shapes WHERE in_current_scope = 1", [], r => r.GetInt32(0), ct))[0];
        // Column names come from this fixed list only; DISTINCT on the NOCASE columns folds case.
        async Task<IReadOnlyList<string>> Distinct(string column) => await Sql.QueryAsync(connection,
            $"SELECT DISTINCT {column} FROM catalog_shapes WHERE in_current_scope = 1 AND COALESCE({column}, '') <> '' ORDER BY 1", [], r => r.GetString(0), ct);
        // Tags come from parent_tags, limited to parents in the current scope.
        return new CatalogProductFilterOptions(
            total,
            await Distinct("brand"),
            await Distinct("phc_family"),
            await Distinct("sub_family"),
            await Distinct("kind"),
            await Sql.QueryAsync(connection,
                """
                SELECT DISTINCT t.tag FROM parent_tags t JOIN catalog_shapes s ON s.parent_key = t.parent_key
                WHERE s.in_current_scope = 1 ORDER BY 1
                """, [], r => r.GetString(0), ct));
    }

    /// <summary>
    /// Not limited to the current scope. A parent without a state row shows 'NotAnalyzed', as in
    /// the searches.
    /// </summary>
    public async Task<CatalogProductDetail?> GetProductAsync(string parentKey, CancellationToken ct)
    {
        var rows = await db.QueryAsync(
            """
            SELECT s.shape_json, COALESCE(ps.media_state, 'NotAnalyzed') FROM catalog_shapes s
            LEFT JOIN catalog_parent_state ps ON ps.parent_key = s.parent_key WHERE s.parent_key = $key
            """,
            [("$key", parentKey)], r => (Json: r.GetString(0), MediaState: r.GetString(1)), ct);
        if (rows.Count == 0) return null;
        var parent = JsonSerializer.Deserialize<CatalogParent>(rows[0].Json, Sql.Json)!;
        return new CatalogProductDetail(
            parent.ParentKey, parent.Kind.ToString(), parent.Name, parent.Brand, parent.PhcFamily, parent.Material, parent.CareInstructions,
            parent.IsFeatured, rows[0].MediaState,
            parent.Variants.Select(x => new CatalogVariantView(x.Sku, x.Color, x.Size, x.RegularPrice, x.StockQuantity, x.TaxRate, x.TaxClass ?? string.Empty, x.IsActive)).ToArray())
        {
            SubFamily = parent.SubFamily,
        };
    }

    /// <summary>
    /// SQL groups by the stored spellings. The grouping below merges families ignoring case and
    /// trims sub-families. For example, (Shoes, null, 2), (Shoes, Boots, 3) and (SHOES, boots, 1)
    /// become one family "Shoes" with 6 rows and sub-family Boots with 4. Rows without a sub-family
    /// count only toward the family total.
    /// </summary>
    public async Task<IReadOnlyList<CatalogFamilySummary>> ListFamiliesAsync(CancellationToken ct)
    {
        var rows = await db.QueryAsync(
            """
            SELECT phc_family, sub_family, COUNT(*) FROM catalog_shapes
            WHERE in_current_scope = 1 AND COALESCE(phc_family, '') <> '' GROUP BY phc_family, sub_family ORDER BY phc_family, sub_family
            """,
            [], r => (Family: r.GetString(0), SubFamily: r.ReadStringOrNull(1)?.Trim(), Count: r.GetInt32(2)), ct);
        return rows
            .GroupBy(x => x.Family, StringComparer.OrdinalIgnoreCase)
            .Select(family => new CatalogFamilySummary(
                family.Key,
                family.Sum(x => x.Count),
                family.Where(x => !string.IsNullOrEmpty(x.SubFamily))
                    .GroupBy(x => x.SubFamily!, StringComparer.OrdinalIgnoreCase)
                    .Select(sub => new CatalogSubFamilySummary(sub.Key, sub.Sum(x => x.Count)))
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Each non-blank filter adds one condition and its parameter. Blank filters are skipped, and
    /// "1 = 1" keeps the WHERE clause valid when nothing is added. The count and the page share the
    /// same conditions and arguments.
    /// </summary>
    private async Task<CatalogProductSearchResult> SearchAsync(CatalogProductSearchQuery query, bool missingPhotosOnly, CancellationToken ct)
    {
        var filters = new List<string> { "1 = 1" };
        var args = new List<(string Name, object? Value)>();
        void Add(string? value, string name, string condition, Func<string, string>? shape = null)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            filters.Add(condition);
            args.Add((name, shape is null ? value.Trim() : shape(value.Trim())));
        }
        // Backslash, % and _ are escaped so they match literally. For example, "5%_a" becomes
        // "%5\%\_a%", which matches text containing it in the key, name or brand.
        Add(query.Query, "$q", @"(p.parent_key LIKE $q ESCAPE '\' OR p.name LIKE $q ESCAPE '\' OR p.brand LIKE $q ESCAPE '\')",
            x => "%" + x.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%");
        Add(query.Brand, "$brand", "p.brand = $brand COLLATE NOCASE");
        Add(query.Family, "$family", "p.phc_family = $family COLLATE NOCASE");
        Add(query.SubFamily, "$subFamily", "p.sub_family = $subFamily COLLATE NOCASE");
        Add(query.Kind, "$kind", "p.kind = $kind COLLATE NOCASE");
        Add(query.Tag, "$tag", "EXISTS (SELECT 1 FROM parent_tags t WHERE t.parent_key = p.parent_key AND t.tag = $tag COLLATE NOCASE)");
        // Trimmed and compared in lower case; an unknown or empty status adds no condition.
        var photos = query.PhotoStatus?.Trim().ToLowerInvariant() switch
        {
            "with" => "p.photo_count > 0",
            "without" => "p.photo_count = 0",
            "incomplete" => "p.missing_colors > 0",
            _ => null,
        };
        if (photos is not null) filters.Add(photos);
        // Joined with AND, so combining it with a photo status narrows the search further.
        if (missingPhotosOnly) filters.Add("(p.photo_count = 0 OR p.missing_colors > 0)");
        var stock = query.StockStatus?.Trim().ToLowerInvariant() switch
        {
            "in" => "p.total_stock > 0",
            "out" => "p.total_stock <= 0",
            _ => null,
        };
        if (stock is not null) filters.Add(stock);
        var where = " WHERE " + string.Join(" AND ", filters);

        await using var connection = await db.OpenAsync(ct);
        // The total ignores LIMIT and OFFSET, so it counts every match, not just the page.
        var total = (await Sql.QueryAsync(connection, Products + " SELECT COUNT(*) FROM p" + where, [.. args], r => r.GetInt32(0), ct))[0];
        // Ordering by name ignoring case, then by parent_key, keeps pages stable when names
        // repeat. json_group_array returns "[]" for a parent with no tags, and the ordinals read
        // below must follow this SELECT order.
        var items = await Sql.QueryAsync(connection,
            Products +
            """
             SELECT p.parent_key, p.kind, p.name, p.brand, p.phc_family, p.sub_family, p.variant_count, p.total_stock, p.media_state,
                p.photo_count, p.missing_colors,
                (SELECT json_group_array(tag) FROM (SELECT t.tag FROM parent_tags t WHERE t.parent_key = p.parent_key ORDER BY t.position))
            FROM p
            """ + where + " ORDER BY p.name COLLATE NOCASE, p.parent_key LIMIT $limit OFFSET $offset",
            [.. args, ("$limit", query.Limit), ("$offset", query.Offset)],
            r => new CatalogProductSummary(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.ReadStringOrNull(4) ?? string.Empty,
                r.GetInt32(6), r.GetInt32(10), r.GetString(8))
            {
                SubFamily = r.ReadStringOrNull(5),
                TotalStock = r.GetInt32(7),
                PhotoCount = r.GetInt32(9),
                Tags = JsonSerializer.Deserialize<string[]>(r.GetString(11)) ?? [],
            },
            ct);
        return new CatalogProductSearchResult(total, items);
    }

    /// <summary>
    /// The ordinals follow the SELECT column lists used with each mapper.
    /// </summary>
    private static WooParentMapping MapParentMapping(SqliteDataReader r) => new(r.GetString(0), r.GetInt64(1), r.ReadTime(2));

    private static CatalogLifecycleState MapLifecycle(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetInt64(2), r.ReadTime(3));

    private static WooVariantMapping MapVariantMapping(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.ReadTime(4));
}
