namespace DalraTra.Core;

/// <summary>
/// Keeps a video or image layer marked KeepInsideFrame inside the frame, with the geometry export
/// uses: the source is fitted into the frame keeping its aspect ratio, cut by the crop window (a
/// share of the whole frame), scaled and rotated about the frame centre and moved by X/Y frame
/// pixels. Text and graphic layers, whose size comes from rendered text, are left to
/// <see cref="ProjectTimeline.OverlayConstraint"/>.
/// </summary>
public static class CanvasBounds
{
    public static CueAppearance? Constrain(TimelineClip clip, CueAppearance? appearance, VideoFrameSize frame)
    {
        if (appearance is not { KeepInsideFrame: true } || Bounds(clip, appearance, frame) is not { } box) return appearance;
        // Uniformly shrinks, never enlarges; the bounds are measured again because scaling moves the edges.
        var scale = Math.Min(1, Math.Min(frame.Width / Math.Max(1, box.Right - box.Left), frame.Height / Math.Max(1, box.Bottom - box.Top)));
        if (scale < 1)
        {
            appearance = appearance with { ScaleX = Math.Max(.01, appearance.ScaleX * scale), ScaleY = Math.Max(.01, appearance.ScaleY * scale) };
            box = Bounds(clip, appearance, frame)!.Value;
        }
        // Left and top overflow are fixed first, as in the overlay constraint.
        var dx = box.Left < 0 ? -box.Left : box.Right > frame.Width ? frame.Width - box.Right : 0;
        var dy = box.Top < 0 ? -box.Top : box.Bottom > frame.Height ? frame.Height - box.Bottom : 0;
        return appearance with { X = appearance.X + dx, Y = appearance.Y + dy };
    }

    /// <summary>Frame-space box of the visible picture, or null for a layer without a picture size
    /// or with nothing left after cropping.</summary>
    private static (double Left, double Top, double Right, double Bottom)? Bounds(TimelineClip clip, CueAppearance a, VideoFrameSize frame)
    {
        if (clip.AudioOnly || clip.Source.Kind is not (MediaKind.Video or MediaKind.Image)
            || clip.Source.Width is not > 0 || clip.Source.Height is not > 0) return null;
        double width = clip.Source.Width.Value, height = clip.Source.Height.Value;
        double cx = frame.Width / 2.0, cy = frame.Height / 2.0, fit = Math.Min(frame.Width / width, frame.Height / height);
        double left = Math.Max(cx - width * fit / 2, frame.Width * a.CropLeft), right = Math.Min(cx + width * fit / 2, frame.Width * (1 - a.CropRight));
        double top = Math.Max(cy - height * fit / 2, frame.Height * a.CropTop), bottom = Math.Min(cy + height * fit / 2, frame.Height * (1 - a.CropBottom));
        if (right <= left || bottom <= top) return null;
        double r = a.Rotation * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
        var corners = new[] { (left, top), (right, top), (left, bottom), (right, bottom) }.Select(p =>
        {
            double u = (p.Item1 - cx) * a.ScaleX, v = (p.Item2 - cy) * a.ScaleY;
            return (X: cx + a.X + cos * u - sin * v, Y: cy + a.Y + sin * u + cos * v);
        }).ToArray();
        return (corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
    }
}
