using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// The stage spotlight graphic: a cone of light from the top centre of its box down to a pool of
/// light on the floor. Color is the light and Stroke its bright core; the clip's position and rotation
/// aim it, and the cue fades bring it in and out.
/// </summary>
internal static class SpotlightDrawing
{
    internal static void Draw(DrawingContext dc, GraphicSettings g, Rect bounds)
    {
        var light = Colour(g.Color);
        var core = Colour(g.Stroke);
        double centre = bounds.X + bounds.Width / 2, top = bounds.Y, bottom = bounds.Bottom;
        // The pool sits on the floor line; its height is a fifth of the box, so the cone ends in it.
        double poolHeight = bounds.Height * 0.2;
        double floor = bottom - poolHeight / 2;
        dc.DrawGeometry(Fade(light, 0.55, 0.08, top, floor), null, Cone(centre, top, floor, bounds.Width * 0.04, bounds.Width / 2));
        // The narrower core beam is brighter and dies out sooner.
        dc.DrawGeometry(Fade(core, 0.7, 0, top, floor), null, Cone(centre, top, floor, bounds.Width * 0.015, bounds.Width * 0.2));
        var pool = new RadialGradientBrush(Alpha(light, 0.6), Alpha(light, 0));
        pool.GradientStops.Insert(1, new GradientStop(Alpha(core, 0.35), 0.35));
        pool.Freeze();
        dc.DrawEllipse(pool, null, new Point(centre, floor), bounds.Width / 2, poolHeight / 2);
        // The lamp itself: a small bright glow at the source.
        var lamp = new RadialGradientBrush(Alpha(core, 1), Alpha(light, 0));
        lamp.Freeze();
        dc.DrawEllipse(lamp, null, new Point(centre, top), bounds.Width * 0.06, bounds.Width * 0.06);
    }

    private static StreamGeometry Cone(double centre, double top, double floor, double topHalf, double floorHalf)
    {
        var cone = new StreamGeometry();
        using (var path = cone.Open())
        {
            path.BeginFigure(new Point(centre - topHalf, top), true, true);
            path.LineTo(new Point(centre + topHalf, top), false, false);
            path.LineTo(new Point(centre + floorHalf, floor), false, false);
            path.LineTo(new Point(centre - floorHalf, floor), false, false);
        }
        cone.Freeze();
        return cone;
    }

    private static Brush Fade(Color colour, double from, double to, double top, double floor)
    {
        var brush = new LinearGradientBrush(Alpha(colour, from), Alpha(colour, to), new Point(0, top), new Point(0, floor)) { MappingMode = BrushMappingMode.Absolute };
        brush.Freeze();
        return brush;
    }

    private static Color Colour(string value) => ((SolidColorBrush)TextOverlay.ColorBrush(value, Brushes.White)).Color;

    /// <summary>Scales the colour's own alpha, so a translucent #AARRGGBB light stays translucent.</summary>
    private static Color Alpha(Color colour, double opacity) => Color.FromArgb((byte)Math.Round(colour.A * Math.Clamp(opacity, 0, 1)), colour.R, colour.G, colour.B);
}
