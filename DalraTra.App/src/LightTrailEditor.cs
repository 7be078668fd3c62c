/*
 * Shows a modal dialog for shaping a light trail with a live animated preview. LightTrailView
 * holds the working settings. Its mouse and keyboard handlers, the point fields and the numeric
 * inputs each replace those settings with a new record copy rather than changing them in place.
 * The view's Changed callback copies the selected point back into the selector and the X/Y fields,
 * and a syncing flag keeps those writes from moving the point again. A timer repaints the preview
 * about 30 times a second while the dialog is open. Apply validates and returns the edited
 * settings; otherwise the result is null.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

internal static class LightTrailEditor
{
    internal static GraphicSettings? Show(Window owner, GraphicSettings initial)
    {
        var dialog = new StudioDialog(owner, UiStrings.T("Leuchtspur gestalten", "Design light trail"), 820);
        dialog.Text(UiStrings.T("Start, Ende und die beiden Kurvengriffe ziehen. Die gestrichelten Linien sind nur Hilfslinien. Mit den Pfeiltasten lässt sich der gewählte Punkt fein verschieben.", "Drag the start, end and two curve handles. Dashed lines are guides only. Use arrow keys to fine-adjust the selected point."));
        var view = new LightTrailView(initial) { Height = 350, Focusable = true, ClipToBounds = true };
        dialog.Body.Children.Add(view);
        var selected = new ComboBox { ItemsSource = new[] { UiStrings.T("Start", "Start"), UiStrings.T("Kurvengriff 1", "Curve handle 1"), UiStrings.T("Kurvengriff 2", "Curve handle 2"), UiStrings.T("Ende", "End") }, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 4) };
        dialog.Body.Children.Add(selected);
        // syncing is true only while Changed writes to the selector and fields, so their handlers
        // ignore their own updates.
        bool syncing = false; TextBox? x = null, y = null;
        // A small text field also allows values that are awkward to reach visually.
        dialog.Body.Children.Add(new TextBlock { Text = UiStrings.T("Position X / Y (%)", "Position X / Y (%)") });
        // Fields show percent and the view stores 0..1, so 37.5 becomes 0.375; the initial values
        // belong to the start point because the selection starts at 0.
        x = LiveNumberInput.Create(initial.LightTrail?.StartX * 100 ?? 15, 0, 100, v => { if (!syncing) view.MoveSelected(new Point(v / 100, view.Points()[view.Selected].Y)); }, () => { });
        y = LiveNumberInput.Create(initial.LightTrail?.StartY * 100 ?? 75, 0, 100, v => { if (!syncing) view.MoveSelected(new Point(view.Points()[view.Selected].X, v / 100)); }, () => { });
        dialog.Body.Children.Add(x); dialog.Body.Children.Add(y);
        // A field that has keyboard focus is not overwritten, so typing is not interrupted while
        // the point moves.
        view.Changed = () => { syncing = true; var point = view.Points()[view.Selected]; selected.SelectedIndex = view.Selected; if (x != null && !x.IsKeyboardFocusWithin) x.Text = (point.X * 100).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); if (y != null && !y.IsKeyboardFocusWithin) y.Text = (point.Y * 100).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); syncing = false; };
        // Picking a point in the list selects it and reruns Changed to load that point's
        // coordinates into the fields.
        selected.SelectionChanged += (_, _) => { if (syncing) return; view.Selected = selected.SelectedIndex; view.Changed(); view.InvalidateVisual(); };
        // Adds a labelled live input whose every change updates the view's settings and repaints
        // the preview.
        void Number(string label, double value, double min, double max, Action<double> apply)
        {
            dialog.Body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 7, 0, 2) });
            dialog.Body.Children.Add(LiveNumberInput.Create(value, min, max, v => { apply(v); view.InvalidateVisual(); }, () => { }));
        }
        Number(UiStrings.T("Dauer einschließlich Auslaufen (s)", "Duration including tail fade (s)"), initial.AnimationDuration, .01, 604800, v => view.Settings = view.Settings with { AnimationDuration = v });
        // Tail is entered as a percentage but stored as a fraction, so the minimum of 2 becomes
        // 0.02.
        Number(UiStrings.T("Nachlauf (% der Kurvenlänge)", "Tail (% of path length)"), (initial.LightTrail ?? new(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1)).Tail * 100, 2, 100, v => view.Settings = view.Settings with { LightTrail = (view.Settings.LightTrail ?? new DalraTra.Core.LightTrailSettings(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1)) with { Tail = v / 100 } });
        Number(UiStrings.T("Lichthof", "Glow radius"), (initial.LightTrail ?? new(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1)).Glow, 0, 100, v => view.Settings = view.Settings with { LightTrail = (view.Settings.LightTrail ?? new DalraTra.Core.LightTrailSettings(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1)) with { Glow = v } });
        Number(UiStrings.T("Größe am Ende (1 = unverändert)", "End size (1 = unchanged)"), (initial.LightTrail ?? new(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1)).EndScale, .1, 12, v => view.Settings = view.Settings with { LightTrail = (view.Settings.LightTrail ?? new DalraTra.Core.LightTrailSettings(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1)) with { EndScale = v } });
        var clock = Stopwatch.StartNew(); var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        // The preview loops over AnimationDuration divided by AnimationRate plus half a second,
        // e.g. 4 s at rate 2 repeats every 2.5 s.
        timer.Tick += (_, _) => { view.Time = clock.Elapsed.TotalSeconds % (view.Settings.AnimationDuration / view.Settings.AnimationRate + .5); view.InvalidateVisual(); };
        GraphicSettings? result = null;
        // The edited settings go through AppearanceRules.Validate inside a placeholder
        // CueAppearance before they become the result; setting DialogResult closes the dialog.
        var apply = dialog.Button(UiStrings.T("Übernehmen", "Apply"), () => { AppearanceRules.Validate(new CueAppearance(1, 1, 0, 0, 1, 1, 0, 0, 0, 0, 0, null, view.Settings, null, false, null, null, null, null)); result = view.Settings; dialog.DialogResult = true; });
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close);
        dialog.InlineActions(apply, cancel);
        dialog.Loaded += (_, _) => timer.Start(); dialog.Closed += (_, _) => timer.Stop();
        // The finally block stops the timer even if ShowDialog throws; result stays null unless
        // Apply ran.
        try { dialog.ShowDialog(); return result; } finally { timer.Stop(); }
    }
}

/// <summary>
/// Draws the trail preview with its four draggable points and edits them by mouse and arrow keys in
/// coordinates normalized to 0..1 of the frame.
/// </summary>
internal sealed class LightTrailView : FrameworkElement
{
    internal DalraTra.Core.GraphicSettings Settings;
    /// <summary>
    /// Index of the edited point: 0 start, 1 and 2 the curve handles, 3 (or anything above 2) the
    /// end.
    /// </summary>
    internal int Selected;
    internal double Time;
    internal Action? Changed;
    /// <summary>
    /// Cached drawing, rebuilt only when the settings record compares unequal or the render size
    /// changes.
    /// </summary>
    private DalraTra.App.LightTrailDrawing? drawing;
    private DalraTra.Core.GraphicSettings? drawnSettings;
    private Size drawnSize;

    public LightTrailView(DalraTra.Core.GraphicSettings settings) => Settings = settings;

    internal Point[] Points() { var p = Settings.LightTrail ?? new DalraTra.Core.LightTrailSettings(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1); return [new Point(p.StartX, p.StartY), new Point(p.Control1X, p.Control1Y), new Point(p.Control2X, p.Control2Y), new Point(p.EndX, p.EndY)]; }
    /// <summary>
    /// Largest rectangle with the settings' aspect ratio that fits with a 24-pixel margin, centred.
    /// For 800×350 and 1920×1080 the scale is min(752/1920, 302/1080) ≈ 0.28, giving about 537×302
    /// at (131.5, 24).
    /// </summary>
    private Rect Box { get { double scale = Math.Min(Math.Max(1, ActualWidth - 48) / Settings.Width, Math.Max(1, ActualHeight - 48) / Settings.Height); double w = Settings.Width * scale, h = Settings.Height * scale; return new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h); } }

    internal void MoveSelected(Point value)
    {
        // Clamping keeps every point inside the frame, also when a drag leaves the box.
        double x = Math.Clamp(value.X, 0, 1), y = Math.Clamp(value.Y, 0, 1);
        var p = Settings.LightTrail ?? new DalraTra.Core.LightTrailSettings(.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1);
        Settings = Settings with { LightTrail = Selected switch { 0 => p with { StartX = x, StartY = y }, 1 => p with { Control1X = x, Control1Y = y }, 2 => p with { Control2X = x, Control2Y = y }, _ => p with { EndX = x, EndY = y } } };
        Changed?.Invoke(); InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc); dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new Rect(RenderSize));
        var box = Box; dc.DrawRectangle(null, new Pen(System.Windows.Media.Brushes.DarkSlateGray, 1), box);
        var p = Points().Select(q => new Point(box.X + q.X * box.Width, box.Y + q.Y * box.Height)).ToArray();
        // Guide curve built from the four points; the trail itself comes from LightTrailDrawing.
        var guide = new StreamGeometry(); using (var g = guide.Open()) { g.BeginFigure(p[0], false, false); g.BezierTo(p[1], p[2], p[3], true, false); }
        dc.DrawGeometry(null, new Pen(System.Windows.Media.Brushes.DimGray, 1), guide);
        var dashed = new Pen(System.Windows.Media.Brushes.SlateGray, 1) { DashStyle = DashStyles.Dash };
        dc.DrawLine(dashed, p[0], p[1]); dc.DrawLine(dashed, p[2], p[3]);
        // Stroke and glow sizes are scaled to a frame 1080 pixels high, so the preview matches the
        // output proportions.
        if (drawing is null || drawnSettings != Settings || drawnSize != RenderSize) { drawing = new LightTrailDrawing(Settings, box, box.Height / 1080); drawnSettings = Settings; drawnSize = RenderSize; }
        drawing.Draw(dc, Time);
        for (int i = 0; i < 4; i++)
        {
            dc.DrawEllipse(i == Selected ? System.Windows.Media.Brushes.Gold : System.Windows.Media.Brushes.White, new Pen(System.Windows.Media.Brushes.Black, 2), p[i], 7, 7);
            var text = new FormattedText((i + 1).ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, System.Windows.Media.Brushes.White, 1);
            dc.DrawText(text, new Point(p[i].X + 9, p[i].Y - 18));
        }
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e); var position = e.GetPosition(this); var box = Box; var points = Points();
        // Finds the point nearest the click in screen pixels.
        int nearest = Enumerable.Range(0, 4).OrderBy(i => (new Point(box.X + points[i].X * box.Width, box.Y + points[i].Y * box.Height) - position).Length).First();
        // Clicks more than 18 pixels from every point leave the selection unchanged.
        if ((new Point(box.X + points[nearest].X * box.Width, box.Y + points[nearest].Y * box.Height) - position).Length > 18) return;
        // Focus enables the arrow keys, and capture keeps the drag going when the pointer leaves
        // the control.
        Selected = nearest; Focus(); CaptureMouse(); Changed?.Invoke(); InvalidateVisual(); e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        // Converts the pointer back to frame fractions; MoveSelected clamps the result.
        base.OnMouseMove(e); if (!IsMouseCaptured) return; var position = e.GetPosition(this); var box = Box; MoveSelected(new Point((position.X - box.X) / box.Width, (position.Y - box.Y) / box.Height));
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e); if (IsMouseCaptured) { ReleaseMouseCapture(); e.Handled = true; }
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Each arrow press moves 0.001 of the frame, or 0.01 with Shift; Up lowers Y because Y
        // grows downward.
        base.OnKeyDown(e); double step = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? .01 : .001; var p = Points()[Selected];
        if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down) { MoveSelected(new Point(p.X + (e.Key == System.Windows.Input.Key.Left ? -step : e.Key == System.Windows.Input.Key.Right ? step : 0), p.Y + (e.Key == System.Windows.Input.Key.Up ? -step : e.Key == System.Windows.Input.Key.Down ? step : 0))); e.Handled = true; }
    }
}
