/*
 * Checks the pure traffic arithmetic and presentation code. TrafficAccumulator turns cumulative
 * adapter counters into per-second rates, totals and peaks, TrafficHistory keeps a bounded window
 * of samples, TrafficFormat renders speeds and sizes with a decimal comma, and TrafficScale picks
 * or parses the chart ceiling. Every timestamp is an offset from the fixed T0, so results do not
 * depend on the clock.
 */
using ValriRel.Core;

namespace ValriRel.Tests;

public class CoreTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The same seconds value is used both as the elapsed-time field and as the offset of the
    /// timestamp from T0.
    /// </summary>
    private static CounterReading Reading(double seconds, long received, long sent, string adapter = "eth0") =>
        new(adapter, received, sent, seconds, T0.AddSeconds(seconds));

    /// <summary>
    /// The first reading only sets a baseline and gives no rate. From 0 s to 2 s: (5000 − 1000) / 2
    /// = 2000 down and (1500 − 500) / 2 = 500 up. The third reading adds 500 and 100, giving totals
    /// of 4500 and 1100, while the peaks stay at 2000 and 500.
    /// </summary>
    [Fact]
    public void AccumulatorGivesRatesTotalsAndPeaksBetweenReadings()
    {
        var accumulator = new TrafficAccumulator();
        Assert.False(accumulator.Add(Reading(0, 1000, 500)).IsValid);
        var sample = accumulator.Add(Reading(2, 5000, 1500));
        Assert.True(sample.IsValid);
        Assert.Equal(2000, sample.DownloadBytesPerSecond);
        Assert.Equal(500, sample.UploadBytesPerSecond);
        accumulator.Add(Reading(3, 5500, 1600));
        Assert.Equal(4500, accumulator.DownloadedBytes);
        Assert.Equal(1100, accumulator.UploadedBytes);
        Assert.Equal(2000, accumulator.PeakDownload);
        Assert.Equal(500, accumulator.PeakUpload);
    }

    /// <summary>
    /// Against a baseline of (1000, 1000) on eth0, each case breaks continuity: a different
    /// adapter, a 6.5 s gap, received dropping to 500, or sent dropping to 100. No rate and no
    /// bytes are counted, but the rejected reading becomes the new baseline, since the next one a
    /// second later with +10 is valid.
    /// </summary>
    [Theory]
    [InlineData("wlan0", 1, 2000, 2000)]
    [InlineData("eth0", 6.5, 2000, 2000)]
    [InlineData("eth0", 1, 500, 2000)]
    [InlineData("eth0", 1, 2000, 100)]
    public void AccumulatorGivesNoRateOnNewAdapterGapOrCounterGoingBack(string adapter, double seconds, long received, long sent)
    {
        var accumulator = new TrafficAccumulator();
        accumulator.Add(Reading(0, 1000, 1000));
        var sample = accumulator.Add(Reading(seconds, received, sent, adapter));
        Assert.False(sample.IsValid);
        Assert.Equal(0, accumulator.DownloadedBytes);
        Assert.True(accumulator.Add(Reading(seconds + 1, received + 10, sent + 10, adapter)).IsValid);
    }

    /// <summary>
    /// BreakContinuity keeps the 100 bytes already counted but turns the next reading into a
    /// baseline only. Reset clears totals and peaks and also forgets the baseline, so the reading
    /// after it gives no rate either.
    /// </summary>
    [Fact]
    public void AccumulatorResetAndBreakContinuity()
    {
        var accumulator = new TrafficAccumulator();
        accumulator.Add(Reading(0, 0, 0));
        accumulator.Add(Reading(1, 100, 100));
        accumulator.BreakContinuity();
        Assert.False(accumulator.Add(Reading(2, 200, 200)).IsValid);
        Assert.Equal(100, accumulator.DownloadedBytes);
        accumulator.Reset();
        Assert.Equal(0, accumulator.DownloadedBytes + accumulator.UploadedBytes);
        Assert.Equal(0, accumulator.PeakDownload + accumulator.PeakUpload);
        Assert.False(accumulator.Add(Reading(3, 300, 300)).IsValid);
    }

    /// <summary>
    /// A sample 15 min 1 s newer pushes the first one out by age. Then 1900 samples 0.1 s apart
    /// span under 15 minutes, so the count limit applies: the oldest 100 are dropped and the first
    /// one kept carries value 100.
    /// </summary>
    [Fact]
    public void HistoryKeepsFifteenMinutesAndAtMost1800Samples()
    {
        var history = new TrafficHistory();
        history.Add(new TrafficSample(T0, 1, 1, true));
        history.Add(new TrafficSample(T0.AddMinutes(15).AddSeconds(1), 2, 2, true));
        Assert.Equal(2, Assert.Single(history.Snapshot()).DownloadBytesPerSecond);

        history.Clear();
        for (var i = 0; i < 1900; i++) history.Add(new TrafficSample(T0.AddSeconds(i * 0.1), i, i, true));
        var samples = history.Snapshot();
        Assert.Equal(1800, samples.Length);
        Assert.Equal(100, samples[0].DownloadBytesPerSecond);
    }

    /// <summary>
    /// Speeds in bits multiply bytes by 8 with 1000-based units: 1250 B/s is 10,000 bit/s, shown as
    /// "10,00 Kbit/s", and 187,500,000 B/s is 1.5 Gbit/s. Values of 100 or more drop the decimals
    /// ("123"), and negative input is shown as zero.
    /// </summary>
    [Fact]
    public void FormatUsesBitAndByteUnitsWithSpanishDecimalComma()
    {
        Assert.Equal(("10,00", "Kbit/s"), TrafficFormat.Speed(1250, true));
        Assert.Equal(("123", "KB/s"), TrafficFormat.Speed(123_456, false));
        Assert.Equal(("0,00", "bit/s"), TrafficFormat.Speed(-5, true));
        Assert.Equal("1,50 Gbit/s", TrafficFormat.SpeedText(187_500_000, true));
        Assert.Equal("999 B", TrafficFormat.Bytes(999));
        Assert.Equal("1,50 KB", TrafficFormat.Bytes(1500));
    }

    /// <summary>
    /// Only valid samples from the last 60 seconds count, so the 50,000,000 values (one invalid,
    /// one 120 s old) are ignored. The peak is raised to 125,000 B/s times 1, 2, 5 or 10: 150,000
    /// becomes 250,000, 400,000 becomes 625,000, and 0 becomes the 125,000 floor.
    /// </summary>
    [Theory]
    [InlineData(0, 125_000)]
    [InlineData(150_000, 250_000)]
    [InlineData(400_000, 625_000)]
    [InlineData(1_000_000, 1_250_000)]
    public void AutoCeilingRoundsTo125StepsWithOneMegabitFloor(double peak, double expected)
    {
        TrafficSample[] samples =
        [
            new(T0.AddSeconds(-10), peak, peak / 2, true),
            new(T0.AddSeconds(-5), 50_000_000, 0, false),
            new(T0.AddSeconds(-120), 50_000_000, 0, true)
        ];
        Assert.Equal(expected, TrafficScale.Ceiling(samples, T0, 60, "Auto", 0));
    }

    /// <summary>
    /// A manual value above zero and a fixed option both ignore the samples. "100M" gives
    /// 12,500,000 B/s, and "Manual" with 0 gives 62,500,000 rather than a value taken from the
    /// samples.
    /// </summary>
    [Fact]
    public void ManualAndFixedScalesOverrideTheSamples()
    {
        TrafficSample[] samples = [new(T0, 50_000_000, 0, true)];
        Assert.Equal(300_000, TrafficScale.Ceiling(samples, T0, 60, "Manual", 300_000));
        Assert.Equal(12_500_000, TrafficScale.Ceiling(samples, T0, 60, "100M", 300_000));
        Assert.Equal(62_500_000, TrafficScale.Ceiling(samples, T0, 60, "Manual", 0));
    }

    /// <summary>
    /// The text is trimmed and read as megabits or megabytes with either a comma or a point: 2.5
    /// Mbit/s is 2,500,000 / 8 = 312,500 B/s. The valid range in these cases runs up to 1,000,000
    /// inclusive, with 1,000,001 and 0.000001 refused. ManualText turns 312,500 back into "2,5".
    /// </summary>
    [Theory]
    [InlineData("2,5", true, true, 312_500)]
    [InlineData(" 2.5 ", false, true, 2_500_000)]
    [InlineData("1000000", true, true, 125_000_000_000)]
    [InlineData("1000001", true, false, 0)]
    [InlineData("0,000001", true, false, 0)]
    [InlineData("-1", true, false, 0)]
    [InlineData("abc", true, false, 0)]
    public void TryParseManualAcceptsCommaOrPointWithinBounds(string text, bool inBits, bool valid, double expected)
    {
        Assert.Equal(valid, TrafficScale.TryParseManual(text, inBits, out var value));
        if (valid) Assert.Equal(expected, value);
        Assert.Equal("2,5", TrafficScale.ManualText(312_500, true));
    }

    /// <summary>
    /// Selection keys are matched with exact case, so "auto" is refused. Labels follow the units:
    /// "100M" reads "100 Mbit/s" in bits and "12,5 MB/s" in bytes.
    /// </summary>
    [Fact]
    public void SelectionsAndLabels()
    {
        Assert.True(TrafficScale.IsValidSelection("Manual"));
        Assert.True(TrafficScale.IsValidSelection("2.5G"));
        Assert.False(TrafficScale.IsValidSelection("auto"));
        var labels = TrafficScale.Options.ToDictionary(x => x.Key);
        Assert.Equal("Auto", labels["Auto"].Label(true));
        Assert.Equal("100 Mbit/s", labels["100M"].Label(true));
        Assert.Equal("12,5 MB/s", labels["100M"].Label(false));
        Assert.Equal("2,5 Gbit/s", labels["2.5G"].Label(true));
        Assert.Equal("1,25 GB/s", labels["10G"].Label(false));
    }
}
