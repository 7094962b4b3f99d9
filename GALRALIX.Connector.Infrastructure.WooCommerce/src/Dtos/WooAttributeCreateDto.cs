/*
 * Request body for creating an attribute, written by System.Text.Json under the given JSON
 * property names.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

/// <summary>
/// Omitted optional arguments still serialize, with their default values.
/// </summary>
public sealed record WooAttributeCreateDto(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type = "select",
    [property: JsonPropertyName("order_by")] string OrderBy = "menu_order",
    [property: JsonPropertyName("has_archives")] bool HasArchives = false);
