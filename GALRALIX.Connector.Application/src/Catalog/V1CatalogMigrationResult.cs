/*
 * Immutable summary of counts reported by a catalog migration run, compared by value.
 */
namespace GALRALIX.Connector.Application.Catalog;

public sealed record V1CatalogMigrationResult(
    int LegacyMappingsSeen,
    int ParentMappingsSeeded,
    int AmbiguousSkipped);
