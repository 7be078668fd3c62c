using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedGraphic
{
    private const string IdentityShader = "float4 StudioText(float2 uv,float4 color,float time,float duration){return color;}";

    public static GpuFrameSession? Create(TimelineClip clip, GlyphPlacement[] glyphs, Rect bounds, VideoFrameSize frame,
        System.Windows.Media.Matrix transform, string staticMask, bool straightAlpha,
        Action<LayerRenderBackend>? report)
    {
        // Only text graphics with at least one glyph get a GPU session; anything else returns null
        // for the caller to render another way.
        if (clip.Graphic is not { Content: GraphicContent.Text, Glyphs.Count: > 0 } graphic)
            return null;
        if (!Gpu.GpuTextRenderer.TryCreate(out var renderer, out var reason))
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

        return new Gpu.GpuSingleLayerSession(device =>
        {
            var active = renderer;
            active.Configure(new Gpu.GpuTextResources(device.Device1, new Gpu.Direct3D11ShaderCompiler(), IdentityShader,
                device.Device1.QueryInterrupt(out var interrupt).Success ? interrupt : null),
                graphic, glyphs, staticMask, Math.Max(1, (int)transform.M11));
            return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height,
                RevealEdge,
                (time, duration, output, token) =>
                {
                    try { active.Render(time, duration, output, token, revealEdge: RevealEdge(time), straightAlpha: straightAlpha); }
                    catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                },
                () => { active.Dispose(); device.Dispose(); },
                renderer.Arm);
        }, report);
    }
}
