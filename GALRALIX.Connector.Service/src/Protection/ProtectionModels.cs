namespace GALRALIX.Connector.Service.Protection;

/// <summary>
/// Backup folder and e-mail alerts. A blank BackupDirectory means the "backups" folder under the
/// connector root; the SMTP password is kept in the secret store, never here.
/// </summary>
public sealed record ProtectionSettings(
    string? BackupDirectory = null,
    int KeepAutomaticBackups = 14,
    bool EmailAlerts = false,
    string SmtpHost = "",
    int SmtpPort = 587,
    bool SmtpUseSsl = true,
    string SmtpUsername = "",
    string FromAddress = "",
    string ToAddress = "")
{
    public const string Key = "protection.settings";
}

/// <summary>
/// LastError is set by a failed backup and cleared by the next good one, so it always describes
/// the latest attempt.
/// </summary>
public sealed record BackupState(
    DateTimeOffset? LastSucceededAt,
    string? LastBackupId,
    DateTimeOffset? LastVerifiedAt,
    string? LastError)
{
    public const string Key = "protection.backup.state";
}

public sealed record ProtectionBackup(string Id, string FileName, DateTimeOffset CreatedAt, long SizeBytes);

/// <summary>What the alerting last did, shown beside the settings.</summary>
public sealed record ProtectionMonitorState(
    DateTimeOffset? LastAlertAt = null,
    string? LastAlertSubject = null,
    string? LastAlertError = null)
{
    public const string Key = "protection.monitor.state";
}
