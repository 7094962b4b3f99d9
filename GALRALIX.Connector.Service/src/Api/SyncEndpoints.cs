/*
 * Exposes sync status, triggers for three sync modes, pause and resume, and a job listing. The run
 * triggers do no work themselves: Enqueue builds a SyncCommand and offers it to ISyncCommandQueue,
 * and a refusal maps to 409. Pause and resume share the connector settings record in
 * ISettingsStore. Each reads the record, falling back to ConnectorSettings.Default, sets IsPaused
 * on a copy, and writes it back stamped with the current UTC time. Resume is allowed only after
 * the SetupComplete flag is set.
 */
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Domain.Sync;
using GALRALIX.Connector.Service.Commands;

namespace GALRALIX.Connector.Service.Api;

public static class SyncEndpoints
{
    public static IEndpointRouteBuilder MapSyncEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/sync/status", async (ISettingsStore settings, ISyncCommandQueue queue, ISyncJobStore jobs, ISyncRunStore runs, CancellationToken ct) =>
        {
            // If no settings are stored, Default supplies the reported paused flag.
            var connector = await settings.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
            // QueuedCount comes from the in-memory command queue. The counts below come from the
            // persisted job store, looked up by status strings that must match the ones the job
            // store writes.
            var queued = queue.QueuedCount;
            var pending = await jobs.CountByStatusAsync("pending", ct);
            var processing = await jobs.CountByStatusAsync("processing", ct);
            var deadLetter = await jobs.CountByStatusAsync("dead_letter", ct);
            var latest = await runs.GetLatestAsync(ct);
            return Results.Ok(new { paused = connector.IsPaused, queued, pending, processing, deadLetter, latest });
        });

        endpoints.MapPost("/api/sync/run/dry-run", (ISyncCommandQueue queue) => Enqueue(queue, SyncMode.DryRun)).ValidateAntiforgery();
        endpoints.MapPost("/api/sync/run/full", (ISyncCommandQueue queue) => Enqueue(queue, SyncMode.FullIncremental)).ValidateAntiforgery();
        endpoints.MapPost("/api/sync/run/single/{reference}", (string reference, ISyncCommandQueue queue) => Enqueue(queue, SyncMode.SingleProduct, reference)).ValidateAntiforgery();

        endpoints.MapPost("/api/sync/pause", async (ISettingsStore store, CancellationToken ct) =>
        {
            // The `with` copy keeps every other connector setting and changes only IsPaused.
            var settings = await store.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
            await store.SetAsync(ConnectorSettingKeys.Connector, settings with { IsPaused = true }, DateTimeOffset.UtcNow, ct);
            return Results.Ok(new { paused = true });
        }).ValidateAntiforgery();

        endpoints.MapPost("/api/sync/resume", async (ISettingsStore store, CancellationToken ct) =>
        {
            // A false setup flag blocks resume, so sync cannot be switched on before setup is
            // finished.
            var setup = await store.GetAsync<bool>(ConnectorSettingKeys.SetupComplete, ct);
            if (!setup)
            {
                return Results.BadRequest(new { error = "Conclua o assistente e um Dry Run sem erros antes de ativar a sincronização." });
            }
            var settings = await store.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
            await store.SetAsync(ConnectorSettingKeys.Connector, settings with { IsPaused = false }, DateTimeOffset.UtcNow, ct);
            return Results.Ok(new { paused = false });
        }).ValidateAntiforgery();

        // A missing status is passed as null, and a missing limit defaults to 100. Any supplied
        // limit is passed through unchanged.
        endpoints.MapGet("/api/jobs", async (string? status, int? limit, ISyncJobStore jobs, CancellationToken ct) =>
            Results.Ok(await jobs.ListAsync(status, limit ?? 100, ct)));

        return endpoints;
    }

    /// <summary>
    /// Builds and queues one sync command, and translates the queue's answer into 202 or 409.
    /// </summary>
    private static IResult Enqueue(ISyncCommandQueue queue, SyncMode mode, string? reference = null)
    {
        // Only SingleProduct needs a reference. The dry-run and full routes pass null, so the
        // reference check applies to the single-product route alone.
        if (mode == SyncMode.SingleProduct && string.IsNullOrWhiteSpace(reference))
        {
            return Results.BadRequest(new { error = "Referência obrigatória." });
        }
        var command = SyncCommand.Create(mode, reference);
        // TryEnqueue returning false means an equivalent command is already queued or running,
        // which maps to 409. Success returns 202 with the mode name and reference.
        return queue.TryEnqueue(command)
            ? Results.Accepted(value: new { queued = true, mode = mode.ToString(), reference })
            : Results.Conflict(new { queued = false, error = "Já existe uma sincronização equivalente em fila ou execução." });
    }
}
