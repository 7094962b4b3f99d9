/*
 * Request body for creating a category, with a parent category id that is 0 when none is given.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

public sealed record WooCategoryCreateDto(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parent")] long Parent = 0);
