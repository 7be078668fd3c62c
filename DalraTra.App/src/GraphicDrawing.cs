/*
 * Builds WPF geometries for annotation graphics scaled into a bounding rectangle, and cuts any
 * geometry down to a fraction of its length for progressive drawing. Path picks a stroke shape for
 * each GraphicKind and places it with relative coordinates. Poly turns point lists into open
 * polyline figures. Partial flattens a geometry into straight segments with PreparedPath, then
 * draws only the first part of them.
 */
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

internal static class GraphicDrawing
{
    internal static Geometry Path(GraphicSettings g, Rect bounds, FormattedText? text, double unit)
    {
        // Maps a relative point in 0..1 into bounds; for example, bounds (10,20,100,50) and
        // P(0.5,0.8) give (60,60).
        Point P(double x, double y) => new(bounds.X + x * bounds.Width, bounds.Y + y * bounds.Height);
        Geometry geometry = g.Kind switch
        {
            GraphicKind.Checkmark => Poly(new[] { P(0.05, 0.50), P(0.38, 0.92), P(0.95, 0.08) }),
            GraphicKind.Cross => Poly(new[] { P(0.10, 0.10), P(0.90, 0.90) }, new[] { P(0.90, 0.10), P(0.10, 0.90) }),
            GraphicKind.Circle or GraphicKind.DrawCircle => new EllipseGeometry(bounds),
            GraphicKind.Arrow or GraphicKind.DrawArrow => Poly(new[] { P(0.05, 0.50), P(0.95, 0.50) }, new[] { P(0.65, 0.15), P(0.95, 0.50), P(0.65, 0.85) }),
            GraphicKind.Underline => Poly(new[] { P(0.0, 0.80), P(1.0, 0.80) }),
            GraphicKind.Marker => Poly(new[] { P(0.0, 0.40), P(1.0, 0.40) }, new[] { P(0.02, 0.60), P(0.98, 0.60) }),
            GraphicKind.Handwrite when text is not null => text.BuildGeometry(new Point(bounds.X + g.Padding * unit, bounds.Y + g.Padding * unit)),
            _ => new RectangleGeometry(bounds)
        };
        return geometry;
    }

    internal static Geometry Partial(Geometry source, double progress)
    {
        var prepared = new PreparedPath(source);
        return prepared.At(progress);
    }

    internal static Geometry Poly(params Point[][] strokes)
    {
        var g = new StreamGeometry();
        using (var context = g.Open())
            foreach (var stroke in strokes)
            {
                // Each stroke must hold at least one point, because stroke[0] fails on an empty
                // array.
                context.BeginFigure(stroke[0], isFilled: true, isClosed: false);
                context.PolyLineTo(stroke.Skip(1).ToArray(), true, false);
            }
        return g;
    }

    internal sealed class PreparedPath
    {
        private readonly List<(Point A, Point B, double Length, bool NewFigure)> segments = [];
        private readonly double length;

        internal PreparedPath(Geometry source)
        {
            // Flattening with an absolute tolerance of 0.2 reduces curves to polylines, so only
            // line and polyline segments need handling below.
            foreach (var figure in source.GetFlattenedPathGeometry(0.2, ToleranceType.Absolute).Figures)
            {
                var current = figure.StartPoint;
                var first = true;
                foreach (PathSegment item in figure.Segments)
                {
                    PointCollection points = item switch
                    {
                        PolyLineSegment poly => poly.Points,
                        LineSegment line => [line.Point],
                        _ => []
                    };
                    foreach (var next in points)
                    {
                        var segmentLength = (next - current).Length;
                        // Zero-length steps are dropped so At never divides by zero; first marks
                        // the first kept segment of each figure.
                        if (segmentLength > 0)
                        {
                            segments.Add((current, next, segmentLength, first));
                            first = false;
                        }
                        current = next;
                    }
                }
                // Closed figures such as the ellipse or rectangle get their closing edge added
                // explicitly.
                if (figure.IsClosed && (current - figure.StartPoint).Length > 0)
                    segments.Add((current, figure.StartPoint, (current - figure.StartPoint).Length, false));
            }
            length = segments.Sum(s => s.Length);
        }

        internal Geometry At(double progress)
        {
            // For a total length of 200 and progress 0.25, target is 50.
            var target = length * Math.Clamp(progress, 0, 1);
            var result = new StreamGeometry();
            using var context = result.Open();
            foreach (var segment in segments)
            {
                if (target <= 0) break;
                // Figures are opened unfilled and unclosed, so a partial shape renders as strokes
                // only.
                if (segment.NewFigure) context.BeginFigure(segment.A, false, false);
                // With segments of 30 and 40 and a target of 50, the first is drawn whole, leaving
                // 20. The second is drawn at 20/40 = 0.5, and the negative remainder ends the
                // loop.
                var fraction = Math.Min(1, target / segment.Length);
                context.LineTo(segment.A + (segment.B - segment.A) * fraction, true, false);
                target -= segment.Length;
            }
            return result;
        }
    }
}
