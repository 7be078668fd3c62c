namespace DalraTra.Core;

/// <summary>
/// Rules of the plain NVIDIA route of VideoExport.Plan: video is decoded by NVDEC, placed with
/// scale_cuda/overlay_cuda and encoded by NVENC; only titles and graphics are prepared on the CPU
/// and uploaded. HDR projects take NvidiaHdrPipeline instead.
/// </summary>
internal static class NvidiaVideoPipeline
{
    /// <summary>Why the project needs another exporter, or null when this route can render it.</summary>
    internal static string? Unsupported(ProjectTimeline timeline, VideoExportOptions options)
    {
        if (!ExportEncoding.IsNvidia(options.Encoder))
            return "Der GPU-Bildpfad benötigt einen NVIDIA-Encoder / The GPU frame path requires an NVIDIA encoder.";
        if (options.ColorMode == ExportColorMode.Hdr) return NvidiaHdrPipeline.Unsupported(timeline, options);
        // Spotify Canvas is always encoded with x264.
        if (SpotifyCanvas.Selected(timeline, options))
            return "Spotify Canvas wird auf der CPU codiert / Spotify Canvas is encoded on the CPU.";
        foreach (var track in timeline.Tracks.Where(t => t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic))
        {
            var clips = track.Clips.Where(c => !c.AudioOnly).ToArray();
            if (clips.Length == 0) continue;
            // Effects and video crossfades are CPU filters, which cannot run on CUDA frames.
            if (timeline.EffectTracks(track).Any(t => t.Clips.Count > 0) || (track.Kind == TrackKind.Video && timeline.Transitions(track).Count > 0))
                return "Effekte oder Überblendungen benötigen CPU-Bildaufbau / Effects or crossfades require CPU composition.";
            foreach (var clip in clips)
            {
                // Titles and graphics are rendered, faded and styled on the CPU before the upload.
                if (clip.Source.Kind is MediaKind.Title or MediaKind.Graphic) continue;
                if (clip.Source.Kind != MediaKind.Video || clip.IsReversed || clip.Source.IsOffline ||
                    clip.Source.VideoCodec is not ("h264" or "hevc" or "av1") ||
                    clip.Source.Width is not >= 144 || clip.Source.Height is not >= 144 || !SupportedColor(clip.Source.Color))
                    return "Diese Quelle benötigt CPU-Decodierung / This source requires CPU decoding.";
                if (ClipEnvelope.In(clip, track) > 0 || ClipEnvelope.Out(clip, track) > 0)
                    return "Ein- und Ausblendungen von Videos benötigen CPU-Bildaufbau / Video fades require CPU composition.";
                // Position, scale, rotation, crop and background removal are placed on the GPU
                // (NvidiaLayerTransform); everything else about the look needs the CPU filters.
                if (clip.Appearance is { } look && (look.ScaleX <= 0 || look.ScaleY <= 0 || look with
                    {
                        X = 0, Y = 0, ScaleX = 1, ScaleY = 1, Rotation = 0, CropLeft = 0, CropTop = 0, CropRight = 0, CropBottom = 0,
                        BackgroundRemoval = null, KeepInsideFrame = false, Playback = null
                    } != AppearanceRules.Default))
                    return "Veränderte Bildeigenschaften benötigen CPU-Bildaufbau / Modified appearance requires CPU composition.";
            }
        }
        return null;
    }

    /// <summary>
    /// SDR frames the GPU route passes through unconverted: 8-bit 4:2:0 limited-range BT.709;
    /// missing tags count as BT.709.
    /// </summary>
    internal static bool SupportedColor(VideoColor? color) => color is
    {
        IsHdr: false, Primaries: null or "bt709", Transfer: null or "bt709", Matrix: null or "bt709",
        Range: null or "tv", PixelFormat: "yuv420p", BitDepth: null or 8
    };

    /// <summary>
    /// Probes every video source again right before a GPU export, since the project only holds what
    /// was probed at import: the file must still be there with the same codec and colour, be
    /// decodable on this route and sit on the canvas where the plan placed it. HDR exports accept
    /// HDR sources by the NVIDIA HDR rules. The first reason is returned unless collectAll asks for
    /// every one, one per line.
    /// </summary>
    internal static async Task<string?> ValidateSourcesAsync(string ffprobe, ProjectTimeline timeline, VideoFrameSize canvas,
        CancellationToken token, bool collectAll = false, bool hdr = false)
    {
        var inspector = new MediaInspector(ffprobe);
        var reasons = new List<string>();
        var sources = timeline.Tracks.Where(t => t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic)
            .SelectMany(t => t.Clips).Where(c => !c.AudioOnly && c.Source.Kind == MediaKind.Video)
            .Select(c => c.Source).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase);
        foreach (var stored in sources)
        {
            string? reason;
            try
            {
                var probed = await inspector.InspectAsync(stored.FilePath, token).ConfigureAwait(false);
                reason = probed.Kind != MediaKind.Video || probed.VideoCodec != stored.VideoCodec || probed.Color != stored.Color ||
                         stored.Width is null || stored.Height is null ||
                         NvidiaVideoPlacement.For(probed, null, canvas, 1) != NvidiaVideoPlacement.For(stored, null, canvas, 1)
                    ? "Die Quelle wurde seit dem Import verändert / The source changed since import: "
                    : probed.VideoCodec is not ("h264" or "hevc" or "av1") || probed.Width < 144 || probed.Height < 144 ||
                      !(hdr && probed.Color?.IsHdr == true
                          ? probed.VideoCodec is "hevc" or "av1" && NvidiaHdrPipeline.SupportedColor(probed.Color)
                          : SupportedColor(probed.Color))
                        ? "Die Quelle kann nicht auf der GPU decodiert werden / The source cannot be decoded on the GPU: "
                        : null;
            }
            catch (MediaImportException error) { reason = error.Message + " "; }
            if (reason is null) continue;
            reasons.Add(reason + stored.FilePath);
            if (!collectAll) break;
        }
        return reasons.Count == 0 ? null : string.Join("\n", reasons);
    }
}
