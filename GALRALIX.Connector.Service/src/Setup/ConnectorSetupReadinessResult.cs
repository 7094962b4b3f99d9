namespace GALRALIX.Connector.Service.Setup;

/// <summary>
/// Result of the Windows Service setup prerequisite check.
/// <paramref name="IsReady"/> tells whether the setup prerequisites are met;
/// <paramref name="Missing"/> lists the prerequisites that are not.
/// </summary>
public sealed record ConnectorSetupReadinessResult(
    bool IsReady,
    IReadOnlyList<string> Missing);
