using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Timeline chart of one live run: lines (e.g. viewers), bars (e.g. comments) and event markers
/// over the run's duration, with clock labels along the bottom. Times are seconds from the start.
/// </summary>
public sealed class LiveRunChart : FrameworkElement
{
    private const double AxisHeight = 16;

    public static readonly DependencyProperty LinesProperty = DependencyProperty.Register(
        nameof(Lines), typeof(IReadOnlyList<ChartLine>), typeof(LiveRunChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BarsProperty = DependencyProperty.Register(
        nameof(Bars), typeof(IReadOnlyList<ChartPoint>), typeof(LiveRunChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MarkersProperty = DependencyProperty.Register(
        nameof(Markers), typeof(IReadOnlyList<ChartMarker>), typeof(LiveRunChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
        nameof(Duration), typeof(double), typeof(LiveRunChart),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<ChartLine>? Lines
    {
        get => (IReadOnlyList<ChartLine>?)GetValue(LinesProperty);
        set => SetValue(LinesProperty, value);
    }

    public IReadOnlyList<ChartPoint>? Bars
    {
        get => (IReadOnlyList<ChartPoint>?)GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    public IReadOnlyList<ChartMarker>? Markers
    {
        get => (IReadOnlyList<ChartMarker>?)GetValue(MarkersProperty);
        set => SetValue(MarkersProperty, value);
    }

    /// <summary>Run length in seconds; when 0 the last point sets the width of the time axis.</summary>
    public double Duration
    {
        get => (double)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    /// <summary>Seconds from the start as a clock: "m:ss" under an hour, "h:mm:ss" from one hour; null for no time.</summary>
    public static string? Clock(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return null;
        var t = TimeSpan.FromSeconds(Math.Floor(seconds));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight - AxisHeight;
        if (w <= 0 || h <= 0) return;
        var lines = Lines ?? Array.Empty<ChartLine>();
        var bars = Bars ?? Array.Empty<ChartPoint>();
        var markers = Markers ?? Array.Empty<ChartMarker>();

        var end = Duration;
        if (end <= 0)
            end = lines.SelectMany(l => l.Points).Select(p => p.T).Concat(bars.Select(b => b.T))
                .Concat(markers.Select(m => m.T)).DefaultIfEmpty(0).Max();
        if (end <= 0) return;
        double X(double t) => Math.Clamp(t / end, 0, 1) * w;

        var muted = BrushFor("Brush.TextMuted", Brushes.Gray);
        var barBrush = BrushFor("Brush.Border", Brushes.DimGray);
        var barMax = bars.Select(b => b.V).DefaultIfEmpty(0).Max();
        if (barMax > 0)
        {
            var barW = Math.Max(1, w / Math.Max(1, bars.Count) * 0.6);
            foreach (var b in bars)
            {
                var bh = b.V / barMax * h * 0.4;
                dc.DrawRectangle(barBrush, null, new Rect(X(b.T) - barW / 2, h - bh, barW, bh));
            }
        }

        foreach (var m in markers)
            dc.DrawLine(new Pen(muted, 1) { DashStyle = DashStyles.Dot }, new Point(X(m.T), 0), new Point(X(m.T), h));

        foreach (var line in lines)
        {
            if (line.Points.Count == 0) continue;
            var max = line.Points.Max(p => p.V);
            if (max <= 0) max = 1;
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                var first = true;
                foreach (var p in line.Points.OrderBy(p => p.T))
                {
                    var pt = new Point(X(p.T), h - p.V / max * h * 0.95);
                    if (first) { g.BeginFigure(pt, false, false); first = false; }
                    else g.LineTo(pt, true, false);
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, new Pen(BrushFor(line.BrushKey, Brushes.DodgerBlue), 2), geo);
        }

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (var i = 0; i <= 4; i++)
        {
            var t = end * i / 4;
            var text = new FormattedText(Clock(t) ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 10, muted, dpi);
            var x = Math.Clamp(X(t) - text.Width / 2, 0, Math.Max(0, w - text.Width));
            dc.DrawText(text, new Point(x, h + 2));
        }
    }

    /// <summary>A resource key (e.g. "Brush.Accent") or a colour such as "#FF8800".</summary>
    private Brush BrushFor(string key, Brush fallback)
    {
        if (TryFindResource(key) is Brush b) return b;
        try { return (Brush)new BrushConverter().ConvertFromInvariantString(key)!; }
        catch (FormatException) { return fallback; }
        catch (NotSupportedException) { return fallback; }
    }
}
