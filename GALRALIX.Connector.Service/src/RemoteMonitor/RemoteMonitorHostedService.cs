using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GALRALIX.Connector.Service.RemoteMonitor;

/// <summary>
/// Posts the summary to the paired shop once a minute; the service does nothing while unpaired.
/// </summary>
public sealed class RemoteMonitorHostedService(
    RemoteMonitorService monitor,
    TimeProvider time,
    ILogger<RemoteMonitorHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), time);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await monitor.TickAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Envio do resumo de monitorização falhou.");
            }
        }
    }
}
