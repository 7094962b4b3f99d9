/*
 * Validates a shop address and condenses catalog read, automatic-sync, backup and sync-history
 * state into one heartbeat record. Site normalises an HTTPS address. Create reduces the history to
 * product-sync entries and derives the failure count, the last real sync and a status from that
 * subset and the passed-in state.
 */
using GALRALIX.Connector.Application;
using GALRALIX.Connector.Application.Catalog;
using GALRALIX.Connector.Application.Configuration;
using GALRALIX.Connector.Application.Models;
using GALRALIX.Connector.Service.Protection;

namespace GALRALIX.Connector.Service.RemoteMonitor;

public static class MonitorProjection
{
    public static string Site(string value)
    {
        // Rejects over-long input, non-HTTPS, missing host, credentials, query or fragment, so the
        // result is a bare HTTPS address.
        if (value.Length > 2048 || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "https" || string.IsNullOrWhiteSpace(uri.Host) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) throw new InvalidDataException("Indica o endereço HTTPS da loja, sem utilizador, parâmetros ou fragmentos.");
        // A root address has AbsoluteUri ending in "/", so trimming yields the host without a
        // trailing slash.
        return uri.AbsoluteUri.TrimEnd('/');
    }

    public static MonitorHeartbeat Create(CatalogReadState read, CatalogAutomaticSyncSettings config, CatalogAutomaticSyncState sync,
        BackupState backup, IReadOnlyList<CatalogSyncHistoryEntry> history, int blocked, bool running = false)
    {
        var scoped = history.Where(CatalogAutomaticSyncService.IsProductSyncHistoryEntry).ToArray();
        // Counts parent keys, compared case-insensitively, whose newest entry (ties on OccurredAt
        // broken by highest Id) is "failed"; a parent that failed and later succeeded counts zero.
        var failed = scoped
            .GroupBy(static x => x.ParentKey, StringComparer.OrdinalIgnoreCase)
            .Count(static g => g.OrderByDescending(static x => x.OccurredAt).ThenByDescending(static x => x.Id).First().Status
                .Equals("failed", StringComparison.OrdinalIgnoreCase));
        // Max over no matches gives null; "unchanged" successes don't count as syncs.
        DateTimeOffset? lastSync = scoped
            .Where(static x => x.Status.Equals("success", StringComparison.OrdinalIgnoreCase) && !x.Action.Equals("unchanged", StringComparison.OrdinalIgnoreCase))
            .Select(static x => (DateTimeOffset?)x.OccurredAt).Max();
        // Precedence: running beats a recorded error, which beats the enabled or paused setting.
        var state = running ? "running" : !string.IsNullOrWhiteSpace(sync.LastError) ? "error" : config.Enabled ? "enabled" : "paused";
        // Negative product and blocked counts become zero, and error texts become flags.
        return new(ReleaseInfo.Version, state, read.LastFinishedAt, lastSync, Math.Max(0, read.Products),
            failed, Math.Max(0, blocked), backup.LastSucceededAt, !string.IsNullOrWhiteSpace(backup.LastError), !string.IsNullOrWhiteSpace(read.LastError));
    }
}
