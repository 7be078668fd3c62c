using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Placement of a recorded media title: the same text box and preview matrix as any text overlay
/// (OverlayCanvasBounds, TextOverlay, PreviewTransform), except that a title always stays inside
/// the canvas.
/// </summary>
internal static class CaptureTitleLayout
{
    /// <summary>Keep-inside-frame is forced on, so a title can never be dragged or scaled off the canvas.</summary>
    internal static CueAppearance Constrain(TimelineClip clip, CueAppearance appearance, VideoFrameSize frame) =>
        OverlayCanvasBounds.Constrain(clip, appearance with { KeepInsideFrame = true }, frame)!;

    /// <summary>
    /// The live title as a transparent canvas-sized frame with the text already placed, because a
    /// title track has no capture layout of its own that the preview could apply.
    /// </summary>
    internal static BitmapSource Render(string text, CueStyle style, CueAppearance? layout, VideoFrameSize frame)
    {
        var overlay = new TextOverlay(text, style, frame.Width, frame.Height);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new MatrixTransform(PreviewTransform.MatrixFor(layout ?? AppearanceRules.Default, new Size(frame.Width, frame.Height))));
            overlay.Draw(context);
            context.Pop();
        }
        var bitmap = new RenderTargetBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Frozen so the preview may keep and draw it from its own render pass.
        bitmap.Freeze();
        return bitmap;
    }
}
