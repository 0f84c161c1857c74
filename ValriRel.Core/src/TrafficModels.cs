/*
 * Turns successive cumulative adapter byte counters into per-second download and upload rates, and
 * keeps a bounded recent history of those rates. It also formats rates and totals with Spanish
 * number formatting, and picks a chart ceiling. TrafficAccumulator.Add compares each reading with
 * the one before it and returns a sample. Those samples are meant to go into TrafficHistory, whose
 * snapshot TrafficScale.Ceiling can scan. Ceiling uses a valid manual value, a fixed option, or a
 * rounded peak of recent valid samples.
 */
using System.Globalization;

namespace ValriRel.Core;

public readonly record struct CounterReading(
    string AdapterId,
    long Received,
    long Sent,
    double MonotonicSeconds,
    DateTimeOffset Time);

public readonly record struct TrafficSample(
    DateTimeOffset Time,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    bool IsValid);

public sealed class TrafficAccumulator
{
    private CounterReading? _previous;

    public long DownloadedBytes { get; private set; }
    public long UploadedBytes { get; private set; }
    public double PeakDownload { get; private set; }
    public double PeakUpload { get; private set; }

    /// <summary>
    /// The reading becomes the stored baseline before any check, so even a rejected reading is what
    /// the next call is measured against. A first reading, or one from a different adapter, yields
    /// an invalid zero sample.
    /// </summary>
    public TrafficSample Add(CounterReading current)
    {
        var previous = _previous;
        _previous = current;
        if (previous is null || previous.Value.AdapterId != current.AdapterId)
            return new TrafficSample(current.Time, 0, 0, false);

        var seconds = current.MonotonicSeconds - previous.Value.MonotonicSeconds;
        // A clock that did not advance, a gap over 5 seconds, or a counter that went backwards
        // yields an invalid sample and leaves totals and peaks untouched.
        if (seconds <= 0 || seconds > 5 ||
            current.Received < previous.Value.Received ||
            current.Sent < previous.Value.Sent)
        {
            return new TrafficSample(current.Time, 0, 0, false);
        }

        var received = current.Received - previous.Value.Received;
        var sent = current.Sent - previous.Value.Sent;
        // For example, 3,000,000 bytes received over 2 seconds gives 1,500,000 B/s.
        var download = received / seconds;
        var upload = sent / seconds;
        DownloadedBytes += received;
        UploadedBytes += sent;
        PeakDownload = Math.Max(PeakDownload, download);
        PeakUpload = Math.Max(PeakUpload, upload);
        return new TrafficSample(current.Time, download, upload, true);
    }

    /// <summary>
    /// Only the baseline is dropped, and totals and peaks stay, so the next reading produces an
    /// invalid sample.
    /// </summary>
    public void BreakContinuity() => _previous = null;

    public void Reset()
    {
        _previous = null;
        DownloadedBytes = UploadedBytes = 0;
        PeakDownload = PeakUpload = 0;
    }
}

public sealed class TrafficHistory
{
    private readonly Queue<TrafficSample> _samples = [];

    public void Add(TrafficSample sample)
    {
        _samples.Enqueue(sample);
        var cutoff = sample.Time - TimeSpan.FromMinutes(15);
        // Trims from the oldest end while the front sample is more than 15 minutes older than the
        // newest one, or while more than 1800 samples are held.
        while (_samples.Count > 0 && (_samples.Peek().Time < cutoff || _samples.Count > 1800))
            _samples.Dequeue();
    }

    public TrafficSample[] Snapshot() => _samples.ToArray();
    public void Clear() => _samples.Clear();
}

public static class TrafficFormat
{
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-ES");

    public static (string Value, string Unit) Speed(double bytesPerSecond, bool inBits)
    {
        var amount = Math.Max(0, bytesPerSecond) * (inBits ? 8 : 1);
        string[] units = inBits ? ["bit/s", "Kbit/s", "Mbit/s", "Gbit/s", "Tbit/s"] : ["B/s", "KB/s", "MB/s", "GB/s", "TB/s"];
        var i = 0;
        // Steps by 1000 and stops at the largest unit. For example, 1,500,000 B/s in bits is
        // 12,000,000, which becomes 12 and prints as "12,00" Mbit/s.
        while (amount >= 1000 && i < units.Length - 1) { amount /= 1000; i++; }
        return (amount.ToString(amount >= 100 ? "0" : "0.00", Spanish), units[i]);
    }

    public static string SpeedText(double bytesPerSecond, bool inBits)
    {
        var (value, unit) = Speed(bytesPerSecond, inBits);
        return value + " " + unit;
    }

    public static string Bytes(long bytes)
    {
        var value = (double)Math.Max(0, bytes);
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var i = 0;
        while (value >= 1000 && i < units.Length - 1) { value /= 1000; i++; }
        // Plain bytes print without decimals, and larger units print with two.
        return value.ToString(i == 0 ? "0" : "0.00", Spanish) + " " + units[i];
    }
}

public sealed record ScaleOption(string Key, double BytesPerSecond = 0)
{
    public string Label(bool inBits)
    {
        // For other keys, 12,500,000 B/s in bits is 100 and gives "100 Mbit/s". 125,000,000 B/s in
        // bits reaches 1000 and gives "1 Gbit/s".
        if (Key is "Auto" or "Manual") return Key;
        var value = BytesPerSecond * (inBits ? 8 : 1) / 1_000_000;
        var gigabits = value >= 1000;
        return
            (gigabits ? value / 1000 : value).ToString(
                "0.###",
                CultureInfo.GetCultureInfo("es-ES")) +
            (inBits ? gigabits ? " Gbit/s" : " Mbit/s" : gigabits ? " GB/s" : " MB/s");
    }
}

public static class TrafficScale
{
    /// <summary>
    /// Auto and Manual carry zero bytes per second, which Ceiling treats as not being a fixed
    /// scale. Each other value is its megabit rate divided by 8.
    /// </summary>
    public static IReadOnlyList<ScaleOption> Options { get; } = Array.AsReadOnly<ScaleOption>(
    [
        new("Auto"),
        new("Manual"),
        new("5M", 625_000),
        new("10M", 1_250_000),
        new("11M", 1_375_000),
        new("50M", 6_250_000),
        new("54M", 6_750_000),
        new("100M", 12_500_000),
        new("300M", 37_500_000),
        new("500M", 62_500_000),
        new("540M", 67_500_000),
        new("600M", 75_000_000),
        new("1G", 125_000_000),
        new("2.5G", 312_500_000),
        new("5G", 625_000_000),
        new("10G", 1_250_000_000)
    ]);

    public const double DefaultManualBytesPerSecond = 12_500_000;
    public const double MaximumManualBytesPerSecond = 125_000_000_000;

    public static bool IsValidSelection(string key) =>
        Options.Any(x => x.Key == key);

    public static bool IsValidManual(double value) =>
        double.IsFinite(value) && value is >= 1 and <= MaximumManualBytesPerSecond;

    public static string ManualText(double bytesPerSecond, bool inBits) =>
        (bytesPerSecond * (inBits ? 8 : 1) / 1_000_000)
        .ToString("0.################",
            CultureInfo.GetCultureInfo("es-ES"));

    public static bool TryParseManual(
        string text,
        bool inBits,
        out double bytesPerSecond)
    {
        bytesPerSecond = 0;
        // A comma is accepted as the decimal separator, while signs, exponents and group
        // separators fail to parse. For example, "100" in bits gives 12,500,000 B/s.
        if (!double.TryParse(
                text.Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var amount))
            return false;
        bytesPerSecond = amount * 1_000_000 / (inBits ? 8 : 1);
        return IsValidManual(bytesPerSecond);
    }

    public static double Ceiling(
        IEnumerable<TrafficSample> samples,
        DateTimeOffset now,
        int seconds,
        string selection,
        double manualBytesPerSecond)
    {
        // A Manual selection with an invalid value falls through to automatic scaling, because its
        // option has zero bytes per second.
        if (selection == "Manual" && IsValidManual(manualBytesPerSecond))
            return manualBytesPerSecond;

        var fixedScale = Options.FirstOrDefault(x => x.Key == selection);
        if (fixedScale is not null && fixedScale.BytesPerSecond > 0)
            return fixedScale.BytesPerSecond;

        var start = now.AddSeconds(-seconds);
        var peak = samples
            .Where(x => x.IsValid && x.Time >= start && x.Time <= now)
            .Select(x => Math.Max(x.DownloadBytesPerSecond, x.UploadBytesPerSecond))
            .DefaultIfEmpty(0)
            .Max();
        // Works in bits with 16% headroom and a floor of 1,000,000 bits, then rounds up to 1, 2, 5
        // or 10 times a power of ten. For example, a peak of 1,000,000 B/s gives 9,280,000 bits,
        // which rounds to 10,000,000 bits and returns 1,250,000 B/s.
        var target = Math.Max(1_000_000.0, peak * 8 * 1.16);
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(target)));
        var scale = target / magnitude;
        scale = scale <= 1 ? 1 : scale <= 2 ? 2 : scale <= 5 ? 5 : 10;
        return scale * magnitude / 8;
    }
}
