/*
 * Chooses and runs a video export route and replaces the user's file only after a successful
 * render. Invalid settings are rejected first. Long or HDR projects that the hybrid GPU path
 * cannot take go to the bounded scene export. Otherwise a CPU plan is always written first, so it
 * stays available as a fallback. When the NVIDIA route is preferred and validation passes, a GPU
 * plan renders into a hidden candidate file beside the output, and AttemptAsync moves that file
 * into place or reruns the CPU plan after an IOException. VulkanHdrPipeline builds FFmpeg
 * arguments and a filter script that composite HDR layers per bounded section and then join the
 * sections.
 */
using System.IO;

namespace DalraTra.Core;

/// <summary>
/// Value passed to the route callback; AttemptAsync sets Restarted and IsFallback together only
/// when it falls back to the CPU plan after a GPU failure.
/// </summary>
public sealed record VideoRenderRoute(
    bool UsesGpu,
    string? Reason = null,
    bool Restarted = false,
    bool MixedComposition = false,
    bool IsFallback = false);

/// <summary>Runs an export and only replaces the user's file after FFmpeg succeeds. On recoverable NVIDIA failure the GPU candidate is deleted and the unchanged CPU pipeline restarts without altering output settings.</summary>
public static class VideoExportRunner
{
    /// <summary>
    /// Returns false whenever the hybrid HDR pipeline rejects the timeline; otherwise bounded
    /// export is chosen when there is more than one batch, or when any batch needs Vulkan
    /// compositing.
    /// </summary>
    public static bool UsesBoundedHdr(ProjectTimeline timeline, VideoExportOptions options)
    {
        if (HybridHdrPipeline.Unsupported(timeline, options) is not null) return false;
        var batches = BoundedHdrExport.Batches(timeline, options);
        var canvas = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        return batches.Length > 1 || batches.Any(batch => VulkanHdrPipeline.Needed(batch, canvas));
    }
    public static async Task RunAsync(string ffmpeg, string ffprobe, ProjectTimeline timeline, VideoExportOptions options,
        IReadOnlyDictionary<Guid, string> titles, IReadOnlyList<string> subtitles, string script, string output,
        IReadOnlySet<Guid> positioned, IReadOnlyDictionary<Guid, VideoLayerRegion> regions, bool preferNvidiaPipeline,
        Action<VideoRenderRoute> route, IProgress<ExportProgress> progress, CancellationToken token)
    {
        // Checks run in this order, so an AI export fails before the frame rate or project length
        // is inspected.
        if (options.AiUpscale) throw new InvalidOperationException("KI-Projektexport benötigt den zweistufigen Exportablauf.");
        // The frame rate must be exactly 30 or 60, and the end time must be finite and positive;
        // NaN, infinity and zero-length projects throw before any file is written.
        if (options.FramesPerSecond is not (30 or 60) || !double.IsFinite(timeline.End) || timeline.End <= 0)
            throw new InvalidOperationException("Ungültige Exporteinstellungen oder leeres Projekt.");
        // Projects over 1800 seconds or HDR exports go to the bounded scene export, unless NVIDIA
        // is preferred and the hybrid HDR pipeline accepts them; a 40-minute SDR project that
        // hybrid accepts continues below.
        if ((timeline.End > 30 * 60 || options.ColorMode == ExportColorMode.Hdr) &&
            (!preferNvidiaPipeline || HybridHdrPipeline.Unsupported(timeline, options) is not null))
        {
            await BoundedSceneExport.RunAsync(ffmpeg, ffprobe, timeline, options, titles, subtitles, output, positioned,
                regions, preferNvidiaPipeline, route, progress, token);
            return;
        }
        // The CPU plan is built and its script written before any GPU decision, so the CPU-only
        // path and the GPU fallback share the same filter; UTF8Encoding(false) writes the script
        // without a byte order mark.
        var cpu = VideoExport.Plan(timeline, options, titles, subtitles, script, output, positioned, regions, false, true);
        await File.WriteAllTextAsync(script, cpu.Filter, new System.Text.UTF8Encoding(false), token);
        var unsupported = preferNvidiaPipeline ? NvidiaVideoPipeline.Unsupported(timeline, options) : null;
        // Hybrid means NVIDIA is preferred, the plain NVIDIA pipeline rejected the timeline, but
        // the hybrid HDR pipeline accepts it; the reason is then recomputed by revalidating the
        // sources with hybrid flags, so null lets the hybrid route proceed.
        var hybrid = preferNvidiaPipeline && unsupported is not null &&
                     HybridHdrPipeline.Unsupported(timeline, options) is null;
        if (hybrid)
            unsupported = await NvidiaVideoPipeline.ValidateSourcesAsync(ffprobe, timeline,
                VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution), token, false, true);
        // For the non-hybrid NVIDIA route, HDR exports validate through NvidiaHdrPipeline and SDR
        // exports through the source check; any non-null reason sends the export to the CPU.
        if (preferNvidiaPipeline && unsupported is null && !hybrid)
            unsupported = options.ColorMode == ExportColorMode.Hdr
                ? await NvidiaHdrPipeline.ValidateAsync(timeline, token, ffprobe)
                : await NvidiaVideoPipeline.ValidateSourcesAsync(ffprobe, timeline,
                    VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution), token, false, false);
        if (!preferNvidiaPipeline || unsupported is not null)
        {
            // Long projects that end on the CPU use the bounded scene export with NVIDIA disabled
            // and report their own route through the callback.
            if (timeline.End > 30 * 60)
            {
                await BoundedSceneExport.RunAsync(ffmpeg, ffprobe, timeline, options, titles, subtitles, output,
                    positioned, regions, false, route, progress, token);
                return;
            }
            // The reason is null when NVIDIA was not preferred, and carries the validation message
            // when it was rejected.
            route(new(false, unsupported));
            await VideoExport.RunAsync(ffmpeg, cpu, progress, token);
            return;
        }

        var bounded = UsesBoundedHdr(timeline, options);
        // The candidate sits in the output's directory under a random name, so the later File.Move
        // is a rename within one directory and concurrent exports do not collide.
        var candidate = Path.Combine(Path.GetDirectoryName(output)!, ".albenia-gpu-" + Guid.NewGuid().ToString("N") + ".mp4");
        // A separate ".gpu" script keeps the CPU script intact for a possible fallback.
        string? gpuScript = script + ".gpu";
        var gpu = hybrid ? HybridHdrPipeline.Plan(timeline, options, subtitles, gpuScript, candidate)
            : VideoExport.Plan(timeline, options, titles, subtitles, gpuScript, candidate, positioned, regions, true, true);
        try
        {
            await File.WriteAllTextAsync(gpuScript, gpu.Filter, new System.Text.UTF8Encoding(false), token);
            string? detail = hybrid ? "HDR-Abschnitte laufen auf der GPU. Nur sichtbare SDR-Fenster und überlagerte Abschnitte werden auf der CPU umgerechnet und zusammengesetzt; die Codierung bleibt auf der GPU. / HDR sections run on the GPU. Only visible SDR windows and overlapping sections are converted and composited on the CPU; encoding stays on the GPU." : timeline.AllClips.Any(c => c.Source.Kind == MediaKind.Video && NvidiaLayerTransform.Needed(c.Appearance)) ? "Drehung, Zuschnitt und Hintergrundentfernung einzelner Videoebenen erfolgen auf der CPU; Dekodierung, Skalierung, Zusammenfügen und Codierung bleiben auf der GPU. / Rotation, cropping and background removal of individual video layers use the CPU; decoding, scaling, composition and encoding stay on the GPU." : null;
            // The bounded batch description replaces any hybrid or per-layer detail chosen above.
            if (bounded) detail = $"Bildabschnitte geben ihren Grafikspeicher nach der Verarbeitung frei. Unterstützte HDR-/SDR-Ebenen werden auf der GPU umgerechnet und zusammengefügt. Der aktuelle Abschnitt zeigt den tatsächlich verwendeten Pfad. Danach werden bereits codierte Bilder mit Ton und Untertiteln zusammengeführt. / Picture batches release GPU memory after rendering. Supported HDR/SDR layers are converted and composited on the GPU. The current section shows the actual route in use. Encoded pictures are then joined with audio and subtitles.";
            // Only GPU reports are rewritten with the detail and MixedComposition flag, and CPU
            // fallback reports pass through unchanged. The run delegate picks one of three
            // runners. Bounded HDR export runs the GPU plan when bounded. The bounded scene export
            // runs the CPU plan for projects over 1800 seconds and writes straight to the output.
            // Any other plan runs through VideoExport.
            await AttemptAsync(gpu, cpu, candidate, output,
                r => route(r.UsesGpu ? r with
                {
                    Reason = detail,
                    MixedComposition = hybrid
                } : r),
                (plan, ct) => bounded && ReferenceEquals(plan, gpu)
                    ? BoundedHdrExport.RunAsync(ffmpeg, timeline, options, subtitles, candidate, progress, ct)
                    : timeline.End > 30 * 60 && !ReferenceEquals(plan, gpu)
                        ? BoundedSceneExport.RunAsync(ffmpeg, ffprobe, timeline, options, titles, subtitles,
                            output, positioned, regions, false, route, progress, ct)
                        : VideoExport.RunAsync(ffmpeg, plan, progress, ct),
                token);
        }
        finally
        {
            // Runs on success, failure and cancellation; after a successful move the candidate no
            // longer exists, and File.Delete does not throw for a missing file.
            File.Delete(candidate);
            File.Delete(gpuScript);
        }
    }
    /// <summary>
    /// Runs the GPU plan into the candidate and publishes it by moving it to the output. Only an
    /// IOException triggers the CPU rerun; any other exception propagates, and the outer finally
    /// removes the partial candidate.
    /// </summary>
    internal static async Task AttemptAsync(ExportPlan gpu, ExportPlan cpu, string candidate, string output,
        Action<VideoRenderRoute> route, Func<ExportPlan, CancellationToken, Task> run,
        CancellationToken token)
    {
        // Refusing an existing output means a user's file is never overwritten by the move; an
        // existing candidate would be ambiguous to delete.
        if (File.Exists(output) || File.Exists(candidate)) throw new IOException("Export target already exists.");
        try
        {
            token.ThrowIfCancellationRequested(); route(new(true));
            try { await run(gpu, token); }
            catch (IOException failure)
            {
                // A token cancellation race must not restart the fallback or rename a candidate.
                token.ThrowIfCancellationRequested();
                // The partial GPU file is removed before the CPU plan runs, because the CPU plan
                // targets the output directly and needs no move afterwards.
                File.Delete(candidate);
                route(new(false, ExportRenderFailure.FallbackReason(failure, gpu), Restarted: true, IsFallback: true));
                await run(cpu, token); return;
            }
            // Checking again after a successful render keeps a cancelled export from being
            // published.
            token.ThrowIfCancellationRequested();
            File.Move(candidate, output);
        }
        finally { File.Delete(candidate); }
    }
}

/// <summary>Pixel rectangle of a prepared layer inside its output canvas.</summary>
public sealed record VideoLayerRegion(int X, int Y, int Width, int Height)
{
    public static VideoLayerRegion Full(VideoFrameSize frame) => new(0, 0, frame.Width, frame.Height);
    public void Validate(VideoFrameSize frame)
    {
        // Uses long so X + Width cannot overflow int; on a 1920-wide frame, X 1000 with Width 920
        // passes, while Width 921 throws.
        if (X < 0 || Y < 0 || Width <= 0 || Height <= 0 || (long)X + Width > frame.Width || (long)Y + Height > frame.Height)
            throw new InvalidDataException("Prepared layer is outside its output canvas.");
    }
}
internal static class VulkanHdrPipeline
{
    internal const string ColorOptions = "format=p010le:colorspace=bt2020nc:color_primaries=bt2020:color_trc=smpte2084:range=tv:peak_detect=0:tonemapping=clip:gamut_mode=clip:contrast_recovery=0:apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none";
    /// <summary>
    /// A section needs compositing if it has several layers, or a layer that is not HDR or does not
    /// fill the canvas; one full-frame HDR layer per section does not.
    /// </summary>
    internal static bool Needed(HybridHdrPipeline.Section[] sections, VideoFrameSize canvas) => sections.Any(s =>
        s.Layers.Length > 1 || s.Layers.Any(c => c.Source.Color?.IsHdr != true || !HybridHdrPipeline.FullFrame(c, canvas)));
    /// <summary>
    /// Formats with the invariant culture and up to nine decimals, dropping trailing zeros: 2.5
    /// gives "2.5" and 3.0 gives "3", so locale decimal commas never reach FFmpeg.
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture);

    internal static ExportPlan Plan(ProjectTimeline timeline, VideoExportOptions options, string script, string output,
        HybridHdrPipeline.Section[] sections)
    {
        // Sections are indexed as frame counts and must be non-empty and ordered; the checked
        // window spans from the first start to the last end.
        var unsupported = HybridHdrPipeline.Unsupported(timeline, options,
            new ExportWindow(sections[0].Start, sections[^1].End - sections[0].Start));
        if (unsupported is not null) throw new NotSupportedException(unsupported);
        var frame = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        var fps = options.FramesPerSecond;
        // Pad the final frame first so the requested count is exact even after rounded source backdates.
        string Timing(long count) => $"tpad=stop_mode=clone:stop=-1,trim=end_frame={count},settb=1/{fps},setpts=N";
        // Counts inputs across all sections, so each filter's input index matches the order of the
        // -i arguments.
        int input = 0;
        // The "-n" flag makes FFmpeg refuse to overwrite an existing file; a Vulkan device named
        // "composition" is created on NVIDIA and shared by the decoders and filters.
        var arguments = new List<string>
        {
            "-hide_banner","-loglevel","info","-nostdin","-n","-copyts","-start_at_zero",
            "-filter_complex_threads","4","-init_hw_device","vulkan=composition:NVIDIA",
            "-filter_hw_device","composition"
        };
        var filters = new List<string>();
        var labels = new List<string>();
        for (int i = 0; i < sections.Length; i++)
        {
            var section = sections[i];
            var count = section.End - section.Start;
            string label = "section" + i;
            labels.Add("[" + label + "]");
            if (section.Layers.Length == 0)
            {
                // An empty section becomes one black frame, cloned out to the section's frame
                // count.
                filters.Add($"color=black:s={frame.Width}x{frame.Height}:r={fps},format=p010le,trim=end_frame=1,{Timing(count)}[{label}]");
                continue;
            }
            var layerLabels = new List<string>();
            var placements = new List<(int X, int Y, int W, int H)>();
            for (int layerIndex = 0; layerIndex < section.Layers.Length; layerIndex++)
            {
                var clip = section.Layers[layerIndex];
                string layerLabel = label + "input" + layerIndex;
                layerLabels.Add("[" + layerLabel + "]");
                // Each layer is its own input, seeked and limited by its source clock for this
                // section's window.
                var clock = ExportSourceClock.For(clip, fps, new ExportWindow(section.Start, count));
                arguments.AddRange(["-hwaccel", "vulkan", "-hwaccel_device", "composition",
                    "-hwaccel_output_format", "vulkan", "-ss", N(clock.Seek), "-threads", "2", "-t", N(clock.Take),
                    "-i", clip.Source.FilePath]);
                var color = clip.Source.Color;
                // Missing color metadata falls back to PQ and bt2020nc for HDR sources and to
                // bt709 otherwise; the range is full only for "pc" or "jpeg".
                string colorspace = color?.Transfer ?? (color?.IsHdr == true ? "smpte2084" : "bt709");
                string matrix = color?.Matrix ?? (color?.IsHdr == true ? "bt2020nc" : "bt709");
                string range = color?.Range is "pc" or "jpeg" ? "full" : "limited";
                // SDR layers get an extra libplacebo pass only when the timeline's reference white
                // differs from GeneratedHdr.ReferenceWhite.
                string reference = color?.IsHdr != true && timeline.SdrReferenceWhiteNits != GeneratedHdr.ReferenceWhite
                    ? ",libplacebo=" + GpuHdrFilters.Rgb +
                      GpuHdrFilters.SourceOutput(timeline.SdrReferenceWhiteNits, "1", fps) + ",format=vulkan"
                    : "";
                filters.Add($"[{input++}:v]{clock.Filter},setpts=PTS-STARTPTS,setparams=color_primaries={ExportColor.SourcePrimaries(color)}:color_trc={colorspace}:" +
                    $"colorspace={matrix}:range={range}{reference},{Timing(count)}[{layerLabel}]");
                // Fits the source inside the frame and centres it, with even sizes of at least 2.
                // A 1080x1920 source on 1920x1080 gets scale 0.5625, giving 608x1080 placed at x
                // 656.
                double scale = Math.Min(frame.Width / (double)clip.Source.Width!.Value, frame.Height / (double)clip.Source.Height!.Value);
                int w = Math.Max(2, (int)Math.Round(clip.Source.Width.Value * scale, MidpointRounding.AwayFromZero) & ~1);
                int h = Math.Max(2, (int)Math.Round(clip.Source.Height.Value * scale, MidpointRounding.AwayFromZero) & ~1);
                placements.Add(((frame.Width - w) / 2, (frame.Height - h) / 2, w, h));
            }
            // One Vulkan compositor per bounded window selects each layer's placement by its input index.
            filters.Add(string.Join("", layerLabels) + $"libplacebo=inputs={layerLabels.Count}:w={frame.Width}:h={frame.Height}:" +
                $"pos_x={LayerOption(p => p.X)}:pos_y={LayerOption(p => p.Y)}:" +
                $"pos_w={LayerOption(p => p.W)}:pos_h={LayerOption(p => p.H)}:{ColorOptions}" + ExportScaling.Vulkan(options) +
                $",hwdownload,format=p010le,{Timing(count)}[{label}]");
            // Builds a nested expression with the last layer as the default; for X values 0, 10
            // and 20 it gives if(eq(idx,0),0,if(eq(idx,1),10,20)), quoted so its commas stay in
            // one option.
            string LayerOption(Func<(int X, int Y, int W, int H), int> get)
            {
                string value = N(get(placements[^1]));
                for (int index = placements.Count - 2; index >= 0; index--) value = $"if(eq(idx,{index}),{get(placements[index])},{value})";
                return "'" + value + "'";
            }
        }
        var concatInput = string.Join("", labels);
        // A single bounded window has nothing to join.
        filters.Add($"{concatInput}{(labels.Count == 1 ? "null" : $"concat=n={labels.Count}:v=1:a=0")},settb=1/{fps},setpts=N,{ExportColor.FinalHdrTags(options)}[video]");
        arguments.AddRange(["-filter_complex_script", script, "-map", "[video]"]);
        arguments.AddRange(ExportEncoding.Arguments(options));
        // Forces the pixel format to p010le by overwriting the value after the last "-pix_fmt"
        // that the encoding arguments supply.
        arguments[arguments.LastIndexOf("-pix_fmt") + 1] = "p010le";
        // The total frame count bounds the output twice, by duration and by frame count, and audio
        // is dropped with "-an".
        long frames = sections.Sum(s => s.End - s.Start);
        arguments.AddRange(["-gpu", "0", "-color_primaries", "bt2020", "-color_trc", "smpte2084", "-colorspace", "bt2020nc",
            "-color_range", "tv", "-an", "-t", N(frames / (double)fps), "-frames:v", frames.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-progress", "pipe:1", "-nostats", output]);
        // The filter lines are joined with ";\n" into the script text, and the duration is given
        // in seconds at the chosen frame rate.
        return new(arguments.ToArray(), string.Join(";\n", filters), frames / (double)fps, fps);
    }
}
