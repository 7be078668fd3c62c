using System.Numerics;
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedGraphic
{
    private const string IdentityShader = "float4 StudioText(float2 uv,float4 color,float time,float duration){return color;}";

    /// <summary>
    /// Moves an animated graphic to the GPU for export, giving straight-alpha frames of the layer
    /// region: kinetic parts, pixel flight and light-trail segments are drawn once as paint tiles
    /// that the GPU moves and fades, and a reveal wipes shape and ink, drawn once, in along the
    /// output's x axis. Draw-on, pop and pulse graphics, user-written text shaders and layouts the
    /// tiles cannot follow stay on the CPU and give null.
    /// </summary>
    internal static GpuFrameSession? TryCreate(TimelineClip clip, VideoFrameSize frame, VideoLayerRegion region, DrawingVisual root,
        TextInkShader? ink, CueAppearance? layout, Action<LayerRenderBackend>? report, uint? requiredVendor = null,
        CancellationToken cancellation = default, bool highPrecision = false)
    {
        if (clip.Appearance?.Graphic is not { } graphic) return null;
        var transform = layout is null ? Matrix.Identity : PreviewTransform.MatrixFor(layout, new Size(frame.Width, frame.Height));
        if (KineticSettings.IsKinetic(graphic))
        {
            // Moving tiles are placed on the whole canvas by scale and offset alone, so a rotated,
            // mirrored or cropped layout stays on the CPU.
            if (region != VideoLayerRegion.Full(frame) || transform.M12 != 0 || transform.M21 != 0 || transform.M11 <= 0 || transform.M22 <= 0
                || layout is { CropLeft: not 0 } or { CropTop: not 0 } or { CropRight: not 0 } or { CropBottom: not 0 }) return null;
            var motion = new KineticDrawing(clip, frame.Width, frame.Height);
            // Flight quads are projected straight onto the canvas.
            if (motion.Flight is { } flight)
                return transform.IsIdentity ? GpuPreparedPixelFlight.Create(flight, frame, report, straight: true, requiredVendor, highPrecision) : null;
            // Each box is its part snapped out to whole pixels with 2 pixels to spare, as pixel
            // flight cuts its textures.
            var boxes = motion.Parts.Select(p => new Rect(Math.Floor(p.Bounds.X) - 2, Math.Floor(p.Bounds.Y) - 2,
                Math.Ceiling(p.Bounds.Right) - Math.Floor(p.Bounds.X) + 4, Math.Ceiling(p.Bounds.Bottom) - Math.Floor(p.Bounds.Y) + 4)).ToList();
            return GpuPreparedKinetic.Create(motion, boxes, new Gpu.GpuPaintPlacement[boxes.Count], transform, frame, report, straight: true,
                requiredVendor, highPrecision);
        }
        if (graphic.Kind == GraphicKind.LightTrail)
        {
            var trail = GraphicOverlay.PrepareTrail(clip, frame.Width, frame.Height);
            var parts = new List<LightTrailDrawing.Part>();
            var tiles = new List<Gpu.GpuPaintTile>();
            foreach (var part in trail.Parts)
            {
                cancellation.ThrowIfCancellationRequested();
                // A segment outside the region has no tile and no opacity.
                if (GpuLayerTiles.Placed(part.Drawing, null, frame, region, layout) is not { } tile) continue;
                parts.Add(part);
                tiles.Add(tile);
            }
            return GpuPreparedLightTrail.Create(trail, parts, tiles, new VideoFrameSize(region.Width, region.Height), report,
                straightAlpha: true, requiredVendor, highPrecision);
        }
        // TextInkVisual.Compose puts the shape in the root's own drawing and the text in its one
        // child, which carries the text shader if there is one.
        if (graphic.Animation != GraphicAnimation.Reveal || root.Children.Count != 1 || root.Children[0] is not DrawingVisual content
            || !ReferenceEquals(content.Effect, ink)) return null;
        // The wipe runs along the output's x axis, so the layout may scale and move the graphic but
        // not turn or mirror it.
        if (transform.M12 != 0 || transform.M21 != 0 || transform.M11 <= 0) return null;
        var bounds = GraphicOverlay.Measure(clip, frame.Width, frame.Height);
        var shader = IdentityShader;
        var textBounds = new Vector4((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
        if (ink is not null)
        {
            if (graphic.TextStyle?.Fill?.ShaderCode is not { } code || !GpuTextSampling.Supports(code)) return null;
            shader = code;
            textBounds = new((float)ink.Bounds.X, (float)ink.Bounds.Y, (float)ink.Bounds.Z, (float)ink.Bounds.W);
        }
        var glyphs = GpuLayerTiles.Layer(content.Drawing, frame, region, layout);
        cancellation.ThrowIfCancellationRequested();
        return Create(clip, glyphs, bounds, frame, transform, GpuLayerTiles.Layer(root.Drawing, frame, region, layout), straightAlpha: true,
            report, region, shader, textBounds, requiredVendor, highPrecision);
    }

    /// <summary>
    /// The reveal session: glyphs (the ink) and the static shape under it, both premultiplied BGRA of
    /// the region, are shaded per frame and clipped at the reveal edge.
    /// </summary>
    public static GpuFrameSession? Create(TimelineClip clip, byte[] glyphs, Rect bounds, VideoFrameSize frame,
        System.Windows.Media.Matrix transform, byte[] staticMask, bool straightAlpha,
        Action<LayerRenderBackend>? report, VideoLayerRegion region, string shader, Vector4 textBounds,
        uint? requiredVendor = null, bool highPrecision = false)
    {
        // Only graphics get a GPU session; anything else returns null for the caller to render
        // another way.
        if (clip.Appearance?.Graphic is not { } graphic)
            return null;
        string? reason;
        Gpu.GpuTextRenderer? renderer = null;
        try
        {
            // The shader evaluates graphic coordinates, so output pixels are mapped back through
            // the layout.
            Matrix3x2? sampling = transform.IsIdentity ? null : GpuTextSampling.For(transform, frame);
            Gpu.GpuTextRenderer.TryCreate(region.Width, region.Height, glyphs, staticMask, shader, textBounds, out renderer, out reason,
                requiredVendor, new Gpu.GpuTextRegion(region.X, region.Y, frame.Width, frame.Height), sampling, highPrecision);
        }
        catch (NotSupportedException exception) { reason = exception.Message; }
        if (renderer is null)
        {
            report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Text im Fallback: {reason}", $"Falling back GPU text: {reason}"), true));
            return null;
        }

        double RevealEdge(double time)
        {
            var reveal = GraphicMotion.At(graphic, time).Reveal;
            // Returns -1 when nothing is revealed and one pixel past the frame when fully
            // revealed, so the shader clips all or nothing.
            if (reveal <= 0) return -1;
            if (reveal >= 1) return frame.Width + 1;
            var edge = bounds.Left + bounds.Width * reveal;
            if (edge <= 0) return -1;
            // Maps the edge into device pixels and rounds to sixteenths; halving then snaps to
            // eighths, e.g. 100.3 px with identity transform gives 1605, then 803, then 100.375.
            var subpixel = Math.Floor(((float)edge * (float)transform.M11 + (float)transform.OffsetX) * 16 + 0.5);
            return Math.Floor((subpixel + 1) / 2) / 8;
        }

        var active = renderer;
        report?.Invoke(new LayerRenderBackend(true, active.Adapter.Name, false));
        return new GpuFrameSession(active.Adapter.Name, (time, duration, output, token) =>
        {
            var edge = RevealEdge(time);
            // Nothing revealed yet: the frame is fully transparent without touching the GPU.
            if (edge < 0) { Array.Clear(output); return; }
            try { active.Render(time, duration, output, token, revealEdge: edge, straightAlpha: straightAlpha); }
            catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
        }, active.Dispose, report);
    }
}
