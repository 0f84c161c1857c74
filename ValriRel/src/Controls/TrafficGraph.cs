/*
 * Draws a chart of download and upload rates over the last Seconds seconds, scaled against
 * MaximumBytesPerSecond. Callers push the whole sample array and the current time through Update.
 * Update, every setter except Compact, and every resize invalidate the visual, so OnRender redraws
 * everything. OnRender lays out the plot rectangle, grid and labels, then hands each series to
 * DrawSeries, which breaks lines where data is missing. Compact mode narrows the margins, drops
 * the side and time labels, and adds vertical grid lines.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ValriRel.Core;

namespace ValriRel.Controls;

public sealed class TrafficGraph : FrameworkElement
{
    private static readonly Brush Down = Brush("#55E2BE");
    private static readonly Brush Up = Brush("#B4A0FF");
    private static readonly Brush Muted = Brush("#8EA0BA");
    private readonly Typeface _font = new("Segoe UI");
    private TrafficSample[] _samples = Array.Empty<TrafficSample>();
    private DateTimeOffset _now = DateTimeOffset.Now;
    private bool _inBits = true;
    private int _seconds = 60;
    /// <summary>
    /// Default vertical scale in bytes per second. The top grid line maps to this value, and higher
    /// rates are clamped to the top edge.
    /// </summary>
    private double _maximumBytesPerSecond = 125_000;

    public double MaximumBytesPerSecond
    {
        get => _maximumBytesPerSecond;
        set { _maximumBytesPerSecond = value; InvalidateVisual(); }
    }

    public bool Compact { get; set; }
    public bool InBits { get => _inBits; set { _inBits = value; InvalidateVisual(); } }
    public int Seconds { get => _seconds; set { _seconds = value; InvalidateVisual(); } }

    public TrafficGraph()
    {
        ClipToBounds = true;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// Stores the array reference as given, along with the clock that forms the right edge of the
    /// window. The next render shows only the samples between now minus Seconds and now.
    /// </summary>
    public void Update(TrafficSample[] samples, DateTimeOffset now)
    {
        _samples = samples;
        _now = now;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A transparent fill over the full size makes the whole element take part in WPF hit
        // testing, not just the drawn lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        double left = Compact ? 3 : 82;
        double top = Compact ? 15 : 10;
        double bottom = Compact ? 3 : 26;
        // In full mode the margins leave room for the speed labels on the left and the time labels
        // below. Max(1, …) keeps the plot non-empty when the element is smaller than its margins.
        double width = Math.Max(1, ActualWidth - left - (Compact ? 3 : 10));
        double height = Math.Max(1, ActualHeight - top - bottom);
        var plot = new Rect(left, top, width, height);
        var start = _now.AddSeconds(-Seconds);
        // Invalid samples stay in the visible set so DrawSeries can break lines at them. The valid
        // subset only decides whether the waiting message is shown.
        var visible = _samples.Where(x => x.Time >= start && x.Time <= _now).ToArray();
        var valid = visible.Where(x => x.IsValid).ToArray();
        double max = MaximumBytesPerSecond;
        var grid = new Pen(Brush("#25344A"), 1) { DashStyle = new DashStyle([3, 5], 0) };
        for (int i = 0; i <= 4; i++)
        {
            double y = top + height * i / 4;
            dc.DrawLine(grid, new Point(left, y), new Point(left + width, y));
            if (!Compact) Text(dc, TrafficFormat.SpeedText(max * (4 - i) / 4.0, InBits), 10, Muted, 0, y - 7);
        }
        if (Compact)
        {
            Text(dc, TrafficFormat.SpeedText(max, InBits), 8, Muted, left, 0);
            // The label counts whole minutes, because integer division drops leftover seconds:
            // Seconds 300 gives "5 min".
            var rightLabel = Formatted(Seconds == 60 ? "1 min" : $"{Seconds / 60} min", 8, Muted);
            dc.DrawText(rightLabel, new Point(left + width - rightLabel.Width, 0));
            for (int i = 0; i <= 6; i++) dc.DrawLine(grid, new Point(left + width * i / 6, top), new Point(left + width * i / 6, top + height));
        }
        for (int i = 0; !Compact && i <= 4; i++)
        {
            // The labels count down from the window length to the fixed final text. With Seconds
            // 60 they read −1:00 min, −45 s, −30 s and −15 s.
            string label = i == 4 ? "Ahora" : Label(Seconds * (4 - i) / 4);
            var value = Formatted(label, 10, Muted);
            // The first label is left-aligned, the last is right-aligned, and the middle ones are
            // centred on their grid line.
            double x = left + width * i / 4 - (i == 4 ? value.Width : i == 0 ? 0 : value.Width / 2);
            dc.DrawText(value, new Point(x, top + height + 10));
        }
        // The clip keeps thick strokes and single-point dots inside the plot. Pop removes it
        // before the waiting message is drawn.
        dc.PushClip(new RectangleGeometry(plot));
        double stroke = Compact ? 1 : 2;
        DrawSeries(dc, visible, s => Position(s, true), Down, plot.Bottom, !Compact, stroke);
        DrawSeries(dc, visible, s => Position(s, false), Up, plot.Bottom, false, stroke);
        dc.Pop();
        if (valid.Length == 0)
        {
            var value = Formatted(Compact ? "Esperando conexión…" : "Esperando muestras de la conexión…", Compact ? 10 : 13, Muted);
            dc.DrawText(value, new Point(left + (width - value.Width) / 2, top + height / 2 - 8));
        }

        // Maps a sample to plot coordinates. x is the sample's offset into the window as a
        // fraction of Seconds, and y is its rate divided by max, capped at 1. With max 125000 and
        // 62500 bytes/s, the point lands halfway up.
        Point Position(TrafficSample s, bool down) => new(
            left + (s.Time - start).TotalSeconds / Seconds * width,
            top + height - Math.Min(1, (down ? s.DownloadBytesPerSecond : s.UploadBytesPerSecond) / max) * height);
    }

    /// <summary>
    /// Splits the samples into runs and draws each run as a polyline. A run ends at an invalid
    /// sample or when consecutive timestamps are more than 5 s apart, so missing data shows as a
    /// gap instead of a bridging line.
    /// </summary>
    private static void DrawSeries(DrawingContext dc, TrafficSample[] samples,
        Func<TrafficSample, Point> position, Brush brush, double baseline, bool fill,
        double strokeWidth)
    {
        var segment = new List<Point>();
        void Flush()
        {
            if (segment.Count > 1)
            {
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(segment[0], false, false);
                    context.PolyLineTo(segment.Skip(1).ToArray(), true, false);
                }
                geometry.Freeze();
                if (fill)
                {
                    var area = new StreamGeometry();
                    using (var context = area.Open())
                    {
                        context.BeginFigure(new Point(segment[0].X, baseline), true, true);
                        context.PolyLineTo(segment, true, false);
                        context.LineTo(new Point(segment[^1].X, baseline), true, false);
                    }
                    var color = ((SolidColorBrush)brush).Color;
                    // The area fades vertically from the series colour at low alpha to fully
                    // transparent. The cast relies on the brush being a SolidColorBrush, which the
                    // static brushes are.
                    dc.DrawGeometry(new LinearGradientBrush(
                        Color.FromArgb(50, color.R, color.G, color.B),
                        Color.FromArgb(0, color.R, color.G, color.B), 90), null, area);
                }
                dc.DrawGeometry(null, new Pen(brush, strokeWidth) { LineJoin = PenLineJoin.Round }, geometry);
            }
            else if (segment.Count == 1)
            {
                // A run of one point has no line to draw, so it becomes a dot sized from the
                // stroke width.
                dc.DrawEllipse(brush, null, segment[0], strokeWidth * 1.25, strokeWidth * 1.25);
            }
            segment.Clear();
        }
        DateTimeOffset? last = null;
        foreach (var sample in samples)
        {
            // last is updated for every sample, valid or not, so the gap check measures time since
            // the previous sample of any kind. With samples at 10 s and 17 s, the run is flushed
            // before the 17 s point is added.
            if (!sample.IsValid || last != null && (sample.Time - last.Value).TotalSeconds > 5)
                Flush();
            if (sample.IsValid) segment.Add(position(sample));
            last = sample.Time;
        }
        Flush();
    }

    private FormattedText Formatted(string value, double size, Brush brush) => new(value,
        CultureInfo.GetCultureInfo("es-ES"), FlowDirection.LeftToRight, _font, size, brush,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private void Text(DrawingContext dc, string value, double size, Brush brush, double x, double y) =>
        dc.DrawText(Formatted(value, size, brush), new Point(x, y));

    private static Brush Brush(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    private static string Label(int seconds) =>
        seconds < 60 ? $"−{seconds} s" : $"−{seconds / 60}:{seconds % 60:00} min";
}
