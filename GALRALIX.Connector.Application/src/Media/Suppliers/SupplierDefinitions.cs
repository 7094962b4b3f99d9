namespace GALRALIX.Connector.Application.Media.Suppliers;

public sealed record SupplierDownload(byte[] Bytes, string ContentType, Uri FinalUri);

/// <summary>SearchUrl holds "{ref}" where the manufacturer reference goes.</summary>
public sealed record SupplierDefinition(string Id, string Name, string[] Brands, string SearchUrl, string Kind);

public sealed record SupplierSettings(SupplierDefinition[] Suppliers)
{
    /// <summary>No supplier is configured until the user adds one.</summary>
    public static SupplierSettings Defaults => new([]);
}

public sealed record SupplierImage(Uri Url, Uri SourcePage, string Color, string ColorCode);
