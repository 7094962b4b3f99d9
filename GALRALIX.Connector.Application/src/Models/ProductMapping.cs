/*
 * Links a PhcReference to a WooProductId, with optional last hash, sync time and status.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record ProductMapping(
    string PhcReference,
    long WooProductId,
    string? LastPhcHash,
    DateTimeOffset? LastWooSyncAt,
    string? LastStatus);
