/*
 * Exercises the per-application traffic collector end to end. CaptureManager is built over a
 * temporary history database with a factory that returns StubNetworkCapture objects, so each test
 * drives traffic by calling the Receive callback the manager handed over, then calls Flush and
 * reads the outcome back through Reply with text commands such as "historial-resumen", "history",
 * "poll" and "claim-notification". Connect and Disconnect, keyed by user identity, decide whether
 * a capture exists at all. Further tests cover InternetAddress classification, the rotating
 * CollectorDiagnostics log, and CollectorRequests.Answer, which also routes "firewall-list" to a
 * FirewallManager over InMemoryFirewallBackend.
 */
using System.Net;
using System.Text.Json;
using ValriRel.Collector;
using ValriRel.Firewall;
using ValriRel.History;
using ValriRel.Stubs;

namespace ValriRel.Tests;

public class CollectorTests : IDisposable
{
    /// <summary>
    /// Two user identities: traffic tagged with Other must never show up in User's history, and
    /// Other is only ever connected in the connection-counting test.
    /// </summary>
    private const string User = "S-1-5-21-1", Other = "S-1-5-21-2";
    private static readonly ProcessIdentity Browser = new(User, @"C:\Apps\browser.exe", "Navegador");
    /// <summary>
    /// Holds the database and the diagnostics log, so each test instance starts with empty files.
    /// </summary>
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Every capture the factory creates is appended here, so a test can check how many were
    /// started and reach each one's Receive callback, Failure and Disposed flag.
    /// </summary>
    private readonly List<StubNetworkCapture> _captures = [];
    private readonly CaptureManager _manager;

    /// <summary>
    /// CaptureManager calls this factory with its own receive callback whenever it starts a
    /// capture, and the returned object is what it later disposes.
    /// </summary>
    public CollectorTests() =>
        _manager = new CaptureManager(_folder.File("history.db"), receive =>
        {
            var capture = new StubNetworkCapture(receive);
            _captures.Add(capture);
            return capture;
        });

    public void Dispose()
    {
        // The manager is disposed before the folder so that anything it holds open in the folder
        // is released before the folder is removed.
        _manager.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// The range runs from 3600 seconds before TrafficRecord.Hour of now to one hour after now, so
    /// records stamped with the current time always fall inside it.
    /// </summary>
    private static CollectorRequest Range(string command) =>
        new(command, TrafficRecord.Hour(DateTimeOffset.UtcNow) - 3600, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600);

    /// <summary>
    /// Following the two calls below, the fourth argument marks direction: 1000 bytes with true
    /// come back as download and 200 with false as upload, merged into one summary entry and one
    /// history row for the browser.
    /// </summary>
    [Fact]
    public async Task ConnectedUsersTrafficIsSavedAndComesBack()
    {
        await _manager.Connect(User);
        // The first Connect starts exactly one capture, and its callback is the only way traffic
        // reaches the manager.
        var receive = Assert.Single(_captures).Receive;
        receive(Browser, DateTimeOffset.UtcNow, 1000, true, false);
        receive(Browser, DateTimeOffset.UtcNow, 200, false, false);
        // Flush moves what was received into the history store; the replies below read from the
        // store and would otherwise see nothing.
        _manager.Flush();

        var summary = _manager.Reply(User, Range("historial-resumen"));
        Assert.True(summary.Recording);
        Assert.Equal("Guardando tráfico por aplicación · cada 5 segundos", summary.Status);
        Assert.Equal([new ResumenAplicacion("Navegador", Browser.Path, 1000, 200)], summary.ResumenAplicaciones!);
        var row = Assert.Single(_manager.Reply(User, Range("history")).Rows!);
        Assert.Equal((1000L, 200L), (row.DownloadBytes, row.UploadBytes));
    }

    /// <summary>
    /// Three events are dropped for different reasons: one stamped five minutes before the
    /// connection, one from a user who is not connected, and one with a null identity, which is not
    /// stored but counted once in UnattributedEvents and turns the status into a warning.
    /// </summary>
    [Fact]
    public async Task TrafficOutsideConnectedTimeOrOfAnotherUserIsNotKeptAndUnknownIsUnattributed()
    {
        await _manager.Connect(User);
        var receive = _captures[0].Receive;
        receive(Browser, DateTimeOffset.UtcNow.AddMinutes(-5), 1000, true, false);
        receive(Browser with { UserSid = Other }, DateTimeOffset.UtcNow, 1000, true, false);
        receive(null, DateTimeOffset.UtcNow, 1000, true, false);
        _manager.Flush();

        var reply = _manager.Reply(User, Range("historial-resumen"));
        Assert.Empty(reply.ResumenAplicaciones!);
        Assert.Equal(1, reply.UnattributedEvents);
        Assert.EndsWith("Hay tráfico sin registrar o sin identificar", reply.Status);
        // Other never connected, so even the event carrying its identity left nothing for it.
        Assert.Empty(_manager.Reply(Other, Range("historial-resumen")).ResumenAplicaciones!);
    }

    /// <summary>
    /// Only the event with the fifth argument set produces a notice; local.exe's event does not. A
    /// notice is claimable once: the second claim returns false and the next poll no longer lists
    /// it.
    /// </summary>
    [Fact]
    public async Task InternetTrafficGivesANoticeThatIsClaimedOnce()
    {
        await _manager.Connect(User);
        _captures[0].Receive(Browser, DateTimeOffset.UtcNow, 10, false, true);
        _captures[0].Receive(Browser with { Path = @"C:\Apps\local.exe" }, DateTimeOffset.UtcNow, 10, false, false);
        _manager.Flush();

        var notice = Assert.Single(_manager.Reply(User, new("poll")).Notices!);
        Assert.Equal((Browser.Path, "Navegador"), (notice.AppPath, notice.Application));
        Assert.True(_manager.Reply(User, new("claim-notification", NotificationId: notice.Id)).NoticeClaimed);
        Assert.False(_manager.Reply(User, new("claim-notification", NotificationId: notice.Id)).NoticeClaimed);
        Assert.Empty(_manager.Reply(User, new("poll")).Notices!);
    }

    /// <summary>
    /// Refused intervals: a negative start, an empty span where start equals end, a span of
    /// 31,622,401 seconds (one more than 366 × 86,400) and an end before the start. Both commands
    /// share the status text, but only "historial-resumen" sets the HISTORY_RANGE code; "history"
    /// leaves ErrorCode null.
    /// </summary>
    [Theory]
    [InlineData("historial-resumen", -1, 10, "HISTORY_RANGE")]
    [InlineData("historial-resumen", 10, 10, "HISTORY_RANGE")]
    [InlineData("historial-resumen", 0, 31_622_401, "HISTORY_RANGE")]
    [InlineData("history", 10, 5, null)]
    public void InvalidIntervalIsRefused(string command, long from, long to, string? code)
    {
        var reply = _manager.Reply(User, new(command, from, to));
        Assert.Equal("El intervalo del historial no es válido.", reply.Status);
        Assert.Equal(code, reply.ErrorCode);
    }

    /// <summary>
    /// Connections are counted, not users: User connects twice and Other once, so the capture
    /// survives two disconnects and is disposed only on the third, and all five calls share a
    /// single capture.
    /// </summary>
    [Fact]
    public async Task CaptureStopsWhenTheLastClientDisconnects()
    {
        await _manager.Connect(User);
        await _manager.Connect(User);
        await _manager.Connect(Other);
        await _manager.Disconnect(User);
        await _manager.Disconnect(Other);
        Assert.False(_captures[0].Disposed);
        await _manager.Disconnect(User);
        Assert.True(Assert.Single(_captures).Disposed);
        Assert.Equal("Medición por aplicación no disponible", _manager.Reply(User, new("poll")).Status);
    }

    /// <summary>
    /// Two failure paths: a factory that throws leaves Recording false with the exception message
    /// after a fixed prefix, and a Failure set on a running capture is reported on the next poll
    /// with a different prefix.
    /// </summary>
    [Fact]
    public async Task CaptureThatCannotStartOrFailsPutsItsReasonInTheStatus()
    {
        // This manager uses its own database file and is disposed at the end of the block, so it
        // never shares storage with _manager.
        using (var failing = new CaptureManager(_folder.File("other.db"), _ => throw new UnauthorizedAccessException("Hace falta ser administrador.")))
        {
            await failing.Connect(User);
            var reply = failing.Reply(User, new("poll"));
            Assert.False(reply.Recording);
            Assert.Equal("No se puede iniciar la medición por aplicación: Hace falta ser administrador.", reply.Status);
        }

        await _manager.Connect(User);
        _captures[0].Failure = new InvalidOperationException("Sesión detenida.");
        Assert.Equal("La medición se ha interrumpido: Sesión detenida.", _manager.Reply(User, new("poll")).Status);
    }

    [Theory]
    [InlineData("8.8.8.8", true)]
    [InlineData("172.32.0.1", true)]
    [InlineData("192.0.0.9", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("192.0.0.8", false)]
    [InlineData("198.18.0.1", false)]
    [InlineData("203.0.113.5", false)]
    [InlineData("2606:4700::1111", true)]
    [InlineData("::ffff:8.8.8.8", true)]
    [InlineData("64:ff9b::808:808", true)]
    [InlineData("2001:1::2", true)]
    [InlineData("2001:3::1", true)]
    [InlineData("2001:4:112::1", true)]
    [InlineData("2001:20::1", true)]
    [InlineData("2001:200::1", true)]
    [InlineData("::1", false)]
    [InlineData("fe80::1", false)]
    [InlineData("fc00::1", false)]
    [InlineData("ff02::1", false)]
    [InlineData("::ffff:10.0.0.1", false)]
    [InlineData("64:ff9b::a00:1", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("2001::1", false)]
    [InlineData("2001:1::4", false)]
    [InlineData("2001:10::1", false)]
    [InlineData("2002::1", false)]
    [InlineData("3fff::1", false)]
    public void InternetAddressIsInternetOnlyForGloballyReachableAddresses(string address, bool expected) =>
        Assert.Equal(expected, InternetAddress.IsInternet(IPAddress.Parse(address)));

    /// <summary>
    /// Each write is one JSON line carrying Code, ExceptionType and Message. An immediate repeat of
    /// the same code and exception is skipped, while the same exception under another code is
    /// written, which is why three writes yield two lines.
    /// </summary>
    [Fact]
    public void DiagnosticsWriteOneJsonLinePerErrorSkipRepeatsAndRotate()
    {
        var diagnostics = new CollectorDiagnostics(_folder.Path);
        var log = _folder.File("collector.log");
        diagnostics.Write("FLUSH", new IOException("Disco lleno."));
        diagnostics.Write("FLUSH", new IOException("Disco lleno."));
        diagnostics.Write("PIPE_CLIENT", new IOException("Disco lleno."));
        var lines = File.ReadAllLines(log);
        Assert.Equal(2, lines.Length);
        using (var json = JsonDocument.Parse(lines[0]))
        {
            Assert.Equal("FLUSH", json.RootElement.GetProperty("Code").GetString());
            Assert.Equal("System.IO.IOException", json.RootElement.GetProperty("ExceptionType").GetString());
            Assert.Equal("Disco lleno.", json.RootElement.GetProperty("Message").GetString());
        }

        // The log is filled to exactly 256 KiB of non-JSON text; the next write moves the whole
        // file to collector.previous.log unchanged (its size still matches) and starts a new log
        // holding only the new line.
        File.WriteAllText(log, new string('x', 256 * 1024));
        diagnostics.Write("START", new InvalidOperationException("Otra."));
        Assert.Equal(256 * 1024, new FileInfo(_folder.File("collector.previous.log")).Length);
        Assert.Contains("\"START\"", Assert.Single(File.ReadAllLines(log)));
    }

    /// <summary>
    /// Answer picks the service for each command: "subscribe" connects the user and starts a
    /// capture, "firewall-list" fills only the firewall fields, and a history command fills only
    /// the history fields.
    /// </summary>
    [Fact]
    public async Task ServiceAnswersSubscribeFirewallListAndHistory()
    {
        var firewall = new InMemoryFirewallBackend();
        var blocker = new FirewallManager(firewall);
        blocker.Block(@"C:\Juegos\juego.exe");
        var diagnostics = new CollectorDiagnostics(_folder.Path);

        var subscribed = await CollectorRequests.Answer(_manager, blocker, diagnostics, User, new("subscribe"));
        Assert.True(subscribed.Recording);
        Assert.Single(_captures);

        var listed = await CollectorRequests.Answer(_manager, blocker, diagnostics, User, new("firewall-list"));
        var entry = Assert.Single(listed.FirewallPrograms!);
        Assert.Equal((@"C:\Juegos\juego.exe", "Bloqueado: Internet y red local.", true), (entry.AppPath, entry.Status, entry.Complete));
        Assert.Equal(blocker.List().Status, listed.FirewallStatus);

        // A null policy from the backend makes listing fail; Answer then returns no program list,
        // a status beginning with the failure text, and a FIREWALL_LIST entry in the diagnostics
        // log rather than an exception.
        firewall.Policy = null!;
        var failed = await CollectorRequests.Answer(_manager, blocker, diagnostics, User, new("firewall-list"));
        Assert.Null(failed.FirewallPrograms);
        Assert.StartsWith("No se pueden consultar los bloqueos", failed.FirewallStatus);
        Assert.Contains("FIREWALL_LIST", File.ReadAllText(_folder.File("collector.log")));

        var history = await CollectorRequests.Answer(_manager, blocker, diagnostics, User, Range("historial-resumen"));
        Assert.NotNull(history.ResumenAplicaciones);
        Assert.Null(history.FirewallPrograms);
    }
}
