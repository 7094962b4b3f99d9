/*
 * Immutable record of optional catalog bindings; every constructor parameter defaults to null, so
 * callers pass only the parts that apply.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Application.Models;

public sealed record WooCatalogBindings(
    long? BrandId = null,
    long? CategoryId = null,
    IReadOnlyList<long>? TagIds = null,
    IReadOnlyList<WooAttributeBinding>? Attributes = null)
{
    /// <summary>
    /// Init-only and outside the constructor; the attribute sets this property's serialized JSON
    /// name.
    /// </summary>
    [JsonPropertyName("webDsRecoverySku")]
    public string? RecoverySku { get; init; }

    [JsonPropertyName("webDsRecoveryToken")]
    public string? RecoveryToken { get; init; }
}
