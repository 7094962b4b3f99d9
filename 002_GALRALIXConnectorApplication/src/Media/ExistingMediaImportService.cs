namespace GALRALIX.Connector.Application.Media;

// TODO(media helper): real implementation (PLAN 5.5).
public sealed class ExistingMediaImportService
{
    public Task<object> ImportExistingAsync(string parentKey, CancellationToken ct) => throw new NotImplementedException();
}
