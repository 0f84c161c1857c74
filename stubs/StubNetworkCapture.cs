// Stand-in for the ETW kernel capture (NetworkCapture over TraceEvent), which needs Windows and administrator rights.
// It keeps the callback that CaptureManager hands it, so that a test delivers traffic through it, and reports the
// lost events and the failure that the test sets.
using ValriRel.Collector;

namespace ValriRel.Stubs;

internal sealed class StubNetworkCapture(Action<ProcessIdentity?, DateTimeOffset, long, bool, bool> receive) : INetworkCapture
{
    public Action<ProcessIdentity?, DateTimeOffset, long, bool, bool> Receive { get; } = receive;
    public long LostEvents { get; set; }
    public Exception? Failure { get; set; }
    public bool Disposed { get; private set; }

    public void Dispose() => Disposed = true;
}
