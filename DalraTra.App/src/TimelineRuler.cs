/*
 * Draws a time ruler and moves a playhead marker over it, and turns mouse drags on it into scrub
 * events. Background, tick lines and time labels are drawn into a frozen DrawingGroup. That group
 * is rebuilt only when offset, zoom, width or DPI change. The triangular marker lives in its own
 * visual child and is shifted by a TranslateTransform, so moving the playhead needs no re-render.
 * Mouse capture brackets a scrub: ScrubStarted on press, SeekRequested on each captured move, and
 * ScrubEnded once on release, capture loss or unload.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace DalraTra.App;

public sealed class TimelineRuler : FrameworkElement
{
    private readonly DrawingVisual markerVisual = new();
    private readonly TranslateTransform markerPosition = new();
    /// <summary>
    /// Formatted labels keyed by their second value, reused across rebuilds until DPI changes or
    /// the cache exceeds 256 entries.
    /// </summary>
    private readonly Dictionary<double, FormattedText> labels = new();

    public double Offset { get; set; }
    public double PixelsPerSecond { get; set; } = 48;
    private double playhead;
    private DrawingGroup? ticks;
    /// <summary>
    /// Inputs the cached ticks were built from; any difference forces a rebuild in OnRender.
    /// </summary>
    private (double Offset, double Pixels, double Width, double Dpi) tickKey;
    private static readonly Typeface LabelFace = new("Consolas");
    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    private static readonly Brush BackgroundBrush = FrozenBrush(11, 17, 32);
    private static readonly Brush LabelBrush = FrozenBrush(151, 166, 194);
    private static readonly Brush MarkerBrush = FrozenBrush(255, 180, 117);
    private static readonly Pen TickPen = new(FrozenBrush(52, 64, 87), 1);
    public double Playhead
    {
        get => playhead;
        // Only the transform moves; ticks and labels are not redrawn.
        set { playhead = value; UpdateMarker(); }
    }

    public event Action<double>? SeekRequested;
    public event Action<double>? ScrubStarted;
    public event Action? ScrubEnded;
    public bool IsScrubbing { get; private set; }
    /// <summary>
    /// Converts the pointer X to seconds and clamps it to between 0 and one week; e.g. X 100,
    /// Offset 380, 48 px/s gives (100+380)/48 = 10 s.
    /// </summary>
    public double PointerTime => Math.Clamp((Mouse.GetPosition(this).X + Offset) / PixelsPerSecond, 0, 7 * 24 * 60 * 60);
    /// <summary>
    /// IsScrubbing is cleared before releasing capture, so the LostMouseCapture handler re-entering
    /// here returns early and ScrubEnded fires only once.
    /// </summary>
    public void EndScrub()
    {
        if (!IsScrubbing)
        {
            return;
        }

        IsScrubbing = false;
        ReleaseMouseCapture();
        ScrubEnded?.Invoke();
    }


    public TimelineRuler()
    {
        // The marker renders only because it is registered here and exposed through
        // VisualChildrenCount and GetVisualChild.
        AddVisualChild(markerVisual);
        markerVisual.Transform = markerPosition;
        var shape = new StreamGeometry();
        using (var gc = shape.Open())
        {
            // A downward triangle 12 px wide centred on x = 0, so the transform's X is exactly the
            // playhead pixel.
            gc.BeginFigure(new Point(-6, 17), true, true);
            gc.LineTo(new Point(6, 17), true, false);
            gc.LineTo(new Point(0, 31), true, false);
        }
        shape.Freeze();
        using (var dc = markerVisual.RenderOpen())
        {
            dc.DrawGeometry(MarkerBrush, null, shape);
        }
        ClipToBounds = true;
        Cursor = Cursors.Hand;
        ToolTip = UiStrings.T("Zeitkopf setzen oder ziehen · langsam an Cue-Kanten einrasten · Alt: frei ziehen",
            "Set or drag playhead · slowly snap to cue edges · Alt: drag freely");
        MouseLeftButtonDown += (_, e) =>
        {
            // A scrub starts only if capture succeeds, so moves and release always arrive here.
            if (!CaptureMouse()) return;
            IsScrubbing = true;
            ScrubStarted?.Invoke(PointerTime);
            e.Handled = true;
        };
        MouseMove += (_, e) =>
        {
            if (!IsScrubbing || !IsMouseCaptured) return;
            SeekRequested?.Invoke(PointerTime);
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (!IsScrubbing) return;
            EndScrub();
            e.Handled = true;
        };
        // Losing capture to another element, or unloading, ends the scrub as a release would.
        LostMouseCapture += (_, _) => EndScrub();
        Unloaded += (_, _) => EndScrub();
    }
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index)
        => index == 0 ? markerVisual : throw new ArgumentOutOfRangeException(nameof(index));
    /// <summary>
    /// Example: playhead 12 s at 48 px/s with Offset 300 puts the marker at 576 - 300 = 276 px.
    /// </summary>
    private void UpdateMarker() => markerPosition.X = playhead * PixelsPerSecond - Offset;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(BackgroundBrush, null, new Rect(RenderSize));
        // DPI is part of the key because FormattedText is built for a specific pixels-per-dip.
        var key = (Offset, PixelsPerSecond, ActualWidth, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if (ticks is null || tickKey != key)
        {
            if (tickKey.Dpi != key.PixelsPerDip || labels.Count > 256) labels.Clear();
            ticks = new DrawingGroup();
            using (var tickContext = ticks.Open())
            {
                // Label spacing widens as zoom drops: below 12 px/s every 30 s, below 30 px/s
                // every 10 s, otherwise every 5 s.
                var labelEvery = PixelsPerSecond < 12 ? 30 : PixelsPerSecond < 30 ? 10 : 5;
                // Starts at the last label at or before the left edge; e.g. Offset 1000 at 48 px/s
                // gives floor(20.83/5)*5 = 20 s at x = -40, partly visible.
                var first = Math.Max(0, Math.Floor(Offset / PixelsPerSecond / labelEvery) * labelEvery);
                for (var t = first; t * PixelsPerSecond - Offset < ActualWidth; t += labelEvery)
                {
                    var x = t * PixelsPerSecond - Offset;
                    if (!labels.TryGetValue(t, out var text))
                    {
                        var value = TimeSpan.FromSeconds(t);
                        // Switches to an hours field once the label reaches one hour.
                        text = new FormattedText(value.ToString(t >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss"),
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, LabelFace, 10, LabelBrush,
                            key.PixelsPerDip);
                        labels[t] = text;
                    }
                    tickContext.DrawText(text, new Point(x + 4, 5));
                    tickContext.DrawLine(TickPen, new Point(x, 24), new Point(x, 32));
                }
            }
            ticks.Freeze();
            tickKey = key;
        }
        dc.DrawDrawing(ticks);
        // Offset and PixelsPerSecond are plain properties, so the marker catches up with them here
        // on each render.
        UpdateMarker();
    }

}
