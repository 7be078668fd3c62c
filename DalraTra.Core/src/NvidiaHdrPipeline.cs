/*
 * Decides whether a timeline can be exported as 10-bit HDR on an NVIDIA GPU and builds the ffmpeg
 * command and filter graph for that export. Unsupported returns the first bilingual reason the
 * timeline fails, or null, and Supports is its boolean form. Plan decodes each video input on CUDA
 * and lays the visual clips end to end on a frame grid, with black segments filling the gaps. It
 * then concatenates them, tags the result PQ/BT.2020 and mixes audio over a silent bed.
 * NvidiaLayerTransform separately computes a layer's crop, rotation, final position and the CPU
 * download/upload filter bridge those need.
 */
using System.Globalization;

namespace DalraTra.Core;

internal static class NvidiaHdrPipeline
{
    internal static bool Supports(ProjectTimeline timeline, VideoExportOptions options) => Unsupported(timeline, options) is null;
    /// <summary>
    /// Checks run in a fixed order: export mode, bit depth and encoder first, then each visual clip
    /// in start order. The first failing check decides which message is returned.
    /// </summary>
    internal static string? Unsupported(ProjectTimeline timeline, VideoExportOptions options)
    {
        if (options.ColorMode != ExportColorMode.Hdr || options.HdrBitDepth != 10 || !ExportEncoding.IsNvidia(options.Encoder))
            return "Der HDR-GPU-Bildpfad benötigt 10 Bit und einen NVIDIA-Encoder / The HDR GPU frame path requires 10 bits and an NVIDIA encoder.";
        TimelineClip[] clips = Visuals(timeline);
        if (clips.Length == 0) return "Keine HDR-Videoebene vorhanden / No HDR video layer.";
        VideoFrameSize canvas = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        double previousEnd = 0;
        foreach (TimelineClip clip in clips)
        {
            MediaAsset asset = clip.Source;
            TimelineTrack track = timeline.Tracks[timeline.RowOf(clip)];
            // previousEnd is the end of the previous clip in start order, with a 1e-7 s tolerance.
            // After a clip spanning 0–5 s, a clip starting at 4.9 s is rejected and one starting
            // at 5.0 s passes.
            if (clip.Start < previousEnd - 0.0000001) return "Gleichzeitig sichtbare HDR-Bildebenen benötigen noch CPU-Bildaufbau / Simultaneously visible HDR layers still require CPU composition.";
            previousEnd = clip.End;
            bool unsupportedKind = asset.Kind != MediaKind.Video || clip.IsReversed;
            if (!unsupportedKind && asset.VideoCodec is not ("hevc" or "av1")) unsupportedKind = true;
            if (unsupportedKind || !SupportedColor(asset.Color))
                return "Diese HDR-Quelle benötigt noch CPU-Farbverarbeitung; GPU unterstützt derzeit PQ-/BT.2020-Videos mit 10 Bit / This HDR source still requires CPU colour processing; GPU currently supports 10-bit PQ/BT.2020 videos.";
            // When Width is null, `null < 144` is false for a nullable int, so the explicit null
            // checks are what reject it. The long cross-multiplication compares aspect ratios
            // without division: 3840×2160 on a 1920×1080 canvas gives 3840·1080 = 2160·1920.
            if (asset.Width < 144 || asset.Height < 144
                || asset.Width is null || asset.Height is null
                || (long)asset.Width.Value * canvas.Height != (long)asset.Height.Value * canvas.Width)
                return "Das Seitenverhältnis dieser HDR-Quelle benötigt noch CPU-Bildaufbau / This HDR source's aspect ratio still requires CPU composition.";
            if (timeline.EffectTracks(track).Any(t => t.Clips.Count > 0) || ClipEnvelope.In(clip, track) != 0 || ClipEnvelope.Out(clip, track) != 0)
                return "HDR-Effekte oder Überblendungen benötigen noch CPU-Bildaufbau / HDR effects or fades still require CPU composition.";
            // Playback and KeepInsideFrame are reset before comparing, so those two settings alone
            // never force CPU composition. Any other difference from the default does.
            if (clip.Appearance is { } visual && visual with { Playback = null, KeepInsideFrame = false } != AppearanceRules.Default)
                return "Veränderte HDR-Bildeigenschaften benötigen noch CPU-Bildaufbau / Modified HDR appearance still requires CPU composition.";
        }
        return null;
    }
    /// <summary>
    /// Both the checks and Plan use this ordering, so the gap and segment order in the graph
    /// matches the overlap check.
    /// </summary>
    private static TimelineClip[] Visuals(ProjectTimeline timeline) => timeline.Tracks
        .Where(t => t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic).SelectMany(t => t.Clips)
        .Where(c => !c.AudioOnly).OrderBy(c => c.Start).ToArray();
    /// <summary>
    /// A null colour fails the property pattern, as does any field that differs.
    /// </summary>
    internal static bool SupportedColor(VideoColor? color) => color is
    {
        Transfer: "smpte2084", Primaries: "bt2020", Matrix: "bt2020nc", Range: "tv", PixelFormat: "yuv420p10le", BitDepth: 10
    };
    /// <summary>
    /// Source validation always uses an Auto-aspect 1080-line frame size, whatever the export
    /// options say.
    /// </summary>
    internal static Task<string?> ValidateAsync(ProjectTimeline timeline, CancellationToken token, string? ffprobe = null)
        => NvidiaVideoPipeline.ValidateSourcesAsync(ffprobe ?? MediaTools.Find("ffprobe")!, timeline, VideoExport.FrameSize(timeline, VideoAspectRatio.Auto, 1080), token, hdr: true);
    internal static ExportPlan Plan(ProjectTimeline timeline, VideoExportOptions options, IReadOnlyList<string> subtitles, string script, string output)
    {
        // Formats numbers with the invariant culture and up to nine decimals, dropping trailing
        // zeros, so 3.0 becomes "3" and 2.5 becomes "2.5" in every locale.
        static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
        VideoFrameSize canvas = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        // A clip's position in this array is its ffmpeg input index. Subtitle inputs are appended
        // later, starting at clips.Length.
        TimelineClip[] clips = [.. timeline.Tracks.Where(t => t.Kind == TrackKind.Video || (t.Kind == TrackKind.Audio && !t.IsMuted)).SelectMany(t => t.Clips)];
        List<string> arguments = ["-hide_banner", "-loglevel", "info", "-nostdin", "-n", "-copyts", "-start_at_zero",
            "-init_hw_device", "cuda=studio:0", "-filter_hw_device", "studio"];
        List<string> filters = [];
        List<string> audio = ["[silence]"];
        Dictionary<Guid, int> frameInputs = [];
        Dictionary<Guid, ExportSourceClock> sourceClocks = [];
        // The silent bed lasts the whole timeline, so the mix has full length even when no clip
        // contributes audio.
        filters.Add("anullsrc=r=48000:cl=stereo,atrim=duration=" + N(timeline.End) + "[silence]");
        for (int i = 0; i < clips.Length; i++)
        {
            TimelineClip clip = clips[i];
            TimelineTrack track = timeline.Tracks[timeline.RowOf(clip)];
            frameInputs[clip.Id] = i;
            if (!File.Exists(clip.Source.FilePath) || clip.Source.IsOffline) throw new IOException("Source missing: " + clip.Source.FilePath);
            // These options come before this clip's -i, so CUDA decoding applies to this input
            // only.
            if (!clip.AudioOnly && clip.Source.Kind is MediaKind.Video) arguments.AddRange(["-hwaccel", "cuda", "-hwaccel_device", "studio", "-hwaccel_output_format", "cuda"]);
            ExportSourceClock? timing = null;
            // A source clock is created only when the clip covers at least one whole frame at the
            // export rate. Plan later reads it for every visual clip that has frames.
            if (!clip.AudioOnly && clip.Source.Kind is MediaKind.Video && ExportPartition.At(clip.End, options.FramesPerSecond) > ExportPartition.At(clip.Start, options.FramesPerSecond))
                sourceClocks[clip.Id] = timing = ExportSourceClock.For(clip, options.FramesPerSecond, new(0, ExportPartition.At(timeline.End, options.FramesPerSecond)), false, false);
            // Without a clock, the amount read is duration times playback rate: a 4 s clip at rate
            // 1.5 reads 6 s of source.
            arguments.AddRange(["-ss", N(timing?.Seek ?? clip.SourceOffset), "-threads", "2", "-t", N(timing?.Take ?? clip.Duration * clip.PlaybackRate), "-i", clip.Source.FilePath]);
            if (ProjectTimeline.HasAudio(clip))
            {
                string label = "audio" + i;
                filters.Add(AudioMix.ClipFilter(clip, track, timeline.Transitions(track), i, label));
                audio.Add("[" + label + "]");
            }
        }
        int fps = options.FramesPerSecond;
        long FrameAt(double seconds) => ExportPartition.At(seconds, fps);
        // tpad clones the last frame indefinitely and trim cuts at exactly count frames. A segment
        // therefore always has that length even if the source runs short, and setpts=N numbers its
        // frames from zero.
        string Timing(long count) => $"tpad=stop_mode=clone:stop=-1,trim=end_frame={count},settb=1/{fps},setpts=N";
        // The output always has at least one frame, even for an empty timeline.
        long total = Math.Max(1, FrameAt(timeline.End)), last = 0;
        List<string> segments = [];
        List<long> gaps = [];
        // Без CPU-кадров машинный конец не является базой устойчивой timebase. Чёрный фон
        // строится по полному timestamp каждого кадра, без feedback и без float-склейки.
        void Gap(long count)
        {
            if (count <= 0) return;
            // The label is placed in segments at the gap's position, and its filter chain is
            // created after the clip loop.
            string label = "hdrGap" + gaps.Count; gaps.Add(count); segments.Add("[" + label + "]");
        }
        foreach (TimelineClip clip in Visuals(timeline))
        {
            long startFrame = FrameAt(clip.Start), endFrame = FrameAt(clip.End);
            int input = frameInputs[clip.Id];
            // A clip that rounds to zero frames still has an opened video input, which is sent to
            // nullsink so the graph has no unconnected pad.
            if (endFrame <= startFrame) { filters.Add($"[{input}:v]nullsink"); continue; }
            // For example, with the previous clip ending at frame 48 and this one starting at
            // frame 72, a 24-frame black gap is inserted.
            Gap(startFrame - last);
            string label = "hdrClip" + input;
            filters.Add($"[{input}:v]{sourceClocks[clip.Id].Filter},setpts=PTS-STARTPTS,scale_cuda=w={canvas.Width}:h={canvas.Height}:format=p010le{ExportScaling.Cuda(options)}:passthrough=0,setsar=1,{Timing(endFrame - startFrame)}[{label}]");
            segments.Add("[" + label + "]");
            last = endFrame;
        }
        // A trailing gap pads the output from the last clip to the total frame count.
        Gap(total - last);
        if (gaps.Count > 0)
        {
            // A single black frame is uploaded once and split into one branch per gap. With one
            // gap, null is used instead of split. Each branch is then stretched to its gap length
            // by Timing.
            string split = gaps.Count == 1 ? "null[hdrBlack0]" : $"split={gaps.Count}" + string.Concat(Enumerable.Range(0, gaps.Count).Select(i => $"[hdrBlack{i}]"));
            filters.Add($"color=black:s={canvas.Width}x{canvas.Height}:r={fps},format=p010le,trim=end_frame=1,hwupload,{split}");
            for (int i = 0; i < gaps.Count; i++) filters.Add($"[hdrBlack{i}]{Timing(gaps[i])}[hdrGap{i}]");
        }
        // A single segment passes through null instead of concat.
        string concat = segments.Count == 1 ? "null" : $"concat=n={segments.Count}:v=1:a=0";
        // Timestamps are renumbered again after concatenation so the joined stream stays on a
        // 1/fps grid.
        filters.Add(string.Join("", segments) + concat + $",settb=1/{fps},setpts=N,scale_cuda=format=p010le:passthrough=0,{ExportColor.FinalHdrTags(options)}[video]");
        int embeddedSubtitles = options.EmbedSubtitles ? subtitles.Count : 0;
        foreach (string file in subtitles.Take(embeddedSubtitles)) arguments.AddRange(["-i", file]);
        // normalize=0 keeps each input's level instead of dividing by the input count, and the
        // limiter catches peaks above 0.98. atrim cuts the mix back to the timeline length.
        filters.Add($"{string.Join("", audio)}amix=inputs={audio.Count}:normalize=0:duration=longest,alimiter=limit=0.98:latency=1,atrim=duration={N(timeline.End)}[audio]");
        arguments.AddRange(["-filter_complex_script", script, "-map", "[video]", "-map", "[audio]"]);
        for (int i = 0; i < embeddedSubtitles; i++) arguments.AddRange(["-map", $"{clips.Length + i}:s:0"]);
        arguments.AddRange(ExportEncoding.Arguments(options));
        // The frames stay in CUDA memory, so the value following the last -pix_fmt from the
        // encoder options is replaced with cuda.
        arguments[arguments.LastIndexOf("-pix_fmt") + 1] = "cuda";
        arguments.AddRange(["-gpu", "0", "-color_primaries", "bt2020", "-color_trc", "smpte2084",
            "-colorspace", "bt2020nc", "-color_range", "tv", "-c:a", "aac", "-b:a", "192k"]);
        if (embeddedSubtitles > 0) arguments.AddRange(["-c:s", "mov_text", "-disposition:s", "0"]);
        // -t and -frames:v both stop at the total. For 241 frames at 24 fps, this passes -t
        // 10.041666667.
        arguments.AddRange(["-t", N((double)total / fps), "-frames:v", total.ToString(CultureInfo.InvariantCulture), "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", output]);
        // Filters are joined with ";\n" for the script file passed via -filter_complex_script.
        return new(arguments.ToArray(), string.Join(";\n", filters), timeline.End, options.FramesPerSecond);
    }
}

/// <summary>
/// Sizing is the layer's placement before crop and rotation, and Placement is its placement
/// afterwards. Filters is a chain fragment that starts with a comma, and HasAlpha marks output that
/// needs transparency.
/// </summary>
public sealed record NvidiaLayerTransform(NvidiaVideoPlacement Sizing, NvidiaVideoPlacement Placement, string Filters, bool HasAlpha)
{
    private static bool Cropped(CueAppearance a) => a.CropLeft != 0 || a.CropRight != 0 || a.CropTop != 0 || a.CropBottom != 0;
    public static bool Needed(CueAppearance? a) => a is not null && (a.Rotation % 360 != 0 || a.BackgroundRemoval is not null || Cropped(a));
    /// <summary>
    /// Quarter and half turns leave no empty corners, so only other angles, cropping or background
    /// removal need alpha.
    /// </summary>
    public static bool Alpha(CueAppearance? a) => a is not null && (a.BackgroundRemoval is not null || Cropped(a) || Math.Abs(a.Rotation % 90.0) > 0.000001);

    public static NvidiaLayerTransform For(MediaAsset source, CueAppearance? appearance, VideoFrameSize canvas, double unit, string gpuFormat)
    {
        // Rounds half a value to the nearest integer (midpoints away from zero) and doubles it: 5
        // gives 6, and 3.9 gives 4.
        static int Even(double value) => (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2;
        CueAppearance transform = appearance ?? AppearanceRules.Default;
        NvidiaVideoPlacement sizing = NvidiaVideoPlacement.For(source, transform, canvas, unit);
        if (!Needed(transform)) return new(sizing, sizing, "", false);
        // Normalises the angle into [0, 360), so -90 becomes 270.
        double rotation = ((transform.Rotation % 360) + 360) % 360;
        double radians = rotation * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        bool alpha = Alpha(transform);
        int width = sizing.Width, height = sizing.Height, cropX = 0, cropY = 0;
        string pipeline = "";
        if (Cropped(transform))
        {
            NvidiaVideoPlacement intrinsic = NvidiaVideoPlacement.For(source, new(1, 1, 0, 0, 1, 1, 0, 0, 0, 0, 0), canvas, unit);
            // Crop edges are canvas fractions. They are shifted by the layer's intrinsic origin,
            // scaled into sized pixels, rounded to even values and clamped to the layer.
            cropX = Math.Clamp(Even((transform.CropLeft * canvas.Width - intrinsic.X) * transform.ScaleX), 0, width);
            cropY = Math.Clamp(Even((transform.CropTop * canvas.Height - intrinsic.Y) * transform.ScaleY), 0, height);
            int right = Math.Clamp(Even(((1 - transform.CropRight) * canvas.Width - intrinsic.X) * transform.ScaleX), 0, width);
            int bottom = Math.Clamp(Even(((1 - transform.CropBottom) * canvas.Height - intrinsic.Y) * transform.ScaleY), 0, height);
            // If the crop leaves no area, a 2×2 frame made fully transparent by lut=a=0 stands in
            // for the layer.
            if (right <= cropX || bottom <= cropY) { width = height = 2; cropX = cropY = 0; pipeline = "crop=2:2:0:0,lut=a=0,"; }
            else { width = right - cropX; height = bottom - cropY; pipeline = $"crop={width}:{height}:{cropX}:{cropY},"; }
        }
        int sourceWidth = width, sourceHeight = height;
        string filter = "";
        if (Math.Abs(rotation - 90) < 0.000001) { (width, height) = (height, width); filter = "transpose=clock,"; }
        else if (Math.Abs(rotation - 270) < 0.000001) { (width, height) = (height, width); filter = "transpose=cclock,"; }
        else if (Math.Abs(rotation - 180) < 0.000001) filter = "hflip,vflip,";
        else if (Math.Abs(rotation) > 0.000001)
        {
            // Other angles use a bounding box rounded up to even. At 45°, a 100×50 layer gives
            // ceil(106.07/2)·2 = 108 in both dimensions. Height uses sourceWidth because width has
            // already been overwritten.
            width = (int)Math.Ceiling((Math.Abs(cos) * width + Math.Abs(sin) * height) / 2) * 2;
            height = (int)Math.Ceiling((Math.Abs(sin) * sourceWidth + Math.Abs(cos) * sourceHeight) / 2) * 2;
            filter = $"rotate={radians.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)}:ow={width}:oh={height}:c=none,";
        }
        // The rotation centre is the canvas centre shifted by the transform offset in units.
        double centre = canvas.Width / 2d + transform.X * unit;
        double middle = canvas.Height / 2d + transform.Y * unit;
        // This is the offset of the cropped rectangle's centre from the rotation centre. It is
        // rotated, then the new box is centred on the result.
        double displayedX = sizing.X + cropX + sourceWidth / 2d - centre;
        double displayedY = sizing.Y + cropY + sourceHeight / 2d - middle;
        NvidiaVideoPlacement placement = new(
            Even(centre + cos * displayedX - sin * displayedY - width / 2d),
            Even(middle + sin * displayedX + cos * displayedY - height / 2d), width, height);
        string workingFormat = alpha ? "yuva420p" : gpuFormat;
        // Frames are downloaded from the GPU, run through background removal, crop and rotation on
        // the CPU, and uploaded again. Layers needing alpha are processed as yuva420p.
        string bridge = ",hwdownload,format=" + gpuFormat + "," + BackgroundRemoval.Filter(transform.BackgroundRemoval, false)
            + "format=" + workingFormat + "," + pipeline + filter + "format=" + workingFormat + ",hwupload";
        return new(sizing, placement, bridge, alpha);
    }
}
