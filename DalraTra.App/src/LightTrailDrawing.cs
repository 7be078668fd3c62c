/*
 * Builds a light trail as 256 frozen drawing pieces laid along a path taken from the settings, and
 * draws them with a per-piece opacity for a given time. The constructor samples the path at 257
 * evenly spaced parameter values in the unit square, maps them into the box and accumulates arc
 * length. Each piece is then tagged with its position as a fraction of that length. Draw asks the
 * settings for each piece's opacity from that position and the time, unless the whole path is
 * requested.
 */
using System.Windows;
using System.Windows.Media;

namespace DalraTra.App;

internal sealed class LightTrailDrawing
{
    private readonly DalraTra.Core.GraphicSettings graphic;
    private readonly DalraTra.Core.LightTrailSettings path;
    internal IReadOnlyList<Part> Parts { get; }
    internal Rect Bounds { get; }

    internal sealed record Part(DrawingGroup Drawing, double Position);

    internal LightTrailDrawing(DalraTra.Core.GraphicSettings graphic, Rect box, double unit)
    {
        this.graphic = graphic;
        // Fallback settings used when the graphic has no light trail configured; the editor uses
        // the same values.
        path = graphic.LightTrail ?? new DalraTra.Core.LightTrailSettings(0.15, .75, .15, .05, .85, .05, .85, .75, .28, 22, 1);
        var points = new Point[257]; var lengths = new double[257];
        for (int i = 0; i <= 256; i++)
        {
            var (x, y) = path.Point(i / 256d);
            points[i] = new Point(box.Left + x * box.Width, box.Top + y * box.Height);
            // Cumulative arc length, so lengths[^1] is the total path length in pixels.
            if (i > 0) lengths[i] = lengths[i - 1] + (points[i] - points[i - 1]).Length;
        }
        var parts = new List<Part>(); Rect bounds = Rect.Empty;
        var color = DalraTra.App.TextOverlay.ColorBrush(graphic.Color, Brushes.Gold);
        var stroke = DalraTra.App.TextOverlay.ColorBrush(graphic.Stroke, Brushes.White);
        for (int i = 0; i < 256; i++)
        {
            // Midpoint of segment i as a fraction of total length; a path of near-zero length
            // falls back to even index spacing, e.g. i = 0 gives 0.5 / 256.
            double p = lengths[^1] > 1e-9 ? (lengths[i] + lengths[i + 1]) / (2 * lengths[^1]) : (i + .5) / 256;
            // Size factor grows cubically from 1 at the start to EndScale at the end, e.g.
            // EndScale 3 at p = 0.5 gives 1 + 2 × 0.125 = 1.25.
            double progression = 1 + (path.EndScale - 1) * Math.Pow(p, 3);
            double width = Math.Max(.5, graphic.StrokeWidth) * unit * progression;
            double glow = path.Glow * unit * progression;
            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                void Seg(Brush brush, double size, double opacity)
                {
                    dc.PushOpacity(opacity);
                    dc.DrawLine(new Pen(brush, size) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, points[i], points[i + 1]);
                    dc.Pop();
                }
                // Three wide, faint glow passes, then a halo twice the stroke width and the
                // full-opacity core on top.
                if (glow > 0) { Seg(color, width + glow * 2, .035); Seg(color, width + glow, .07); Seg(color, width + glow * .45, .16); }
                Seg(color, width * 2, .65); Seg(stroke, width, 1);
            }
            // Frozen pieces are only drawn afterwards; Bounds covers every piece including its
            // glow.
            group.Freeze(); parts.Add(new Part(group, p)); bounds.Union(group.Bounds);
        }
        Parts = parts; Bounds = bounds;
    }

    internal float Opacity(Part part, double time) => path.Opacity(part.Position, time, graphic);

    internal void Draw(DrawingContext dc, double time, bool wholePath = false)
    {
        foreach (var part in Parts)
        {
            double opacity = wholePath ? 1f : Opacity(part, time);
            if (opacity <= 0) continue;
            dc.PushOpacity(opacity);
            dc.DrawDrawing(part.Drawing);
            dc.Pop();
        }
    }
}
