/*
 * Accumulates download and upload byte totals in one record per user, path and hour bucket; Add
 * merges samples, Snapshot copies the totals into an array, and ForgetBefore drops buckets before
 * a cutoff hour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValriRel.History;

/// <summary>Sums byte samples per hour.  Path or account changes split rows.</summary>
public sealed class HourlyTraffic
{
    private readonly Dictionary<(string User, string Path, long Hour), TrafficRecord> _rows = new();

    public void Add(string user, string path, string name, DateTimeOffset time, long bytes, bool received)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        if (bytes == 0) return;
        var hour = TrafficRecord.Hour(time);
        var key = (user, path.ToUpperInvariant(), hour);
        _rows.TryGetValue(key, out var current);
        // The first sample fixes a bucket's path casing and name; later ones only add bytes.
        current ??= new TrafficRecord(user, path, name, hour, 0, 0);
        // checked makes overflow throw instead of wrapping.
        _rows[key] = current with
        {
            DownloadBytes = checked(current.DownloadBytes + (received ? bytes : 0)),
            UploadBytes = checked(current.UploadBytes + (received ? 0 : bytes))
        };
    }

    public TrafficRecord[] Snapshot() => _rows.Values.ToArray();
    public void ForgetBefore(long hour)
    {
        foreach (var k in _rows.Keys.Where(k => k.Hour < hour).ToArray()) _rows.Remove(k);
    }
}
