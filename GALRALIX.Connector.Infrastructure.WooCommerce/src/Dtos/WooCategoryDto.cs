/*
 * Category as read from JSON with its id, name and parent id, which is 0 when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

public sealed record WooCategoryDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parent")] long Parent = 0);
