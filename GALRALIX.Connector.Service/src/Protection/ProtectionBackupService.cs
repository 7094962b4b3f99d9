using System.Text.RegularExpressions;
using GALRALIX.Connector.Application.Abstractions;
using GALRALIX.Connector.Infrastructure.Persistence.Database;
using GALRALIX.Connector.Service.Logging;
using Microsoft.Data.Sqlite;

namespace GALRALIX.Connector.Service.Protection;

/// <summary>
/// Consistent copies of the connector database made with SQLite's online backup API through a
/// ConnectorDb connection, so the service keeps working while a copy is taken. Each copy is one
/// .db file in the backup folder; its id is the file name without the extension.
/// </summary>
public sealed partial class ProtectionBackupService(ConnectorDb db, ISettingsStore settings, TimeProvider time, string root)
{
    /// <summary>
    /// 0 when idle and 1 while CreateAsync runs. A second call during a copy throws instead of
    /// waiting.
    /// </summary>
    private int _running;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public Task<BackupState?> GetStateAsync(CancellationToken ct) =>
        settings.GetAsync<BackupState>(BackupState.Key, ct);

    /// <summary>
    /// Automatic copies are marked in their name and only they are pruned beyond
    /// KeepAutomaticBackups; copies asked for by hand are kept until someone deletes them.
    /// </summary>
    public async Task<ProtectionBackup> CreateAsync(bool automatic, CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            throw new InvalidOperationException("Já existe uma cópia de segurança em curso.");
        string? file = null;
        try
        {
            var config = await settings.GetAsync<ProtectionSettings>(ProtectionSettings.Key, ct) ?? new ProtectionSettings();
            var directory = BackupFolder(config);
            Directory.CreateDirectory(directory);
            var now = time.GetUtcNow();
            // The id is connector-yyyyMMdd-HHmmss, with -auto for automatic copies. When a file of
            // that name already exists, -2, -3 and so on are added; BackupId accepts up to four
            // such digits.
            var id = $"connector-{now:yyyyMMdd-HHmmss}{(automatic ? "-auto" : "")}";
            for (var n = 2; File.Exists(Path.Combine(directory, id + ".db")); n++)
                id = $"connector-{now:yyyyMMdd-HHmmss}{(automatic ? "-auto" : "")}-{n}";
            file = Path.Combine(directory, id + ".db");

            // Pooling is off so that closing the target really releases the file. Only then can it
            // be measured, deleted or pruned below.
            await using (var source = await db.OpenAsync(ct))
            await using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            {
                await target.OpenAsync(ct);
                // BackupDatabase is synchronous. The token only stops it before it starts, not
                // during the copy.
                await Task.Run(() => source.BackupDatabase(target), ct);
            }

            var backup = new ProtectionBackup(id, Path.GetFileName(file), now, new FileInfo(file).Length);
            var state = await GetStateAsync(ct);
            // On success LastError is cleared and the last verification time is carried over
            // unchanged.
            await SaveStateAsync(new BackupState(now, id, state?.LastVerifiedAt, null), ct);
            // Pruning runs only after a copy succeeds, so a failed run never removes older copies.
            if (automatic) Prune(directory, config.KeepAutomaticBackups);
            return backup;
        }
        catch (Exception ex)
        {
            // A partly written file is removed so it never appears as a usable copy.
            if (file is not null) TryDelete(file);
            // A cancellation is rethrown without being recorded as a failure.
            if (ex is OperationCanceledException) throw;
            // CancellationToken.None is used so the failure is still recorded when the caller's
            // token is already cancelled.
            var state = await GetStateAsync(CancellationToken.None);
            await SaveStateAsync(new BackupState(state?.LastSucceededAt, state?.LastBackupId, state?.LastVerifiedAt, Trim(SensitiveDataRedactor.Sanitize(ex.Message))), CancellationToken.None);
            throw;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Opens the copy read-only and runs SQLite's integrity check on it.</summary>
    public async Task VerifyAsync(string id, CancellationToken ct)
    {
        // The pattern allows no path separators or dots, so the id cannot point outside the backup
        // folder.
        if (!BackupId().IsMatch(id ?? ""))
            throw new InvalidDataException("Identificação de backup inválida.");
        var config = await settings.GetAsync<ProtectionSettings>(ProtectionSettings.Key, ct) ?? new ProtectionSettings();
        var file = Path.Combine(BackupFolder(config), id + ".db");
        if (!File.Exists(file))
            throw new InvalidDataException("O backup indicado não existe na pasta de backup.");
        string result;
        await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        {
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            result = Convert.ToString(await command.ExecuteScalarAsync(ct)) ?? "";
        }
        // integrity_check answers a single "ok" when it finds nothing. Otherwise it returns rows
        // describing problems, and only the first is read here.
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O backup está danificado e não deve ser usado para restaurar.");
        var state = await GetStateAsync(ct);
        await SaveStateAsync(new BackupState(state?.LastSucceededAt, state?.LastBackupId, time.GetUtcNow(), state?.LastError), ct);
    }

    private string BackupFolder(ProtectionSettings config) =>
        string.IsNullOrWhiteSpace(config.BackupDirectory) ? Path.Combine(root, "backups") : config.BackupDirectory;

    private Task SaveStateAsync(BackupState state, CancellationToken ct) =>
        settings.SetAsync(BackupState.Key, state, time.GetUtcNow(), ct);

    private static void Prune(string directory, int keep)
    {
        // Names start with a sortable UTC timestamp, so name order is age order.
        foreach (var old in Directory.GetFiles(directory, "connector-*-auto*.db").Order(StringComparer.Ordinal).SkipLast(Math.Max(1, keep)))
            TryDelete(old);
    }

    private static void TryDelete(string file)
    {
        // A copy that cannot be deleted is left in place and is tried again at the next prune.
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Caps the stored error at 500 characters.
    /// </summary>
    private static string Trim(string value) => value.Length <= 500 ? value : value[..500];

    [GeneratedRegex(@"^connector-\d{8}-\d{6}(-auto)?(-\d{1,4})?$")]
    private static partial Regex BackupId();
}
