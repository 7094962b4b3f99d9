/*
 * Immutable catalog records for attributes, single media entries and a set of five fingerprint
 * strings.
 */
using System.Collections.Generic;

namespace GALRALIX.Connector.Domain.Catalog;

/// <summary>
/// Record equality compares Values with the list's own Equals, which for arrays and List&lt;T&gt;
/// checks reference, not contents.
/// </summary>
public sealed record CatalogAttribute(
    string Name,
    IReadOnlyList<string> Values,
    bool IsVariation,
    bool IsVisible);

public sealed record CatalogMediaFingerprint(
    string? Color,
    string AssetId,
    int SortOrder,
    bool IsPrimary);

public sealed record CatalogFingerprintSet(
    string Core,
    string Taxonomy,
    string Attributes,
    string Commerce,
    string Media);
