namespace GALRALIX.Connector.Application.Models;

/// <summary>Stored under "catalog.read.state" by the scheduled catalogue read.</summary>
public sealed record CatalogReadState(
    string Status,
    DateTimeOffset? LastStartedAt,
    DateTimeOffset? LastFinishedAt,
    DateTimeOffset? NextRunAt,
    int Products,
    int Variants,
    int Blocking,
    string? LastError);
