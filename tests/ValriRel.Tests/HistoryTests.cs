/*
 * Tests HistoryStore over a SQLite file in a temporary folder, together with the in-memory
 * HourlyTraffic aggregator. Save writes a batch under a session id, and Read and
 * ConsultarResumenPorAplicacion query one user's hourly rows or per-application totals for a
 * range. The internet-use calls record a first use per user and application and let a notice be
 * claimed once. Other tests cover batch validation, refusal of a newer schema and the integrity
 * check.
 */
using Microsoft.Data.Sqlite;
using ValriRel.History;

namespace ValriRel.Tests;

public class HistoryTests : IDisposable
{
    /// <summary>
    /// Seconds in an hour; every hour value here is a Unix time that is a multiple of it.
    /// </summary>
    private const long H = 3600;
    private readonly TempFolder _folder = new();
    private readonly HistoryStore _store;

    public HistoryTests() => _store = new HistoryStore(_folder.File("history.db"));

    public void Dispose()
    {
        _store.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// Reading 10 H to 12 H leaves out the 12 H row and all of u2's data, and lists hours newest
    /// first. The summary adds A's 100 + 1000 = 1100 bytes down and 10 up, and B's 500 down.
    /// </summary>
    [Fact]
    public void SavedTrafficComesBackPerHourAndPerApplication()
    {
        _store.Save("s1", DateTimeOffset.UnixEpoch,
        [
            new("u1", @"C:\A\a.exe", "A", 10 * H, 100, 10),
            new("u1", @"C:\B\b.exe", "B", 10 * H, 500, 0),
            new("u1", @"C:\A\a.exe", "A", 11 * H, 1000, 0),
            new("u1", @"C:\A\a.exe", "A", 12 * H, 7, 7),
            new("u2", @"C:\B\b.exe", "B", 10 * H, 9000, 0)
        ]);

        var rows = _store.Read("u1", 10 * H, 12 * H);
        Assert.Equal([11 * H, 10 * H, 10 * H], rows.Select(r => r.HourUtc));
        Assert.Equal(new HistoryRow(10 * H, "B", @"C:\B\b.exe", 500, 0), rows[1]);

        var summary = _store.ConsultarResumenPorAplicacion("u1", 10 * H, 12 * H);
        Assert.Equal(
            [new ResumenAplicacion("A", @"C:\A\a.exe", 1100, 10), new ResumenAplicacion("B", @"C:\B\b.exe", 500, 0)],
            summary);
    }

    /// <summary>
    /// Saving session s1 a second time replaces its earlier values instead of adding to them (150,
    /// not 250), while s2 adds on top: 150 + 100 = 250 down and 10 + 10 = 20 up.
    /// </summary>
    [Fact]
    public void SavingTheSameSessionAgainDoesNotDoubleIt()
    {
        TrafficRecord[] first = [new("u1", @"C:\A\a.exe", "A", 10 * H, 100, 10)];
        _store.Save("s1", DateTimeOffset.UnixEpoch, first);
        _store.Save("s1", DateTimeOffset.UnixEpoch, [first[0] with { DownloadBytes = 150 }]);
        _store.Save("s2", DateTimeOffset.UnixEpoch, first);

        var total = Assert.Single(_store.ConsultarResumenPorAplicacion("u1", 0, 100 * H));
        Assert.Equal(250, total.BytesDescargados);
        Assert.Equal(20, total.BytesSubidos);
    }

    /// <summary>
    /// Each case breaks one rule: an hour that is not a multiple of 3600, negative download or
    /// upload bytes, or a blank path. The whole batch is refused, including its valid first row.
    /// </summary>
    [Theory]
    [InlineData(10 * H + 1, 1, 1, @"C:\a.exe")]
    [InlineData(10 * H, -1, 1, @"C:\a.exe")]
    [InlineData(10 * H, 1, -1, @"C:\a.exe")]
    [InlineData(10 * H, 1, 1, " ")]
    public void InvalidRowsAreRefusedAndNothingOfTheBatchIsSaved(long hour, long down, long up, string path)
    {
        Assert.Throws<InvalidDataException>(() => _store.Save("s1", DateTimeOffset.UnixEpoch,
            [new("u1", @"C:\ok.exe", "ok", 10 * H, 5, 5), new("u1", path, "x", hour, down, up)]));
        Assert.Empty(_store.Read("u1", 0, 100 * H));
    }

    /// <summary>
    /// With pooling off, closing this connection releases the file before HistoryStore opens it and
    /// finds user_version 3.
    /// </summary>
    [Fact]
    public void DatabaseOfNewerVersionIsRefused()
    {
        var path = _folder.File("newer.db");
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version=3";
            command.ExecuteNonQuery();
        }
        Assert.Throws<InvalidDataException>(() => new HistoryStore(path));
    }

    /// <summary>
    /// The path is compared without case for each user, so u1's second a.exe entry is ignored and
    /// the first-seen time of 200 is kept. Pending uses come back oldest first. A claim made with
    /// another user's identity fails, and a claim succeeds only once. An empty application name is
    /// refused.
    /// </summary>
    [Fact]
    public void FirstInternetUseIsKeptOncePerUserAndApplicationAndClaimedOnce()
    {
        _store.RecordInternetUses(
        [
            new("u1", @"C:\A\a.exe", "A", 200),
            new("u1", @"C:\a\A.EXE", "A", 100),
            new("u1", @"C:\B\b.exe", "B", 150),
            new("u2", @"C:\A\a.exe", "A", 50)
        ]);

        var pending = _store.ReadPendingInternetUses("u1");
        Assert.Equal([(@"C:\B\b.exe", 150L), (@"C:\A\a.exe", 200L)], pending.Select(n => (n.AppPath, n.FirstSeenUtc)));
        Assert.False(_store.ClaimInternetNotice("u2", pending[0].Id));
        Assert.True(_store.ClaimInternetNotice("u1", pending[0].Id));
        Assert.False(_store.ClaimInternetNotice("u1", pending[0].Id));
        Assert.Equal(@"C:\A\a.exe", Assert.Single(_store.ReadPendingInternetUses("u1")).AppPath);
        Assert.Throws<InvalidDataException>(() => _store.RecordInternetUses([new("u1", @"C:\c.exe", "", 1)]));
    }

    [Fact]
    public void IntegrityCheckOfSoundFile() => Assert.Equal("ok", _store.IntegrityCheck());

    /// <summary>
    /// 10 H + 59 s and the time 30 minutes later fall in the same hour, so A's download and upload
    /// merge under the first casing of the path, while an hour later starts a new record. Adding 0
    /// bytes changes nothing, and a negative count throws.
    /// </summary>
    [Fact]
    public void HourlyTrafficSumsPerHourPathAndDirection()
    {
        var traffic = new HourlyTraffic();
        var time = DateTimeOffset.FromUnixTimeSeconds(10 * H + 59);
        traffic.Add("u1", @"C:\A\a.exe", "A", time, 100, true);
        traffic.Add("u1", @"C:\a\A.EXE", "A", time.AddMinutes(30), 40, false);
        traffic.Add("u1", @"C:\A\a.exe", "A", time.AddHours(1), 7, true);
        traffic.Add("u1", @"C:\A\a.exe", "A", time, 0, true);
        Assert.Throws<ArgumentOutOfRangeException>(() => traffic.Add("u1", @"C:\A\a.exe", "A", time, -1, true));

        // The records are sorted by hour before indexing them. ForgetBefore(11 H) then drops the
        // 10 H record and keeps the one at 11 H.
        var rows = traffic.Snapshot().OrderBy(r => r.HourUtc).ToArray();
        Assert.Equal(new TrafficRecord("u1", @"C:\A\a.exe", "A", 10 * H, 100, 40), rows[0]);
        Assert.Equal(new TrafficRecord("u1", @"C:\A\a.exe", "A", 11 * H, 7, 0), rows[1]);

        traffic.ForgetBefore(11 * H);
        Assert.Equal(11 * H, Assert.Single(traffic.Snapshot()).HourUtc);
    }
}
