namespace GALRALIX.Connector.Application.Media;

// TODO(media helper): real implementation (PLAN 5.5).
public sealed class MediaSyncService
{
    public Task<object> SyncAsync(string parentKey, CancellationToken ct) => throw new NotImplementedException();
}
