using GALRALIX.Connector.Domain.Products;
using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Application.Jobs;

/// <summary>The JSON snapshot a queued product job carries from the scan to the processor.</summary>
public sealed record ProductSyncJobPayload(SyncAction Action, NormalizedProduct Product, string ProductHash, long? WooProductId);
