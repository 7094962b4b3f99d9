using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Models;

namespace GALRALIX.Connector.Application.Media;

// TODO(media helper): real implementation (PLAN 5.5).
public sealed class MediaUploadService(IMediaStore store, string originalsDir, string webDir)
{
    public Task<MediaAsset> SaveAsync(string parentKey, string color, Stream content, string fileName, string contentType, CancellationToken ct)
        => throw new NotImplementedException();
}
