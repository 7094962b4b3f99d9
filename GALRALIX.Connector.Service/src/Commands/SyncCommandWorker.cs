using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Jobs;
using GALRALIX.Connector.Application.Products;
using GALRALIX.Connector.Domain.Sync;
using GALRALIX.Connector.Service.HostedServices;

namespace GALRALIX.Connector.Service.Commands;

/// <summary>
/// First-generation product sync: runs each queued command through ProductScanService and pushes
/// the jobs it leaves in the job store through SyncJobProcessor.
/// </summary>
public sealed class SyncCommandWorker(
    ISyncCommandQueue queue,
    IServiceScopeFactory scopes,
    ISettingsStore settings,
    ISyncJobStore jobs,
    TimeProvider time,
    ILogger<SyncCommandWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    // Longer than the shop client's request timeout, so a job still being sent is not leased twice.
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(5);
    private DateTimeOffset? _nextFullRun;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.WhenAll(RunCommandsAsync(stoppingToken), RunJobsAsync(stoppingToken));

    private async Task RunCommandsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SyncCommand command;
            try
            {
                command = await queue.DequeueAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // The scan and the adapters behind it are scoped; this worker is a singleton.
                using var scope = scopes.CreateScope();
                var result = await scope.ServiceProvider.GetRequiredService<ProductScanService>().ScanAsync(command.Mode, command.Reference, ct);
                logger.LogInformation("Sincronização {Mode} concluída: lidos={Seen}, criar={Created}, atualizar={Updated}, falhas={Failed}.", command.Mode, result.Seen, result.Created, result.Updated, result.Failed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // The scan has already recorded the run as failed; the worker keeps serving the queue.
                logger.LogError(ex, "Sincronização {Mode} falhou.", command.Mode);
            }
            finally
            {
                queue.Complete(command);
            }
        }
    }

    private Task RunJobsAsync(CancellationToken ct)
        => PeriodicLoop.RunAsync(time, Tick, TickAsync, logger, "Processamento da fila de sincronização falhou.", ct);

    private async Task TickAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow();
        // Leases left by a stopped or crashed worker go back to pending even while paused, so the
        // counts in the status stay true.
        var recovered = await jobs.RecoverExpiredLeasesAsync(now, ct);
        if (recovered > 0) logger.LogWarning("{Count} trabalho(s) com reserva expirada voltaram à fila.", recovered);

        var connector = await ReadSettingsAsync(ct);
        if (connector.IsPaused)
        {
            // Resuming starts the schedule over with a full run.
            _nextFullRun = null;
            return;
        }

        if (_nextFullRun is null || now >= _nextFullRun)
        {
            // Refused while an earlier full run is still queued or running, which is what is wanted.
            queue.TryEnqueue(SyncCommand.Create(SyncMode.FullIncremental, null));
            _nextFullRun = now + connector.SyncInterval;
        }

        var workers = Math.Clamp(connector.MaxParallelWooRequests, 1, 4);
        await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => DrainAsync(ct)));
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        // The pause flag is read before each job, so pausing stops sending within one job.
        while (!(await ReadSettingsAsync(ct)).IsPaused
            && await jobs.LeaseNextAsync(time.GetUtcNow(), Lease, ct) is { } job)
        {
            using var scope = scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<SyncJobProcessor>().ProcessAsync(job, ct);
        }
    }

    private async Task<ConnectorSettings> ReadSettingsAsync(CancellationToken ct)
        => await settings.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
}
