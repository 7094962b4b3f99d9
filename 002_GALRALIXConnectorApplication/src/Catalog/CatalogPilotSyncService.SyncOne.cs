using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Application.Catalog;

public sealed partial class CatalogPilotSyncService
{
    // TODO(pilot helper): real implementation (PLAN 5.4).
    private Task<CatalogPilotSyncProductResult> SyncOneAsync(string key, CancellationToken ct, bool recoverDrafts, bool recreateMissingOriginal)
        => throw new NotImplementedException();
}
