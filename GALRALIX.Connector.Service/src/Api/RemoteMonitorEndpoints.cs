/*
 * Maps the remote-monitor routes: a GET for status and four antiforgery-checked POSTs for pairing,
 * disconnecting, creating a mobile code and sending now. The mutating handlers run through Run.
 * All of them except mobile-code end by returning a fresh StatusAsync result, so the dashboard
 * sees the state after the change.
 */
using GALRALIX.Connector.Service.RemoteMonitor;

namespace GALRALIX.Connector.Service.Api;

public static class RemoteMonitorEndpoints
{
    public static IEndpointRouteBuilder MapRemoteMonitorEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The status call is not wrapped in Run, so any exception from StatusAsync is not turned
        // into a 400 here.
        endpoints.MapGet("/api/remote-monitor/status", (RemoteMonitorService service, CancellationToken ct) =>
            service.StatusAsync(ct));

        endpoints.MapPost("/api/remote-monitor/pair", async (RemotePairRequest request, RemoteMonitorService service, CancellationToken ct) =>
            await Run(async () =>
            {
                await service.PairAsync(request, ct);
                // TickAsync runs once right after pairing and before the status is read for the
                // response.
                await service.TickAsync(ct);
                return Results.Ok(await service.StatusAsync(ct));
            })).ValidateAntiforgery();

        endpoints.MapPost("/api/remote-monitor/disconnect", async (RemoteMonitorService service, CancellationToken ct) =>
            await Run(async () =>
            {
                await service.DisconnectAsync(ct);
                return Results.Ok(await service.StatusAsync(ct));
            })).ValidateAntiforgery();

        endpoints.MapPost("/api/remote-monitor/mobile-code", async (RemoteMonitorService service, CancellationToken ct) =>
            await Run(async () => Results.Ok(await service.CreateMobileCodeAsync(ct)))).ValidateAntiforgery();

        endpoints.MapPost("/api/remote-monitor/send", async (RemoteMonitorService service, CancellationToken ct) =>
            await Run(async () =>
            {
                // The send route has no separate send call; it triggers the same TickAsync that
                // pairing uses.
                await service.TickAsync(ct);
                return Results.Ok(await service.StatusAsync(ct));
            })).ValidateAntiforgery();

        return endpoints;
    }

    /// <summary>
    /// InvalidDataException and InvalidOperationException keep their own message. HTTP,
    /// cancellation, JSON and IO failures get a generic connectivity message. Because
    /// TaskCanceledException is caught, a cancelled or timed-out call also becomes a 400. Other
    /// exceptions propagate.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> work)
    {
        try
        {
            return await work();
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or IOException)
        {
            return Results.BadRequest(new { error = ex is InvalidDataException or InvalidOperationException
                ? ex.Message
                : "Não foi possível concluir a ligação. Confirma a Internet, o endereço e o plugin." });
        }
    }
}
