/*
 * Maps the dashboard's protection routes: one GET that reports status, and four POSTs that save
 * settings, create a backup, verify a backup by id and send a test email. The status route
 * combines settings, password presence, monitor data and backup state from two injected services
 * into one JSON object. Each POST handler is cast to an explicit Func delegate, wrapped in Run so
 * the listed failure types become 400 responses, and marked with ValidateAntiforgery.
 */
using System.IO;
using System.Text.Json;
using GALRALIX.Connector.Service.Protection;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Service.Api;

public static class ProtectionEndpoints
{
    /// <summary>
    /// Endpoints do dashboard: estado da proteção, cópias de segurança e
    /// notificação por email. Mutações passam pelo middleware antiforgery.
    /// </summary>
    public static IEndpointRouteBuilder MapProtectionEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/protection/status", async (
            ProtectionService service,
            ProtectionBackupService backups,
            CancellationToken ct) =>
        {
            var config = await service.GetSettingsAsync(ct);
            var hasPassword = await service.HasPasswordAsync(ct);
            var monitor = await service.GetMonitorAsync(ct);
            // When GetStateAsync returns null, an all-null BackupState is sent instead, so the
            // client always gets a backup object rather than null.
            var backupState = await backups.GetStateAsync(ct) ?? new BackupState(null, null, null, null);
            // If the configured BackupDirectory is null, empty or whitespace,
            // backupDirectoryEffective falls back to a "backups" folder under ConnectorPaths.Root.
            return Results.Ok(new
            {
                config,
                hasPassword,
                monitor,
                backup = backupState,
                backupRunning = backups.IsRunning,
                backupDirectoryEffective = string.IsNullOrWhiteSpace(config.BackupDirectory)
                    ? Path.Combine(Hosting.ConnectorPaths.Root, "backups")
                    : config.BackupDirectory
            });
        });

        endpoints.MapPost("/api/protection/settings", (Func<ProtectionSettingsRequest, ProtectionService, CancellationToken, Task<IResult>>)(async (request, service, ct) =>
            await Run(async () =>
            {
                // A missing Config is rejected before SaveAsync is called, and Run turns this
                // InvalidDataException into a 400 that carries this message.
                if (request.Config is null) throw new InvalidDataException("Configuração em falta.");
                await service.SaveAsync(request.Config, request.SmtpPassword, ct);
                return Results.Ok(new { ok = true });
            }))).ValidateAntiforgery();

        // CreateAsync is called with false, and the object it returns becomes the response body
        // unchanged.
        endpoints.MapPost("/api/protection/backup", (Func<ProtectionBackupService, CancellationToken, Task<IResult>>)(async (backups, ct) =>
            await Run(async () => Results.Ok(await backups.CreateAsync(false, ct))))).ValidateAntiforgery();

        endpoints.MapPost("/api/protection/backups/{id}/verify", (Func<string, ProtectionBackupService, CancellationToken, Task<IResult>>)(async (id, backups, ct) =>
            await Run(async () =>
            {
                await backups.VerifyAsync(id, ct);
                return Results.Ok(new { ok = true });
            }))).ValidateAntiforgery();

        endpoints.MapPost("/api/protection/email/test", (Func<ProtectionService, CancellationToken, Task<IResult>>)(async (service, ct) =>
            await Run(async () =>
            {
                await service.TestEmailAsync(ct);
                return Results.Ok(new { ok = true });
            }))).ValidateAntiforgery();

        return endpoints;
    }

    /// <summary>
    /// InvalidDataException and InvalidOperationException pass their own message to the client. The
    /// IO, access, JSON and SQLite failures get one fixed generic text instead. Any other exception
    /// is not caught and propagates.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException or JsonException or SqliteException)
        {
            // Mensagem segura: nunca expõe detalhes internos (SMTP, caminhos sensíveis).
            // SqliteException cobre o espaço em disco esgotado (SQLITE_FULL) a meio de
            // uma cópia de segurança — mantém o mesmo aviso simples do resto.
            return Results.BadRequest(new { error = ex is InvalidDataException or InvalidOperationException
                ? ex.Message
                : "Não foi possível concluir a operação. Verifica o espaço disponível e as permissões da pasta de backup." });
        }
    }
}
