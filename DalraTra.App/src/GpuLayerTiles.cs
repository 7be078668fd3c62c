using DalraTra.Core;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalraTra.App;

/// <summary>
/// Draws a prepared layer's fixed parts once with WPF, as premultiplied BGRA the GPU renderers
/// upload, so per frame the GPU only blends, moves or shades them.
/// </summary>
internal static class GpuLayerTiles
{
    /// <summary>
    /// One drawing placed by the layout over the whole canvas, cut to the layer region.
    /// </summary>
    internal static byte[] Layer(Drawing? drawing, VideoFrameSize frame, VideoLayerRegion region, CueAppearance? layout)
    {
        var layer = new DrawingVisual();
        using (var context = layer.RenderOpen()) if (drawing is not null) context.DrawDrawing(drawing);
        var bitmap = new RenderTargetBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(layout is null ? layer : TextInkVisual.Position(layer, layout, frame));
        var pixels = new byte[region.Width * region.Height * 4];
        bitmap.CopyPixels(new Int32Rect(region.X, region.Y, region.Width, region.Height), pixels, region.Width * 4, 0);
        return pixels;
    }

    /// <summary>
    /// A drawing, and the one it blends into, placed by the layout and cut to the pixels both can
    /// cover inside the region; the tile stands at that place in the region. Null when nothing of
    /// it falls inside.
    /// </summary>
    internal static Gpu.GpuPaintTile? Placed(Drawing drawing, Drawing? end, VideoFrameSize frame, VideoLayerRegion region, CueAppearance? layout)
    {
        var bounds = drawing.Bounds;
        if (end is not null) bounds.Union(end.Bounds);
        if (bounds.IsEmpty) return null;
        if (layout is not null) bounds = new MatrixTransform(PreviewTransform.MatrixFor(layout, new Size(frame.Width, frame.Height))).TransformBounds(bounds);
        // One pixel either side holds the antialiased edge.
        bounds.Inflate(1, 1);
        bounds.Intersect(new Rect(region.X, region.Y, region.Width, region.Height));
        if (bounds.IsEmpty) return null;
        int left = (int)Math.Floor(bounds.Left), top = (int)Math.Floor(bounds.Top);
        var area = new Int32Rect(left, top, (int)Math.Ceiling(bounds.Right) - left, (int)Math.Ceiling(bounds.Bottom) - top);
        if (area.Width < 1 || area.Height < 1) return null;
        byte[] Pixels(Drawing source)
        {
            var layer = new DrawingVisual();
            using (var context = layer.RenderOpen()) context.DrawDrawing(source);
            return Render(layout is null ? layer : TextInkVisual.Position(layer, layout, frame), area);
        }
        return new(left - region.X, top - region.Y, area.Width, area.Height, Pixels(drawing), end is null ? null : Pixels(end));
    }

    /// <summary>
    /// A drawing cut to a whole-pixel box, for layers whose placements or quads put every tile
    /// anew each frame; it rests at the surface origin.
    /// </summary>
    internal static Gpu.GpuPaintTile Box(Drawing drawing, Rect box)
    {
        var layer = new DrawingVisual();
        using (var context = layer.RenderOpen()) context.DrawDrawing(drawing);
        var area = new Int32Rect((int)box.X, (int)box.Y, (int)box.Width, (int)box.Height);
        return new(0, 0, area.Width, area.Height, Render(layer, area));
    }

    private static byte[] Render(Visual content, Int32Rect area)
    {
        // The area's corner is moved to the bitmap's origin, so only the area is drawn.
        var shifted = new ContainerVisual { Transform = new TranslateTransform(-area.X, -area.Y) };
        shifted.Children.Add(content);
        var bitmap = new RenderTargetBitmap(area.Width, area.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(shifted);
        var pixels = new byte[area.Width * area.Height * 4];
        bitmap.CopyPixels(pixels, area.Width * 4, 0);
        return pixels;
    }
}
