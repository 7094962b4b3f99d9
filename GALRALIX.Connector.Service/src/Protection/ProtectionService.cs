using System.Net.Mail;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Service.Logging;

namespace GALRALIX.Connector.Service.Protection;

/// <summary>
/// Protection settings, the SMTP password and the e-mail alerts about backups.
/// </summary>
public sealed class ProtectionService(ISettingsStore settings, ISecretStore secrets, IProtectionEmailSender email, TimeProvider time)
{
    /// <summary>
    /// This is the secret-store entry name, and it is read by every send.
    /// </summary>
    public const string SmtpPasswordSecret = "ProtectionSmtpPassword";

    public async Task<ProtectionSettings> GetSettingsAsync(CancellationToken ct) =>
        await settings.GetAsync<ProtectionSettings>(ProtectionSettings.Key, ct) ?? new ProtectionSettings();

    public async Task<bool> HasPasswordAsync(CancellationToken ct) =>
        !string.IsNullOrEmpty(await secrets.GetAsync(SmtpPasswordSecret, ct));

    public async Task<ProtectionMonitorState> GetMonitorAsync(CancellationToken ct) =>
        await settings.GetAsync<ProtectionMonitorState>(ProtectionMonitorState.Key, ct) ?? new ProtectionMonitorState();

    /// <summary>
    /// A null or blank password keeps the stored one, so the page never has to show it again.
    /// </summary>
    public async Task SaveAsync(ProtectionSettings config, string? smtpPassword, CancellationToken ct)
    {
        // A blank folder is stored as null, so the backup service falls back to its root's backups
        // folder.
        var directory = string.IsNullOrWhiteSpace(config.BackupDirectory) ? null : config.BackupDirectory.Trim();
        // A relative path would depend on the service's working directory, so it is refused.
        if (directory is not null && !Path.IsPathFullyQualified(directory))
            throw new InvalidDataException("Indica o caminho completo da pasta de backup.");
        // The backup pruning also keeps at least one copy, so this range only guards what the page
        // can store.
        if (config.KeepAutomaticBackups is < 1 or > 365)
            throw new InvalidDataException("O número de backups automáticos a manter tem de estar entre 1 e 365.");
        if (config.SmtpPort is < 1 or > 65535)
            throw new InvalidDataException("A porta SMTP é inválida.");
        var normalized = config with
        {
            BackupDirectory = directory,
            SmtpHost = config.SmtpHost?.Trim() ?? "",
            SmtpUsername = config.SmtpUsername?.Trim() ?? "",
            FromAddress = config.FromAddress?.Trim() ?? "",
            ToAddress = config.ToAddress?.Trim() ?? "",
        };
        // The mail fields are checked only when alerts are on. TestEmailAsync checks them
        // regardless.
        if (normalized.EmailAlerts) EnsureEmailConfigured(normalized);
        // The password is stored only after all validation has passed.
        if (!string.IsNullOrWhiteSpace(smtpPassword))
            await secrets.SetAsync(SmtpPasswordSecret, smtpPassword, ct);
        await settings.SetAsync(ProtectionSettings.Key, normalized, time.GetUtcNow(), ct);
    }

    public async Task TestEmailAsync(CancellationToken ct)
    {
        var config = await GetSettingsAsync(ct);
        EnsureEmailConfigured(config);
        // The password is null when none is stored; the sender then logs in with an empty one if a
        // user name is set.
        await email.SendAsync(config, await secrets.GetAsync(SmtpPasswordSecret, ct),
            "ZGconnector: e-mail de teste",
            $"Este é um e-mail de teste dos alertas de proteção do ZGconnector ({time.GetUtcNow():yyyy-MM-dd HH:mm} UTC). Se o recebeste, os alertas estão prontos.",
            ct);
    }

    /// <summary>
    /// Sends an alert when alerts are on; the outcome is kept for the status page, and a failure to
    /// send is recorded instead of thrown, because the caller is already handling a failure.
    /// </summary>
    public async Task SendAlertAsync(string subject, string body, CancellationToken ct)
    {
        var config = await GetSettingsAsync(ct);
        // When alerts are off, nothing is sent and the monitor state is left as it was.
        if (!config.EmailAlerts) return;
        string? error = null;
        try
        {
            EnsureEmailConfigured(config);
            await email.SendAsync(config, await secrets.GetAsync(SmtpPasswordSecret, ct), subject, body, ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            error = SensitiveDataRedactor.Sanitize(ex.Message);
        }
        // A null error means the alert was sent.
        await settings.SetAsync(ProtectionMonitorState.Key,
            new ProtectionMonitorState(time.GetUtcNow(), subject, error), time.GetUtcNow(), ct);
    }

    private static void EnsureEmailConfigured(ProtectionSettings config)
    {
        if (string.IsNullOrWhiteSpace(config.SmtpHost))
            throw new InvalidDataException("Indica o servidor SMTP.");
        if (!MailAddress.TryCreate(config.FromAddress, out _) || !MailAddress.TryCreate(config.ToAddress, out _))
            throw new InvalidDataException("Indica endereços de e-mail válidos para o remetente e o destinatário.");
    }
}
