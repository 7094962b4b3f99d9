/*
 * Product kinds and media ownership states; only Managed media gets synced.
 */
namespace GALRALIX.Connector.Domain.Catalog;

public enum CatalogProductKind { Simple, Variable }

public enum MediaOwnershipState { NotAnalyzed, Imported, Managed }
