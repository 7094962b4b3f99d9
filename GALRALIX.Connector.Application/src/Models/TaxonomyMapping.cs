/*
 * Pairs a PhcFamily with an optional WooCategoryPath, an Ignore flag and update time.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record TaxonomyMapping(
    string PhcFamily,
    string? WooCategoryPath,
    bool Ignore,
    DateTimeOffset UpdatedAt);
