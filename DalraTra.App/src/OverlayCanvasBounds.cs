/*
 * Finds where a clip's overlay lands in the frame and keeps it inside the frame. Bounds measures
 * either the graphic or the text layout, pads it for stroke, shadow or background plate scaled to
 * the frame, and maps it through the appearance's preview matrix. Constrain uses Bounds to shrink
 * the appearance uniformly, measure again, then shift it inside the frame.
 */
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

// Frame-space bounds of a clip's overlay content (graphic, or text with its
// outline/shadow/plate inset) under a CueAppearance.
internal static class OverlayCanvasBounds {
    internal static Rect Bounds(TimelineClip clip, CueAppearance a, VideoFrameSize frame) {
        // Padding is in units of a 1080 short side: a 3840x2160 frame gives 2.0.
        var factor = Math.Min(frame.Width, frame.Height) / 1080.0;
        Rect inner;
        if (a.Graphic is { } g) {
            inner = GraphicOverlay.Measure(clip, frame.Width, frame.Height, g);
            inner.Inflate((g.StrokeWidth + g.Shadow) * factor, (g.StrokeWidth + g.Shadow) * factor);
        }
        else {
            var s = SubtitleAppearance.Read(clip, true);
            inner = new TextOverlay(clip.TextOverride ?? clip.Cue.Text, s, frame.Width, frame.Height, int.MaxValue).Bounds;
            // Text padding is the larger of the outline width or half the shadow.
            var w = Math.Max(s.OutlineWidth, s.Shadow / 2.0) * factor;
            var plate = TextOverlay.ColorBrush(s.Background, Brushes.Transparent) is SolidColorBrush b && b.Color.A > 0;
            // A visible solid plate (alpha > 0) without YouTubeBox pads at least 8 x 4 units, so
            // 16 x 8 px at factor 2.
            inner.Inflate(Math.Max(w, plate && !s.YouTubeBox ? 8 * factor : 0), Math.Max(w, plate && !s.YouTubeBox ? 4 * factor : 0));
        }
        // TransformBounds returns the axis-aligned box of the transformed rectangle, so rotation
        // enlarges it.
        return new MatrixTransform(PreviewTransform.MatrixFor(a, new Size(frame.Width, frame.Height))).TransformBounds(inner);
    }

    // Keep content inside the export frame by uniformly shrinking then
    // translating. Only clips carrying a Cue or a graphic are constrained.
    internal static CueAppearance? Constrain(TimelineClip clip, CueAppearance? appearance, VideoFrameSize frame) {
        // Returns the input unchanged when it is null, KeepInsideFrame is off, or the clip has
        // neither a Cue nor a graphic.
        if (appearance is not { KeepInsideFrame: true } || clip.Cue is null && appearance.Graphic is null) return appearance;
        var box = Bounds(clip, appearance, frame);
        // Never enlarges: a 2400-wide box in a 1920 frame gives 0.8.
        var scale = Math.Min(1, Math.Min(frame.Width / Math.Max(1, box.Width), frame.Height / Math.Max(1, box.Height)));
        // Scaling moves the box as well, so it is measured again before shifting.
        if (scale < 1) { appearance = appearance with { ScaleX = Math.Max(0.01, appearance.ScaleX * scale), ScaleY = Math.Max(0.01, appearance.ScaleY * scale) }; box = Bounds(clip, appearance, frame); }
        // A left overflow takes precedence: Left = -30 gives dx = 30.
        var dx = box.Left < 0 ? -box.Left : box.Right > frame.Width ? frame.Width - box.Right : 0;
        var dy = box.Top < 0 ? -box.Top : box.Bottom > frame.Height ? frame.Height - box.Bottom : 0;
        return appearance with { X = appearance.X + dx, Y = appearance.Y + dy };
    }
}
