/*
 * Serves two downloadable diagnostic exports. The first is a JSON dump of the PHC catalog
 * diagnosis, offered only when the PHC adapter is the SQL read-only one. The second is a zip
 * holding a settings, job and run summary plus up to 14 recent log files. Both run their JSON or
 * log text through SensitiveDataRedactor before it is returned, and the zip is built wholly in
 * memory, then sent as one byte array.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using GALRALIX.Connector.Application;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Infrastructure.PHC.Sql;
using GALRALIX.Connector.Service.Hosting;
using GALRALIX.Connector.Service.Logging;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GALRALIX.Connector.Service.Api;

public static class DiagnosticsEndpoints
{
    public static IEndpointRouteBuilder MapDiagnosticsEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/api/diagnostics/phc-catalog", async (
            IPhcAdapter phc,
            CancellationToken ct) =>
        {
            // Any other adapter gets a 400 with a Portuguese message, because DiagnoseCatalogAsync
            // exists only on the SQL adapter.
            if (phc is not PhcSqlReadOnlyAdapter sql)
                return Results.BadRequest(new { message = "Este adaptador PHC não suporta o diagnóstico SQL." });
            var diagnostic = await sql.DiagnoseCatalogAsync(ct);
            // Redaction runs over the whole serialized text, so it also covers values nested
            // anywhere in the diagnostic object.
            var json = SensitiveDataRedactor.Sanitize(JsonSerializer.Serialize(diagnostic, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
            return Results.File(Encoding.UTF8.GetBytes(json), "application/json", $"zgconnector-phc-catalogo-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
        });
        endpoints.MapGet("/api/diagnostics/export", async (
            ISettingsStore settings,
            ISyncJobStore jobs,
            ISyncRunStore runs,
            CancellationToken ct) =>
        {
            await using var ms = new MemoryStream();
            // leaveOpen is true so that disposing the archive, which writes the zip's central
            // directory, leaves ms readable for ToArray below. Reading ms before this block ends
            // would give an incomplete zip.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // diagnostics.json — content-light overview without secrets.
                var connector = await settings.GetAsync<ConnectorSettings>(ConnectorSettingKeys.Connector, ct) ?? ConnectorSettings.Default;
                // Only the host is exported, not the full store URL. A relative or unparsable URL
                // yields null.
                var host = Uri.TryCreate(connector.StoreUrl, UriKind.Absolute, out var storeUri) ? storeUri.Host : null;
                var diag = new
                {
                    generatedAt = DateTimeOffset.UtcNow,
                    version = ReleaseInfo.DisplayVersion,
                    storeHost = host,
                    syncIntervalMinutes = connector.SyncInterval.TotalMinutes,
                    syncCategories = connector.SyncCategories,
                    paused = connector.IsPaused,
                    pendingJobs = await jobs.CountByStatusAsync("pending", ct),
                    deadLetterJobs = await jobs.CountByStatusAsync("dead_letter", ct),
                    lastRun = await runs.GetLatestAsync(ct)
                };
                var entry = zip.CreateEntry("diagnostics.json");
                // The nested using blocks close this entry before the next CreateEntry, because a
                // zip archive being created accepts writes to one entry at a time.
                await using (var stream = entry.Open())
                await using (var writer = new StreamWriter(stream, Encoding.UTF8))
                    await writer.WriteAsync(JsonSerializer.Serialize(diag, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));

                // Recent logs (last 14 files), redacted line by line.
                if (Directory.Exists(ConnectorPaths.Logs))
                {
                    // Candidates must match the pattern and pass IsSafeLogFile. They are then
                    // ordered newest first by last write time and capped at 14, so with 20
                    // matching files the 6 oldest are left out.
                    foreach (var logFile in Directory.EnumerateFiles(ConnectorPaths.Logs, "connector-*.*")
                        .Where(DiagnosticExportPolicy.IsSafeLogFile)
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .Take(14))
                    {
                        // Only the file name is kept, so every log lands flat under logs/ in the
                        // archive.
                        var logEntry = zip.CreateEntry("logs/" + Path.GetFileName(logFile));
                        // These using declarations end with each loop pass, so each log entry is
                        // closed before the next is created.
                        await using var stream = logEntry.Open();
                        await using var writer = new StreamWriter(stream, Encoding.UTF8);
                        // Sharing ReadWrite and Delete lets the logger keep writing to or removing
                        // the file while it is copied.
                        await using var input = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);
                        using var reader = new StreamReader(input, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: false);
                        // Each line is redacted on its own and rewritten with the writer's line
                        // ending, until ReadLineAsync returns null at end of file.
                        while (await reader.ReadLineAsync(ct) is { } line)
                            await writer.WriteLineAsync(SensitiveDataRedactor.Sanitize(line));
                    }
                }
            }
            // The file name timestamp is in UTC and has minute precision, unlike the catalog
            // export, which includes seconds.
            return Results.File(ms.ToArray(), "application/zip", $"zgconnector-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmm}.zip");
        });
        return endpoints;
    }
}
