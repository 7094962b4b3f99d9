using GALRALIX.Connector.Application;

namespace GALRALIX.Connector.Admin.Infrastructure;

/// <summary>Query value of script and style links, so a new release is not served from a browser cache.</summary>
public static class AssetVersion
{
    public const string Value = ReleaseInfo.Version;
}
