using GALRALIX.Connector.Domain.Sync;

namespace GALRALIX.Connector.Service.Commands;

/// <summary>
/// A request to run ProductScanService once. Two commands with the same mode and reference are
/// equivalent, whatever their ids.
/// </summary>
public sealed record SyncCommand(Guid Id, SyncMode Mode, string? Reference, DateTimeOffset RequestedAt)
{
    public static SyncCommand Create(SyncMode mode, string? reference)
        => new(Guid.NewGuid(), mode, string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(), DateTimeOffset.UtcNow);

    // References are compared ignoring case, as the PHC lookups do.
    public string Key => $"{Mode}:{Reference?.ToUpperInvariant()}";
}
