namespace DalraTra.App;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalraTra.Core;

/// 1.2 displayed blur samples only the active region and keeps the outside crisp.
internal static class RegionalBlurVisual
{
    internal static ContainerVisual Create(
        ContainerVisual source,
        Size frame,
        EffectRegion region,
        BlurEffect blur)
    {
        // The frame size in device-independent units; the region is given as fractions of it.
        Rect bounds = new(frame);
        DrawingVisual blurred = new() { Effect = blur };
        using (DrawingContext draw = blurred.RenderOpen())
        {
            // An absolute Viewbox with Fill and no auto layout maps the source one to one onto the
            // frame, so both copies line up.
            draw.DrawRectangle(
                new VisualBrush(source)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = bounds,
                    Stretch = Stretch.Fill,
                    AutoLayoutContent = false,
                },
                null,
                bounds);
        }
        // Region fractions are scaled to pixels, e.g. X 0.25 on a 1920 wide frame starts the clip
        // at 480.
        ContainerVisual individually = new()
        {
            Clip = new RectangleGeometry(new Rect(
                region.X * frame.Width,
                region.Y * frame.Height,
                region.Width * frame.Width,
                region.Height * frame.Height)),
        };
        individually.Children.Add(blurred);
        // EvenOdd over the frame plus the region leaves a frame with a hole, so the crisp copy
        // draws only outside the region.
        GeometryGroup outside = new() { FillRule = FillRule.EvenOdd };
        outside.Children.Add(new RectangleGeometry(bounds));
        outside.Children.Add(individually.Clip);
        DrawingVisual crisp = new() { Clip = outside };
        using (DrawingContext draw = crisp.RenderOpen())
        {
            draw.DrawRectangle(
                new VisualBrush(source)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = bounds,
                    Stretch = Stretch.Fill,
                    AutoLayoutContent = false,
                },
                null,
                bounds);
        }
        // The blurred copy is added last and is drawn above the crisp one.
        return new ContainerVisual { Children = { crisp, individually } };
    }
}
