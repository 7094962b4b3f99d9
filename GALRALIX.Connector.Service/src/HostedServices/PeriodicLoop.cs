namespace GALRALIX.Connector.Service.HostedServices;

/// <summary>
/// The ticking loop the scheduled services share: one tick at start, then one per period; a failed
/// tick is logged and the loop goes on until the host stops.
/// </summary>
internal static class PeriodicLoop
{
    public static async Task RunAsync(TimeProvider time, TimeSpan period, Func<CancellationToken, Task> tick,
        ILogger logger, string failureMessage, CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(period, time);
        try
        {
            do
            {
                try
                {
                    await tick(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(ex, failureMessage);
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
