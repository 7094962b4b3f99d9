/*
 * Immutable record of an attribute id, name, option values and variation and visibility flags.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record WooAttributeBinding(
    long AttributeId,
    string Name,
    IReadOnlyList<string> Options,
    bool IsVariation,
    bool IsVisible);
