/*
 * Draws a preview of one styled text cue over a letterboxed copy of a project frame and lets the
 * user place the text by dragging. The canvas size comes from PreviewCanvas, else the
 * StudioPreview's project canvas, else 1920×1080. OnRender fits that canvas into the control, or
 * with FitText zooms onto the text's own bounds. A mouse press captures the mouse. Each move and
 * the release turn the pointer into X/Y percentages of the canvas, store them in CueAppearance,
 * redraw and raise PositionChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

public sealed class TextDesignView : FrameworkElement
{
    public event Action<double, double>? PositionChanged;

    public string Text { get; set; } = "";
    public CueStyle CueAppearance { get; set; } = new(
        "Segoe UI", 48, "#FFFFFF", "#B0000000", false, false, false, 50, 90,
        "center", "auto", "center", 94);
    public Visual? FrameSource { get; set; }
    public bool FitText { get; set; }
    public double ShaderTime { get; set; }
    public double ShaderDuration { get; set; } = 5;
    public VideoFrameSize? PreviewCanvas { get; set; }

    private VideoFrameSize Canvas => PreviewCanvas
        ?? (FrameSource as StudioPreview)?.ProjectCanvas ?? new(1920, 1080);

    public TextDesignView()
    {
        Height = 330;
        Cursor = Cursors.SizeAll;
        ClipToBounds = true;
        ToolTip = UiStrings.T("Text mit der Maus positionieren", "Position text with the mouse");
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        var canvas = Canvas;
        var width = canvas.Width;
        var height = canvas.Height;
        if (FrameSource is FrameworkElement source && source.ActualWidth > 0 && source.ActualHeight > 0)
        {
            var scale = Math.Min(source.ActualWidth / width, source.ActualHeight / height);
            // The viewbox is the part of the source that holds the uniformly fitted canvas, as
            // fractions of the source size. A 1000×600 source showing 1920×1080 gives x 0, y
            // 0.03125, width 1 and height 0.9375, which cuts off the letterbox bars.
            var view = new Rect(((source.ActualWidth - width * scale) / 2) / source.ActualWidth,
                ((source.ActualHeight - height * scale) / 2) / source.ActualHeight,
                width * scale / source.ActualWidth, height * scale / source.ActualHeight);
            dc.DrawRectangle(new VisualBrush(source)
            {
                Stretch = Stretch.Uniform,
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = view,
            }, null, new Rect(RenderSize));
        }
        var overlay = new TextOverlay(Text, CueAppearance, canvas.Width, canvas.Height, int.MaxValue);
        var bounds = new Rect(0, 0, width, height);
        var scaleToPreview = Math.Min(ActualWidth / width, ActualHeight / height);
        if (FitText)
        {
            // h scales 1080-based style units to this canvas and is 1 at 1920×1080. The bounds
            // grow by the outline (at least 8) plus half the shadow, so neither is clipped.
            var h = Math.Min(width, height) / 1080.0;
            bounds = overlay.Bounds;
            var extent = (Math.Max(8, CueAppearance.OutlineWidth) + CueAppearance.Shadow / 2) * h;
            bounds.Inflate(extent, extent);
            scaleToPreview = Math.Min(Math.Max(0, ActualWidth - 32) / Math.Max(1, bounds.Width),
                Math.Max(0, ActualHeight - 32) / Math.Max(1, bounds.Height));
            // This cap keeps the text size at or below 64 preview pixels; size 48 on a 1080-line
            // canvas limits the scale to 64/48 ≈ 1.33.
            scaleToPreview = Math.Min(scaleToPreview, 64 / (Math.Clamp(CueAppearance.Size, 8, 300) * h));
        }
        if (scaleToPreview <= 0) return;
        // Centres the chosen bounds in the control; for the full canvas this matches the letterbox
        // used for the frame.
        dc.PushTransform(new TranslateTransform(
            (ActualWidth - bounds.Width * scaleToPreview) / 2 - bounds.X * scaleToPreview,
            (ActualHeight - bounds.Height * scaleToPreview) / 2 - bounds.Y * scaleToPreview));
        dc.PushTransform(new ScaleTransform(scaleToPreview, scaleToPreview));
        if (CueAppearance.Fill?.Mode == TextFillMode.Shader)
        {
            var visual = overlay.CreateVisual(canvas.Width, canvas.Height, out var shader);
            shader?.Frame(ShaderTime, ShaderDuration, canvas.Width, canvas.Height);
            dc.DrawRectangle(new VisualBrush(visual)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, height),
                Stretch = Stretch.Fill,
            }, null, new Rect(0, 0, width, height));
        }
        else overlay.Draw(dc);
        // The accent outline marks the text bounds only in the positioning view.
        if (!FitText)
        {
            dc.DrawRectangle(null, new Pen(StudioAccent.Brush, 2), overlay.Bounds);
        }
        dc.Pop();
        dc.Pop();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        CaptureMouse();
        Move(e);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Move(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A release without a captured press is ignored.
        if (!IsMouseCaptured) return;
        Move(e);
        ReleaseMouseCapture();
    }

    private void Move(MouseEventArgs e)
    {
        var canvas = Canvas;
        var width = canvas.Width;
        var height = canvas.Height;
        var point = e.GetPosition(this);
        var scale = Math.Min(ActualWidth / width, ActualHeight / height);
        if (scale <= 0) return;
        // Example: a 400×225 control showing 1920×1080 has scale 0.2083 and no bars, so a click at
        // (100, 56) gives X 25 and Y about 24.9. Points in bars clamp to 0 or 100.
        var x = Math.Clamp((point.X - (ActualWidth - width * scale) / 2) / (width * scale) * 100, 0, 100);
        var y = Math.Clamp((point.Y - (ActualHeight - height * scale) / 2) / (height * scale) * 100, 0, 100);
        // Anchors and alignment are reset to centre together with the new X/Y.
        CueAppearance = CueAppearance with { X = x, Y = y, XAnchor = "center", YAnchor = "center", Align = "center" };
        InvalidateVisual();
        PositionChanged?.Invoke(x, y);
    }
}
