/*
 * Immutable outcome of one automatic catalog sync cycle: product counts, attempted parent keys and
 * failure summaries, plus initial-sync details.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogAutomaticSyncCycleResult(
    int CatalogProducts,
    int ChangedProducts,
    int AttemptedProducts,
    int SucceededProducts,
    int FailedProducts,
    int DeferredProducts,
    int BlockingProducts,
    IReadOnlyList<string> AttemptedParentKeys,
    IReadOnlyList<string> FailureSummaries)
{
    /// <summary>
    /// These init-only values default to zero or false unless set.
    /// </summary>
    public int WaitingForChangeProducts { get; init; }
    public bool IsInitialSync { get; init; }
    public bool InitialSyncCompleted { get; init; }
}
