/*
 * Persists media data in SQLite through ConnectorDb: asset rows keyed by id and searchable by
 * SHA-256, ordered per-color image assignments under a parent key, and the link from an asset to
 * its WooCommerce media id. Reads map rows by position, so each SELECT's column order must match
 * its mapper. Upserts insert or overwrite by primary key. ReplaceAssignmentsAsync swaps one
 * color's set for a parent inside a transaction on a connection it opens itself.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

public sealed class MediaStore(ConnectorDb db) : IMediaStore
{
    /// <summary>
    /// Column order here fixes the ordinals MapAsset reads, id at 0 through updated_at at 9; adding
    /// or moving a column means changing both together.
    /// </summary>
    private const string SelectAsset =
        "SELECT id, sha256, original_path, web_path, mime_type, width, height, bytes, created_at, updated_at FROM media_assets";

    public async Task<MediaAsset?> FindAssetAsync(string assetId, CancellationToken ct) =>
        (await db.QueryAsync(SelectAsset + " WHERE id = $id", [("$id", assetId)], MapAsset, ct)).FirstOrDefault();

    /// <summary>
    /// With no ORDER BY, if several rows share a hash, which one comes back first is left to
    /// SQLite.
    /// </summary>
    public async Task<MediaAsset?> FindBySha256Async(string sha256, CancellationToken ct) =>
        (await db.QueryAsync(SelectAsset + " WHERE sha256 = $sha", [("$sha", sha256)], MapAsset, ct)).FirstOrDefault();

    /// <summary>
    /// On an id conflict every column except created_at is overwritten, so an asset keeps its first
    /// creation time while updated_at comes from the caller.
    /// </summary>
    public Task UpsertAssetAsync(MediaAsset asset, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO media_assets (id, sha256, original_path, web_path, mime_type, width, height, bytes, created_at, updated_at)
            VALUES ($id, $sha, $original, $web, $mime, $width, $height, $bytes, $created, $updated)
            ON CONFLICT (id) DO UPDATE SET sha256 = excluded.sha256, original_path = excluded.original_path, web_path = excluded.web_path,
                mime_type = excluded.mime_type, width = excluded.width, height = excluded.height, bytes = excluded.bytes,
                updated_at = excluded.updated_at
            """,
            [
                ("$id", asset.Id), ("$sha", asset.Sha256), ("$original", asset.OriginalPath), ("$web", asset.WebPath), ("$mime", asset.MimeType),
                ("$width", asset.Width), ("$height", asset.Height), ("$bytes", asset.Bytes), ("$created", Sql.Time(asset.CreatedAt)),
                ("$updated", Sql.Time(asset.UpdatedAt)),
            ],
            ct);

    /// <summary>
    /// Rows come grouped by color and, within each color, by sort_order.
    /// </summary>
    public async Task<IReadOnlyList<MediaAssignment>> ListAssignmentsAsync(string parentKey, CancellationToken ct) =>
        await db.QueryAsync(
            "SELECT parent_key, color, asset_id, sort_order, is_primary FROM media_assignments WHERE parent_key = $key ORDER BY color, sort_order",
            [("$key", parentKey)],
            r => new MediaAssignment(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetBoolean(4)),
            ct);

    /// <summary>
    /// The delete clears only rows matching both parent key and color, so other colors stay. Each
    /// assignment is reinserted with the parent key and color from the arguments, not from the
    /// assignment record. An empty list leaves that color with no rows.
    /// </summary>
    public async Task ReplaceAssignmentsAsync(string parentKey, string color, IReadOnlyList<MediaAssignment> assignments, CancellationToken ct)
    {
        await using var connection = await db.OpenAsync(ct);
        await using var transaction = connection.BeginTransaction();
        await using (var delete = Sql.Command(connection,
            "DELETE FROM media_assignments WHERE parent_key = $key AND color = $color", [("$key", parentKey), ("$color", color)]))
            await delete.ExecuteNonQueryAsync(ct);
        foreach (var assignment in assignments)
        {
            await using var insert = Sql.Command(connection,
                "INSERT INTO media_assignments (parent_key, color, asset_id, sort_order, is_primary) VALUES ($key, $color, $asset, $order, $primary)",
                [("$key", parentKey), ("$color", color), ("$asset", assignment.AssetId), ("$order", assignment.SortOrder), ("$primary", assignment.IsPrimary)]);
            await insert.ExecuteNonQueryAsync(ct);
        }
        // Commit runs only after every insert; an exception or cancellation before it leaves the
        // method without committing.
        await transaction.CommitAsync(ct);
    }

    public async Task<MediaWooMapping?> FindWooMappingAsync(string assetId, CancellationToken ct) =>
        (await db.QueryAsync(
            "SELECT asset_id, woo_media_id, updated_at FROM media_woo_mappings WHERE asset_id = $id",
            [("$id", assetId)],
            r => new MediaWooMapping(r.GetString(0), r.GetInt64(1), r.ReadTime(2)),
            ct)).FirstOrDefault();

    /// <summary>
    /// Keyed by asset id, so each asset maps to at most one WooCommerce media id; a later call
    /// overwrites the previous id and time.
    /// </summary>
    public Task UpsertWooMappingAsync(MediaWooMapping mapping, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO media_woo_mappings (asset_id, woo_media_id, updated_at) VALUES ($id, $woo, $updated)
            ON CONFLICT (asset_id) DO UPDATE SET woo_media_id = excluded.woo_media_id, updated_at = excluded.updated_at
            """,
            [("$id", mapping.AssetId), ("$woo", mapping.WooMediaId), ("$updated", Sql.Time(mapping.UpdatedAt))],
            ct);

    private static MediaAsset MapAsset(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
        r.GetInt32(5), r.GetInt32(6), r.GetInt64(7), r.ReadTime(8), r.ReadTime(9));
}
