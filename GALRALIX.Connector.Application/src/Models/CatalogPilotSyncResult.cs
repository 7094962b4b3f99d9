/*
 * Immutable run summary pairing requested, succeeded and failed counts with each product's result.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogPilotSyncResult(
    string RunId,
    int Requested,
    int Succeeded,
    int Failed,
    IReadOnlyList<CatalogPilotSyncProductResult> Products);
