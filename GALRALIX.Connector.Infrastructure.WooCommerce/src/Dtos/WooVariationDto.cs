using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Infrastructure.WooCommerce.Dtos;

/// <summary>
/// Write shape for one Woo variation attribute pair on POST/PUT variation payloads.
/// </summary>
/// <param name="Id">Woo global attribute identifier.</param>
/// <param name="Option">Selected option label of the parent product.</param>
public sealed record WooVariationAttributeWriteDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("option")] string Option);

/// <summary>
/// Write shape for POST/PUT /products/{parentId}/variations. Carries the
/// minimum fields the connector needs to land one SKU as one Woo variation.
/// </summary>
public sealed record WooVariationWriteDto(
    [property: JsonPropertyName("sku")] string Sku,
    [property: JsonPropertyName("regular_price")] string RegularPrice,
    [property: JsonPropertyName("manage_stock")] bool ManageStock,
    [property: JsonPropertyName("stock_quantity")] int StockQuantity,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("tax_status")] string TaxStatus,
    [property: JsonPropertyName("tax_class")] string TaxClass,
    [property: JsonPropertyName("attributes")] IReadOnlyList<WooVariationAttributeWriteDto> Attributes);

/// <summary>
/// Subset of the variation response body the connector inspects on the
/// way out: the new Woo variation id and the Sku echo for diagnostics.
/// </summary>
public sealed record WooVariationDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("sku")] string Sku);
