/*
 * Attribute term as read from JSON, keeping only its id and name.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

public sealed record WooAttributeTermDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name);
