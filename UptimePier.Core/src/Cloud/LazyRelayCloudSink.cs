using Serilog;
using SOLMEVIO.Tools.RelayClient;

namespace UptimePier.Core.Cloud;

/// <summary>
/// A <see cref="ICloudSink"/> whose <see cref="RelayCloudSink"/> is created on the
/// first <see cref="TryEnqueue"/> instead of eagerly at construction.
///
/// The outbox under the data root is therefore only created by the process that
/// actually enqueues. Enqueueing stays best-effort: an outbox that cannot be
/// opened loses the event and nothing else.
/// </summary>
public sealed class LazyRelayCloudSink : ICloudSink
{
    private readonly string _dataRoot;
    private readonly Func<string?> _token;
    private readonly object _gate = new();
    private RelayCloudSink? _inner;
    private bool _disposed;

    public LazyRelayCloudSink(string dataRoot, Func<string?> token)
    {
        _dataRoot = dataRoot;
        _token = token;
    }

    public bool TryEnqueue(string type, byte[] body, Guid? messageId = null)
    {
        RelayCloudSink inner;
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            try
            {
                // Construction runs under the lock so two first enqueues cannot open the same
                // relay.db twice. A failed attempt leaves _inner null, so the next enqueue tries
                // again.
                _inner ??= new RelayCloudSink(_dataRoot, _token!);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any construction fault keeps the caller's guarantee: an outbox
                // that cannot be opened loses the event, never the probe cycle.
                Log.Warning("The cloud outbox could not be opened ({Type})", ex.GetType().Name);
                return false;
            }

            inner = _inner;
        }

        // The enqueue itself runs outside the lock so a slow outbox write does not serialise other
        // callers.
        return inner.TryEnqueue(type, body, messageId);
    }

    public async ValueTask DisposeAsync()
    {
        RelayCloudSink? inner;
        lock (_gate)
        {
            // Setting _disposed first makes any later TryEnqueue return false instead of
            // re-creating a sink after shutdown.
            _disposed = true;
            inner = _inner;
            // Clearing _inner under the lock hands ownership to this call, so the sink is disposed
            // exactly once.
            _inner = null;
        }

        if (inner is not null)
        {
            await inner.DisposeAsync().ConfigureAwait(false);
        }
    }
}
