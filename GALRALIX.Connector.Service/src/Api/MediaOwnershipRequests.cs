/*
 * Immutable request shapes: an ownership state string, and an asset id paired with a color.
 */
using System.Text.Json.Serialization;

namespace GALRALIX.Connector.Service.Api;

public sealed record MediaOwnershipRequest(string State);

public sealed record MediaClassifyRequest(string AssetId, string Color);
