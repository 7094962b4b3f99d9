namespace GALRALIX.Connector.Service.Api;

using System.Collections.Generic;

// Describes a media order — which assets to include.
public sealed record MediaOrderRequest(
    IReadOnlyList<string> AssetIds);
