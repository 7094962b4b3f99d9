/*
 * Attribute as read from JSON, keeping only its numeric id and name.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

public sealed record WooAttributeDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name);
