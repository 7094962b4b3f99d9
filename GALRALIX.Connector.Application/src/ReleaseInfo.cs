/*
 * Build version strings; DisplayVersion is Version with a leading v.
 */
namespace GALRALIX.Connector.Application;

public static class ReleaseInfo
{
    public const string Version = "56.0.1";
    public const string DisplayVersion = "v56.0.1";
}
