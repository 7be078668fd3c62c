using DalraTra.Core;

namespace DalraTra.App;

internal static class GpuPreparedTimedText
{
    /// <summary>
    /// Moves animated text whose words glow, change colour or reveal to the GPU for export: the
    /// background and each word, plain and at its peak, are drawn once as paint tiles placed by the
    /// layout, and per frame the GPU fades or blends them by the word timing, giving straight-alpha
    /// frames of the layer region. Karaoke fills, text shaders and moving words stay on the CPU and
    /// give null.
    /// </summary>
    internal static GpuFrameSession? TryCreate(TimelineClip clip, VideoFrameSize frame, VideoLayerRegion region, CueAppearance? layout,
        Action<LayerRenderBackend>? report, uint? requiredVendor = null, CancellationToken cancellation = default, bool highPrecision = false)
    {
        // KaraokeTextVisual redraws karaoke fills and shaded ink every frame; only timed animation
        // over plain ink is drawn from fixed layers.
        if (clip.Source.Kind == MediaKind.Graphic || !TextAnimation.Enabled(clip) || LyricsTiming.Enabled(clip)) return null;
        var style = SubtitleAppearance.Read(clip, true);
        if (style.Fill is { Mode: TextFillMode.Shader }) return null;
        var animation = TextAnimation.Read(clip);
        IReadOnlyList<TextAnimationPaint> painted;
        // Pop, scale and shake move the words themselves, which PrepareTimedPaint declines.
        try { painted = new TextOverlay(clip.TextOverride ?? clip.Cue!.Text, style, frame.Width, frame.Height, int.MaxValue)
            .PrepareTimedPaint(TextAnimation.Parts(clip, animation.Level), animation); }
        catch (NotSupportedException) { return null; }
        var phases = new List<TextAnimationPaint>();
        var tiles = new List<Gpu.GpuPaintTile>();
        foreach (var paint in painted)
        {
            cancellation.ThrowIfCancellationRequested();
            // A phase with nothing inside the region has no tile and no opacity.
            if (GpuLayerTiles.Placed(paint.Drawing, paint.EndDrawing, frame, region, layout) is not { } tile) continue;
            phases.Add(paint);
            tiles.Add(tile);
        }
        return Create(clip, tiles, phases, new VideoFrameSize(region.Width, region.Height), straightAlpha: true, report, requiredVendor, highPrecision);
    }

    public static GpuFrameSession? Create(TimelineClip clip, IReadOnlyList<Gpu.GpuPaintTile> glyphs, List<TextAnimationPaint> phases,
        VideoFrameSize frame, bool straightAlpha, Action<LayerRenderBackend>? report, uint? requiredVendor = null, bool highPrecision = false) =>
        glyphs.Count == 0 ? null :
        GpuFrameSession.Prepare(new Gpu.GpuPrepareRequest(Id: "timed-text", Usage: "preview-cache"),
            (device, _) =>
            {
                // A phase with an end drawing blends into it by its opacity instead of fading.
                if (!Gpu.GpuPaintRenderer.TryCreate(device, frame.Width, frame.Height, glyphs, out var r, out var reason))
                {
                report?.Invoke(new LayerRenderBackend(false, UiStrings.T($"GPU-Bildsystem im Fallback: {reason}", $"Falling back GPU paint system: {reason}"), true));
                return null;
                }
                // One opacity per glyph; phases must have at least as many entries as glyphs.
                var opacity = new float[glyphs.Count];
                return new Gpu.SharedLayerTexture(device, frame.Width, frame.Height,
                    (time, _, pixels, token) =>
                    {
                        // Converts layer time to source time, e.g. cue start 2, offset 1, time 5,
                        // rate 2 gives 2+1+8 = 11.
                        var sourceTime = (clip.Cue?.Start ?? 0) + clip.SourceOffset + (time - clip.SourceOffset) * clip.PlaybackRate;
                        for (var index = 0; index < opacity.Length; index++) opacity[index] = phases[index].Opacity(sourceTime);
                        try { r.Render(opacity, pixels, straightAlpha, token); }
                        catch (SharpGen.Runtime.SharpGenException exception) { throw new GpuRenderUnavailableException($"Direct3D: {exception.ResultCode}", exception); }
                    },
                    () => { r.Dispose(); device.Dispose(); });
            }, report, requiredVendor, highPrecision);
}
