/*
 * Reads a supplier URL, given a set of host names and an image flag.
 */
namespace GALRALIX.Connector.Application.Media.Suppliers;

public interface ISupplierHttpReader
{
    Task<SupplierDownload> ReadAsync(Uri uri, IReadOnlyCollection<string> hosts, bool image, CancellationToken ct);
}
