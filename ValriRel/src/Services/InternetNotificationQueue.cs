/*
 * Shows notices one at a time. Enqueue adds notices and starts a single Drain task when none is
 * running. Drain asks claim about each id, shows the claimed notices and pauses for the interval,
 * 12 seconds by default, between them. An exception from claim or show discards the whole queue,
 * and Dispose drops pending notices and cancels the pause.
 */
using ValriRel.History;

namespace ValriRel.Services;

/// <summary>Muestra los avisos uno tras otro, con una pausa entre ellos, sin abrir varios globos al mismo tiempo.</summary>
internal sealed class InternetNotificationQueue(Func<long, Task<bool>> claim, Func<InternetNotice, Task> show,
    TimeSpan? interval = null) : IDisposable
{
    private readonly object _gate = new();
    private readonly Queue<InternetNotice> _pending = new();
    /// <summary>
    /// Holds the ids that are waiting or being shown, which blocks duplicates and caps tracked
    /// notices at 64.
    /// </summary>
    private readonly HashSet<long> _queued = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly TimeSpan _interval = interval ?? TimeSpan.FromSeconds(12);
    private Task _worker = Task.CompletedTask;
    private bool _running, _disposed;

    /// <summary>Completa cuando la cola vigente termina. Las colas nuevas crean su propia tarea de trabajo.</summary>
    internal Task WhenIdle { get { lock (_gate) return _worker; } }

    internal void Enqueue(IEnumerable<InternetNotice> notices)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Ids of zero or less are skipped, and once 64 ids are tracked the rest are dropped,
            // so 70 new notices queue only 64.
            foreach (var notice in notices)
                if (notice.Id > 0 && _queued.Count < 64 && _queued.Add(notice.Id))
                    _pending.Enqueue(notice);
            if (!_running && _pending.Count > 0)
            {
                _running = true;
                _worker = Task.Run(Drain);
            }
        }
    }

    private async Task Drain()
    {
        while (true)
        {
            InternetNotice notice;
            lock (_gate)
            {
                // _running is cleared under the same lock, so a concurrent Enqueue sees it false
                // and starts a new worker.
                if (_disposed || _pending.Count == 0) { _running = false; return; }
                notice = _pending.Dequeue();
            }
            bool failed = false;
            try
            {
                // A notice that is not claimed is skipped with no pause.
                if (await claim(notice.Id).ConfigureAwait(false) && !_stop.IsCancellationRequested)
                {
                    await show(notice).ConfigureAwait(false);
                    // If Dispose cancels this pause, the loop ends through the
                    // OperationCanceledException catch.
                    await Task.Delay(_interval, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { failed = true; }
            finally
            {
                lock (_gate)
                {
                    _queued.Remove(notice.Id);
                    if (failed) { _pending.Clear(); _queued.Clear(); _running = false; }
                }
            }
            if (failed) return;
        }
        lock (_gate) { _pending.Clear(); _queued.Clear(); _running = false; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending.Clear();
            _queued.Clear();
            _stop.Cancel();
        }
    }
}
