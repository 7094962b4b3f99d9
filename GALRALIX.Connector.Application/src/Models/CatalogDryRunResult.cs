/*
 * Summarises a dry run as its item list plus counts, which are stored as passed in rather than
 * computed from Items.
 */
using System.Collections.Generic;

namespace GALRALIX.Connector.Application.Models;

public sealed record CatalogDryRunResult(
    string RunId,
    IReadOnlyList<CatalogDryRunItem> Items,
    int PhcRows,
    int ParentCount,
    int BlockingCount,
    int CreateCount,
    int UpdateCount,
    int UnchangedCount)
{
    /// <summary>
    /// If left unset, this stays 0.
    /// </summary>
    public int EligibleParentCount { get; init; }
    public int ExcludedParentCount { get; init; } = 0;
}
