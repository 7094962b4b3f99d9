using GALRALIX.Connector.Application;

namespace GALRALIX.Connector.Admin;

/// <summary>The version the pages show and put on asset links; the release has one version.</summary>
public static class SoftwareVersion
{
    public const string DisplayVersion = ReleaseInfo.DisplayVersion;
}
