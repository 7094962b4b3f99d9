/*
 * Request body for creating a brand, sending only the name field.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

public sealed record WooBrandCreateDto(
    [property: JsonPropertyName("name")] string Name);
