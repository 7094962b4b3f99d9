/*
 * Request body for creating an attribute term, carrying only its name.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

public sealed record WooAttributeTermCreateDto(
    [property: JsonPropertyName("name")] string Name);
