using DalraTra.Core;
using DalraTra.Gpu;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Numerics;
using WpfMatrix = System.Windows.Media.Matrix;

namespace DalraTra.App;

internal static class GpuPreparedText
{
    /// <summary>
    /// Moves a still text layer with a built-in text shader to the GPU: the layer's background and
    /// its ink are drawn once, placed by the layout, and the shader runs per frame on the GPU,
    /// giving straight-alpha pixels of the layer region. Layers whose ink changes per frame
    /// (karaoke) or whose shader is user-written stay on the CPU and give null, as does a GPU
    /// that cannot start, which is reported.
    /// </summary>
    internal static GpuFrameSession? TryCreate(TimelineClip clip, VideoFrameSize frame, VideoLayerRegion region, DrawingVisual root,
        TextInkShader? ink, CueAppearance? layout, Action<LayerRenderBackend>? report, uint? requiredVendor = null, bool highPrecision = false)
    {
        // TextInkVisual.Compose puts the background in the root's own drawing and the ink in its
        // one child, which carries the shader.
        if (ink is null || root is KaraokeTextVisual || root.Children.Count != 1 || root.Children[0] is not DrawingVisual content
            || !ReferenceEquals(content.Effect, ink)) return null;
        var style = clip.Appearance?.Graphic?.TextStyle ?? SubtitleAppearance.Read(clip, true);
        if (style.Fill?.ShaderCode is not { } shader || !GpuTextSampling.Supports(shader)) return null;
        var canvas = new Size(frame.Width, frame.Height);

        string? reason;
        GpuTextRenderer? renderer = null;
        try
        {
            // The shader evaluates text coordinates, so output pixels are mapped back through the
            // layout; without one the canvas is the text's own frame.
            Matrix3x2? sampling = layout is null ? null : GpuTextSampling.For(PreviewTransform.MatrixFor(layout, canvas), frame);
            var bounds = new Vector4((float)ink.Bounds.X, (float)ink.Bounds.Y, (float)ink.Bounds.Z, (float)ink.Bounds.W);
            GpuTextRenderer.TryCreate(region.Width, region.Height, GpuLayerTiles.Layer(content.Drawing, frame, region, layout),
                GpuLayerTiles.Layer(root.Drawing, frame, region, layout), shader, bounds,
                out renderer, out reason, requiredVendor, new GpuTextRegion(region.X, region.Y, frame.Width, frame.Height), sampling, highPrecision);
        }
        catch (NotSupportedException exception) { reason = exception.Message; }
        if (renderer is null)
        {
            report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Text im Fallback: {reason}", $"Falling back GPU text: {reason}"), true));
            return null;
        }
        var active = renderer;
        report?.Invoke(new LayerRenderBackend(true, active.Adapter.Name, false));
        return new GpuFrameSession(active.Adapter.Name, (time, duration, pixels, token) =>
        {
            try { active.Render(time, duration, pixels, token, straightAlpha: true); }
            catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
        }, active.Dispose, report);
    }

    /// <summary>
    /// NaN and infinities are rejected explicitly; -0.0 and 3.0 count as whole, 2.5 does not.
    /// </summary>
    internal static bool IsWholeNumber(double number) => double.IsFinite(number) && number == Math.Round(number);
}
