/*
 * Keeps the link between a PHC reference and a WooCommerce product id in the product_mappings
 * table, along with the hash, time and status of the last sync. UpsertIdentityAsync creates or
 * rebinds the link, and MarkSyncedAsync records a finished sync on that existing row.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Infrastructure.Persistence.Stores;

public sealed class ProductMappingStore(ConnectorDb db) : IProductMappingStore
{
    private const string Select = "SELECT phc_reference, woo_product_id, last_phc_hash, last_woo_sync_at, last_status FROM product_mappings";

    public async Task<ProductMapping?> FindByPhcReferenceAsync(string reference, CancellationToken ct) =>
        (await db.QueryAsync(Select + " WHERE phc_reference = $ref", [("$ref", reference)], Map, ct)).FirstOrDefault();

    /// <summary>
    /// Several references may point at one WooCommerce id; the lowest reference in sort order is
    /// returned, e.g. rows A1 and B2 both on id 40 give A1.
    /// </summary>
    public async Task<ProductMapping?> FindByWooProductIdAsync(long wooProductId, CancellationToken ct) =>
        (await db.QueryAsync(Select + " WHERE woo_product_id = $id ORDER BY phc_reference LIMIT 1", [("$id", wooProductId)], Map, ct)).FirstOrDefault();

    /// <summary>
    /// On conflict only the Woo id and status change, so the stored hash and sync time survive a
    /// rebind.
    /// </summary>
    public Task UpsertIdentityAsync(string reference, long wooProductId, string status, CancellationToken ct) =>
        db.ExecuteAsync(
            """
            INSERT INTO product_mappings (phc_reference, woo_product_id, last_status) VALUES ($ref, $id, $status)
            ON CONFLICT (phc_reference) DO UPDATE SET woo_product_id = excluded.woo_product_id, last_status = excluded.last_status
            """,
            [("$ref", reference), ("$id", wooProductId), ("$status", status)],
            ct);

    /// <summary>
    /// This only updates, so for a reference with no mapping row nothing is recorded and no error
    /// is raised.
    /// </summary>
    public Task MarkSyncedAsync(string reference, string productHash, DateTimeOffset syncedAt, string status, CancellationToken ct) =>
        db.ExecuteAsync(
            "UPDATE product_mappings SET last_phc_hash = $hash, last_woo_sync_at = $at, last_status = $status WHERE phc_reference = $ref",
            [("$ref", reference), ("$hash", productHash), ("$at", Sql.Time(syncedAt)), ("$status", status)],
            ct);

    /// <summary>
    /// COUNT(*) always returns exactly one row, so index 0 exists even on an empty table.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken ct) =>
        (await db.QueryAsync("SELECT COUNT(*) FROM product_mappings", [], r => r.GetInt32(0), ct))[0];

    private static ProductMapping Map(SqliteDataReader r) =>
        new(r.GetString(0), r.GetInt64(1), r.ReadStringOrNull(2), r.ReadTimeOrNull(3), r.ReadStringOrNull(4));
}
