/*
 * Snapshot of how far the initial catalog sync has got. Empty is the default with status
 * "not_started", and a status helper recognises the finished states.
 */
using System.Text.Json;

namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogInitialSyncState(
    string Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    int CatalogProducts,
    int EligibleProducts,
    int CompletedProducts,
    int RemainingProducts,
    int BlockingProducts,
    int FailedProducts,
    string? LastError)
{
    public static CatalogInitialSyncState Empty => new("not_started", null, null, 0, 0, 0, 0, 0, 0, null);

    public static bool IsCompletedStatus(string? status)
        => string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "completed_with_blocks", StringComparison.OrdinalIgnoreCase);
}
