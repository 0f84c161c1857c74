/*
 * Keeps one named-pipe connection to a local history service and exchanges one JSON request and
 * response per line. Request serialises callers with a semaphore and connects lazily. Before the
 * first real request it runs the server check and a "subscribe" exchange. Any failure drops the
 * connection, so the next call reconnects. A background loop sends "poll" every 3 s, and each
 * outcome, including error text, lands in Latest and raises Changed.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using ValriRel.History;
using TokenLevel = System.Security.Principal.TokenImpersonationLevel;

namespace ValriRel.Services;

internal sealed class TrafficHistoryClient : IDisposable
{
    public CollectorResponse Latest { get; private set; } =
        new("Conectando el historial por aplicación…", false, 0, 0, null, false);

    public bool Connected { get; private set; }

    /// <summary>
    /// Raised on whichever thread completed the request. Because of the polling loop and
    /// ConfigureAwait(false), this can be a thread-pool thread.
    /// </summary>
    public event Action<CollectorResponse>? Changed;

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _request = new(1);
    private readonly Task _loop;
    private readonly string _pipeName;
    private readonly Action<NamedPipeClientStream> _validateServer;
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public TrafficHistoryClient()
        : this(CollectorProtocol.PipeName, CollectorServiceIdentity.Validate, true)
    {
    }

    internal TrafficHistoryClient(
        string pipeName,
        Action<NamedPipeClientStream> validateServer,
        bool polling)
    {
        _pipeName = pipeName;
        _validateServer = validateServer;
        // The internal constructor lets callers swap the pipe name and server check and turn the
        // loop off. With the loop off, only explicit Request calls reach the service.
        _loop = polling ? Task.Run(Poll) : Task.CompletedTask;
    }

    private void Update(CollectorResponse result)
    {
        Latest = result;
        Changed?.Invoke(result);
    }

    private async Task Poll()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Request has already published any failure through Update, so the loop swallows
                // the expected kinds and retries after the delay. Cancellation during shutdown
                // ends the loop.
                await Request(new CollectorRequest("poll")).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error) when (error is IOException or TimeoutException
                or UnauthorizedAccessException or JsonException or OperationCanceledException)
            {
            }

            try { await Task.Delay(3000, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task<CollectorResponse> Request(CollectorRequest request)
    {
        await _request.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // One token covers connecting, subscribing and the request itself. "firewall-list"
            // gets 30 s and everything else 8 s, and disposal cancels either one early.
            timeout.CancelAfter(TimeSpan.FromSeconds(request.Command == "firewall-list"
                ? 30
                : 8));
            if (_pipe == null)
            {
                // The Identification level lets the service learn who the client is without being
                // able to impersonate it.
                _pipe = new NamedPipeClientStream(".", _pipeName,
                    PipeAccessRights.ReadWrite, PipeOptions.Asynchronous,
                    TokenLevel.Identification, HandleInheritability.None);
                await _pipe.ConnectAsync(2500, timeout.Token).ConfigureAwait(false);
                _validateServer(_pipe);
                // The reader and writer leave the pipe open, so Disconnect disposes all three
                // separately. The writer omits a byte-order mark and flushes each line
                // immediately.
                _reader = new StreamReader(_pipe, System.Text.Encoding.UTF8,
                    false, 4096, true);
                _writer = new StreamWriter(_pipe, new System.Text.UTF8Encoding(false), 4096, true)
                {
                    AutoFlush = true
                };
                await Exchange(new CollectorRequest("subscribe"), timeout.Token).ConfigureAwait(false);
            }
            var result = await Exchange(request, timeout.Token).ConfigureAwait(false);
            Connected = true;
            Update(result);
            return result;
        }
        catch (Exception error)
        {
            // Any failure discards the connection, including a service-reported error code. The
            // error text is published unless shutdown is under way, and the exception still
            // reaches the caller.
            Disconnect();
            if (!_stop.IsCancellationRequested)
                Update(new CollectorResponse(DescribeError(error), false, 0, 0, null, false));
            throw;
        }
        finally { _request.Release(); }
    }

    private async Task<CollectorResponse> Exchange(CollectorRequest request, CancellationToken token)
    {
        await _writer!.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), token).ConfigureAwait(false);
        // A null line means the service closed its end. The resulting exception passes through
        // Request's catch and forces a reconnect.
        var line = await _reader!.ReadLineAsync(token).ConfigureAwait(false)
            ?? throw new IOException("El servicio ha cerrado la conexión.");
        var response = JsonSerializer.Deserialize<CollectorResponse>(line)
            ?? throw new IOException("Respuesta inválida del historial.");
        // A response carrying an error code becomes an IOException, so it takes the same failure
        // path as transport errors.
        if (response.ErrorCode != null)
            throw new IOException($"{response.Status} [Código: {response.ErrorCode}]");
        return response;
    }

    internal static string DescribeError(Exception error) =>
        error switch
        {
            TimeoutException or OperationCanceledException =>
                $"El servicio de historial no responde. {CollectorServiceIdentity.DescribeState()}",
            UnauthorizedAccessException => $"Windows ha denegado el acceso al servicio de historial. {error.Message}",
            JsonException => "El servicio ha enviado una respuesta no válida. Actualiza ¡ValriRel! y su servicio con el mismo instalador.",
            _ => $"No se puede consultar el historial: {error.Message}"
        };

    private void Disconnect()
    {
        Connected = false;
        var writer = _writer; var reader = _reader; var pipe = _pipe;
        // The fields are cleared before disposal, so the next Request sees _pipe as null and
        // reconnects.
        _writer = null; _reader = null; _pipe = null;
        Close(writer); Close(reader); Close(pipe);
    }

    private static void Close(IDisposable? value)
    {
        try { value?.Dispose(); } catch (Exception error)
        when (error is IOException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // A cancelled token doubles as the disposed flag, so repeated calls do nothing.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _loop.GetAwaiter().GetResult();
        // Taking the semaphore ensures no Request is mid-exchange when the streams are closed.
        _request.Wait();
        try { Disconnect(); } finally { _request.Release(); }
    }
}
