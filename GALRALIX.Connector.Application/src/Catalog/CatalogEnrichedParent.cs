/*
 * Pairs a catalog parent with its category path, tags, attributes and validation issues.
 */
using GALRALIX.Connector.Domain.Catalog;

namespace GALRALIX.Connector.Application.Catalog;

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record CatalogEnrichedParent(
	CatalogParent Parent,
	IReadOnlyList<string> CategoryPath,
	IReadOnlyList<string> Tags,
	IReadOnlyList<CatalogAttribute> Attributes,
	IReadOnlyList<CatalogValidationIssue> Issues);
