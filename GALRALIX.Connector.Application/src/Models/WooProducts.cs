/*
 * Small immutable records carrying WooCommerce ids and results; records compare by value, so two
 * instances with equal fields are equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Application.Models;

/// <summary>
/// Each long key maps to exactly one option string, since dictionary keys are unique.
/// </summary>
public sealed record WooVariantBindings(IReadOnlyDictionary<long, string> AttributeOptions);

public sealed record WooVariantRef(long Id, string Sku);

public sealed record WooConnectionCheck(bool Success, string? StoreVersion, string? Error);

public sealed record WooMediaRef(long Id, string SourceUrl, string? Name = null, string? AltText = null);

public sealed record WooParentRef(long Id, string? ParentKey, string? Name = null);

public sealed record WooProductRef(long Id, string Sku, string? Name = null);

public sealed record WooTaxonomyRef(long Id, string Name);
