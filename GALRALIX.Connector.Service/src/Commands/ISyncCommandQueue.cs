namespace GALRALIX.Connector.Service.Commands;

public interface ISyncCommandQueue
{
    /// <summary>Commands waiting to run; the one running is not counted.</summary>
    int QueuedCount { get; }

    /// <summary>False when an equivalent command is already queued or running.</summary>
    bool TryEnqueue(SyncCommand command);

    ValueTask<SyncCommand> DequeueAsync(CancellationToken ct);

    /// <summary>Ends the run of a dequeued command, so an equivalent one may be queued again.</summary>
    void Complete(SyncCommand command);
}
