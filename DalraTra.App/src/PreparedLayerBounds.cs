using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// The part of the output frame a prepared text or graphic layer can paint, so the export encodes
/// only that region instead of a mostly transparent full frame.
/// </summary>
internal static class PreparedLayerBounds
{
    /// <summary>
    /// The layer's box plus room for outline, shadow, pointer and pop or pulse growth, placed through
    /// <paramref name="layout"/> and rounded out to even pixels inside the frame. Layers that travel
    /// over the frame (kinetic text, light trails, moving letters) keep the full frame.
    /// </summary>
    internal static VideoLayerRegion For(TimelineClip clip, VideoFrameSize frame, CueAppearance? layout)
    {
        var full = VideoLayerRegion.Full(frame);
        double unit = Math.Min(frame.Width, frame.Height) / 1080d;
        Rect content;
        double margin;
        if (clip.Appearance?.Graphic is { } graphic)
        {
            if (graphic.Kind == GraphicKind.LightTrail || KineticSettings.IsKinetic(graphic)) return full;
            content = GraphicOverlay.Measure(clip, frame.Width, frame.Height);
            var text = graphic.TextStyle;
            margin = (graphic.StrokeWidth + graphic.Shadow + graphic.PointerSize + (text is null ? 0 : text.OutlineWidth * 2 + text.Shadow)) * unit;
            // Eased pop and pulse scale about the centre and may overshoot the box a little.
            if (graphic.Animation is GraphicAnimation.Pop or GraphicAnimation.Pulse) margin += Math.Max(content.Width, content.Height) * 0.15;
        }
        else if (clip.Cue is not null || clip.TextOverride is not null)
        {
            if (TextAnimation.Enabled(clip)) return full;
            var style = SubtitleAppearance.Read(clip, true);
            content = new TextOverlay(clip.TextOverride ?? clip.Cue?.Text ?? "", style, frame.Width, frame.Height).Bounds;
            // Karaoke bars and underlines sit just outside the text lines.
            margin = (style.OutlineWidth * 2 + style.Shadow + style.Size * 0.25) * unit;
        }
        else return full;
        content.Inflate(margin + 2, margin + 2);
        if (layout is not null) content = new MatrixTransform(PreviewTransform.MatrixFor(layout, new Size(frame.Width, frame.Height))).TransformBounds(content);
        content.Intersect(new Rect(0, 0, frame.Width, frame.Height));
        if (content.IsEmpty || content.Width < 1 || content.Height < 1) return full;
        int left = (int)Math.Floor(content.Left) & ~1, top = (int)Math.Floor(content.Top) & ~1;
        int right = Math.Min(frame.Width, (int)Math.Ceiling(content.Right)), bottom = Math.Min(frame.Height, (int)Math.Ceiling(content.Bottom));
        // Even sizes where the frame allows, for encoders that subsample chroma.
        if ((right - left) % 2 != 0 && right < frame.Width) right++;
        if ((bottom - top) % 2 != 0 && bottom < frame.Height) bottom++;
        return new VideoLayerRegion(left, top, right - left, bottom - top);
    }
}
