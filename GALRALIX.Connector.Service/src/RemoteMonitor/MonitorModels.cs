/*
 * Declares immutable records for a remote monitor: its settings and last-send state, a pairing
 * request and response, and a heartbeat of counts, timestamps and failure flags.
 */
namespace GALRALIX.Connector.Service.RemoteMonitor;

/// <summary>
/// Every parameter has a default, so a parameterless instance is disabled with empty Site and
/// SecretName.
/// </summary>
public sealed record RemoteMonitorSettings(
    bool Enabled = false,
    string Site = "",
    string SecretName = ""
)
{
    public const string Key = "remote.monitor.settings";
}

/// <summary>
/// All values default to null, meaning no attempt, send or error recorded yet.
/// </summary>
public sealed record RemoteMonitorState(
    DateTimeOffset? LastAttemptAt = null,
    DateTimeOffset? LastSentAt = null,
    string? LastError = null
)
{
    public const string Key = "remote.monitor.state";
}

public sealed record RemotePairRequest(
    string Site,
    string Code
);

/// <summary>
/// Internal, so unlike the other records it is visible only within this assembly.
/// </summary>
internal sealed record RemotePairResponse(
    string Token,
    string Kind,
    string DeviceId
);

public sealed record MonitorHeartbeat(
    string Version,
    string Sync,
    DateTimeOffset? ReadAt,
    DateTimeOffset? SentAt,
    int Products,
    int Failures,
    int Blocked,
    DateTimeOffset? BackupAt,
    bool BackupError,
    bool ReadFailed
);
