namespace GALRALIX.Connector.Service.Hosting;

/// <summary>
/// Where the connector keeps its data. The root is read on every call from the environment
/// variable GALRALIX_CONNECTOR_ROOT, so a console run or a test can point the service at its own
/// folder; the Windows service uses the machine-wide application data folder.
/// </summary>
public static class ConnectorPaths
{
    public const string RootVariable = "GALRALIX_CONNECTOR_ROOT";

    public static string Root =>
        Environment.GetEnvironmentVariable(RootVariable) is { Length: > 0 } root
            ? Path.GetFullPath(root)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALRALIX", "Connector");

    public static string Database => Path.Combine(Root, "data", "connector.db");
    public static string Secrets => Path.Combine(Root, "secrets");
    public static string Profiles => Path.Combine(Root, "profiles");
    public static string MediaOriginals => Path.Combine(Root, "media", "originals");
    public static string MediaWeb => Path.Combine(Root, "media", "web");
    public static string Logs => Path.Combine(Root, "logs");
}
