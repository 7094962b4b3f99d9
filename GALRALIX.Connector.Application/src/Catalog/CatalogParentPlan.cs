/*
 * Value-equality record pairing a planned action with its fingerprints, warnings and blocking
 * issues.
 */
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Catalog;

/// <summary>
/// WooProductId is nullable, so a plan may carry no product id.
/// </summary>
public sealed record CatalogParentPlan(
    string Action,
    long? WooProductId,
    CatalogFingerprintSet Fingerprints,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> BlockingIssues);
