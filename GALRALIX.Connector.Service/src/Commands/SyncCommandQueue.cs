using System.Threading.Channels;

namespace GALRALIX.Connector.Service.Commands;

/// <summary>
/// In-memory queue: a command's key stays taken from TryEnqueue until Complete, so an equivalent
/// command is refused while the first one waits or runs.
/// </summary>
public sealed class SyncCommandQueue : ISyncCommandQueue
{
    private readonly Channel<SyncCommand> _channel = Channel.CreateUnbounded<SyncCommand>(new UnboundedChannelOptions { SingleReader = true });
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);
    private int _queued;

    public int QueuedCount => Volatile.Read(ref _queued);

    public bool TryEnqueue(SyncCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_active)
        {
            if (!_active.Add(command.Key)) return false;
            Interlocked.Increment(ref _queued);
            _channel.Writer.TryWrite(command);
            return true;
        }
    }

    public async ValueTask<SyncCommand> DequeueAsync(CancellationToken ct)
    {
        var command = await _channel.Reader.ReadAsync(ct);
        Interlocked.Decrement(ref _queued);
        return command;
    }

    public void Complete(SyncCommand command)
    {
        lock (_active) _active.Remove(command.Key);
    }
}
