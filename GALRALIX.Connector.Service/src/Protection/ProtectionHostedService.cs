using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GALRALIX.Connector.Service.Protection;

/// <summary>
/// Makes the daily automatic backup and e-mails an alert when it fails. It checks every ten
/// minutes whether a day has passed since the last good copy; after a failure it waits an hour
/// before trying again, so a full disk does not send an alert every ten minutes.
/// </summary>
public sealed class ProtectionHostedService(
    ProtectionBackupService backups,
    ProtectionService protection,
    TimeProvider time,
    ILogger<ProtectionHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);
    private DateTimeOffset? _lastFailureAt;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check waits one interval, so a backup never competes with the start-up work.
        using var timer = new PeriodicTimer(Interval, time);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await RunDueBackupAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Verificação do backup automático falhou.");
            }
        }
    }

    private async Task RunDueBackupAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow();
        var state = await backups.GetStateAsync(ct);
        if (state?.LastSucceededAt is { } last && now - last < TimeSpan.FromDays(1)) return;
        if (_lastFailureAt is { } failed && now - failed < RetryAfterFailure) return;
        try
        {
            var backup = await backups.CreateAsync(true, ct);
            _lastFailureAt = null;
            logger.LogInformation("Backup automático criado: {Backup}.", backup.FileName);
        }
        catch (InvalidOperationException) when (backups.IsRunning)
        {
            // A copy asked for by hand is running; it counts as today's backup once it ends.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _lastFailureAt = now;
            logger.LogError(ex, "Backup automático falhou.");
            var error = (await backups.GetStateAsync(ct))?.LastError ?? "erro desconhecido";
            await protection.SendAlertAsync("ZGconnector: o backup automático falhou",
                $"O backup automático da base de dados do ZGconnector falhou em {now:yyyy-MM-dd HH:mm} UTC.\n\nMotivo: {error}\n\nAbre a página Proteção do conector para verificar a pasta de backup e repetir a cópia.",
                ct);
        }
    }
}
