using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedTimedText
{
    public static GpuFrameSession? Create(TimelineClip clip, GlyphPlacement[] glyphs, List<TextAnimationPaint> phases,
        VideoFrameSize frame, string paintMask, bool straightAlpha, Action<LayerRenderBackend>? report) =>
        string.IsNullOrWhiteSpace(paintMask) ? null :
        new Gpu.GpuPreparedLayerFrame(new Gpu.GpuPrepareRequest(Id: "timed-text", Usage: "preview-cache"),
            (device, _) =>
            {
                if (!Gpu.GpuPaintRenderer.TryCreate(out var r, out var reason))
                {
                report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Bildsystem im Fallback: {reason}", $"Falling back GPU paint system: {reason}"), true));
                return null;
                }
                // Configuration fails when wrapped glyphs cannot be matched to the mask; the
                // renderer is disposed before reporting.
                if (!r.Configure(glyphs, paintMask))
                {
                    r.Dispose();
                    report?.Invoke(new LayerRenderBackend(false, UiStrings.T("GPU-Textmaske im Fallback: wrap-split-Glyphen in der GPU-Maske nicht zuordenbar.", "Falling back GPU text mask: wrap-split paired glyphs are ambiguous in GPU mask."), true));
                    return null;
                }
                // One opacity per glyph; phases must have at least as many entries as glyphs.
                var opacity = new float[glyphs.Length];
                return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height,
                    null, (time, _, pixels, token) =>
                    {
                        // Converts layer time to source time, e.g. cue start 2, offset 1, time 5,
                        // rate 2 gives 2+1+8 = 11.
                        var sourceTime = (clip.Cue?.Start ?? 0) + clip.SourceOffset + (time - clip.SourceOffset) * clip.PlaybackRate;
                        for (var index = 0; index < opacity.Length; index++) opacity[index] = phases[index].Opacity(sourceTime);
                        try { r.Render(opacity, pixels, straightAlpha, token); }
                        catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                    },
                    () => { r.Dispose(); device.Dispose(); });
            });
}
