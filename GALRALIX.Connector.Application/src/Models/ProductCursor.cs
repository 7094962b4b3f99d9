/*
 * Paging position: a null ReferenceAfter and a BatchSize of 500 apply when omitted.
 */
namespace GALRALIX.Connector.Application.Models;

public sealed record ProductCursor(
    string? ReferenceAfter = null,
    int BatchSize = 500);
