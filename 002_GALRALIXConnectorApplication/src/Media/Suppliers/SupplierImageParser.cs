namespace GALRALIX.Connector.Application.Media.Suppliers;

// TODO(supplier helper): real implementation.
public static class SupplierImageParser
{
    public static IEnumerable<SupplierImage> Extract(string html, Uri page, string reference, string kind) => throw new NotImplementedException();
    public static IEnumerable<Uri> ProductPages(string html, Uri page, string reference, string kind) => throw new NotImplementedException();
    public static string SuggestColor(string color, string colorCode, string[] colors) => throw new NotImplementedException();
}
