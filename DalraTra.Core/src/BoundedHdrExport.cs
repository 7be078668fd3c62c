/*
 * Renders the whole-timeline HDR export as a series of part files and then joins them. Batches
 * groups the timeline's sections by an estimated memory cost, a count of 16 and 1,800-second
 * windows. RunAsync renders each batch into its own mp4 in a temporary folder beside the output,
 * checks its frame count and lists it in a concat file. Join then builds one FFmpeg run that
 * copies the parts' video, mixes the audio of unmuted clips and can embed subtitles. If a
 * GPU-composed part fails with an I/O error, it is re-rendered sequentially, later parts stay
 * sequential, and the temporary folder is removed in every case.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DalraTra.Core;

// Bounds the full-resolution intermediates of the whole-timeline HDR export: renders that
// would exceed the section-frame budget complete part by part and are joined with the
// concat demuxer, never materializing the whole export in memory.
internal static class BoundedHdrExport
{
    /// <summary>
    /// Default memory budget of 512 MiB (536,870,912 bytes), compared against the estimated bytes
    /// of the sections gathered into one part.
    /// </summary>
    private const long FrameBudget = 512L * 1024 * 1024;
    // One finished part never spans more than this many seconds.
    internal const int MaximumSectionSeconds = 1_800;

    internal static IEnumerable<HybridHdrPipeline.Section> TimeBounded(
        IEnumerable<HybridHdrPipeline.Section> sections, int fps)
        => ExportPartition.Split(sections, fps);

    // Groups sections into export parts bounded by the section-frame budget, the section
    // count and the part length. An oversized section is its own part.
    internal static HybridHdrPipeline.Section[][] Batches(ProjectTimeline timeline, VideoExportOptions options, long frameBudget = FrameBudget)
    {
        var frame = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
        var parts = new List<HybridHdrPipeline.Section[]>();
        var part = new List<HybridHdrPipeline.Section>();
        long bytes = 0;
        foreach (var section in TimeBounded(HybridHdrPipeline.Sections(timeline, options), options.FramesPerSecond))
        {
            // Estimates 8 bytes per output pixel plus 64 bytes per source pixel of each layer; the
            // null-forgiving Value calls require every layer source to have known dimensions. For
            // a 1920x1080 output with one 3840x2160 layer this is 16,588,800 + 530,841,600 =
            // 547,430,400 bytes, already over the default budget on its own.
            var sectionBytes = (long)frame.Width * frame.Height * 8
                               + section.Layers.Sum(clip => (long)clip.Source.Width!.Value * clip.Source.Height!.Value * 64);
            // A part is closed only when it already holds a section, so an oversized section still
            // lands in an empty part and the next section starts a new one. The last test compares
            // 1,800-second window indices: at 30 fps a window is 54,000 frames, so sections
            // starting at frames 53,990 and 54,010 go into different parts.
            if (part.Count > 0
                && (bytes + sectionBytes > frameBudget
                    || part.Count >= 16
                    || section.Start / (options.FramesPerSecond * MaximumSectionSeconds)
                       != part[0].Start / (options.FramesPerSecond * MaximumSectionSeconds)))
            {
                parts.Add(part.ToArray());
                part.Clear();
                bytes = 0;
            }
            part.Add(section);
            bytes += sectionBytes;
        }
        // Flushes the last open part; a timeline with no sections yields an empty array.
        if (part.Count > 0)
            parts.Add(part.ToArray());
        return parts.ToArray();
    }

    /// <summary>
    /// Formats invariant-culture numbers with up to nine decimals and no trailing zeros, so 2.5
    /// gives "2.5" and 3.0 gives "3".
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Calls the delegate directly on the reporting thread.
    /// </summary>
    private sealed class Forward(Action<ExportProgress> report) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => report(value);
    }

    internal static async Task RunAsync(string ffmpeg, ProjectTimeline timeline, VideoExportOptions options,
        IReadOnlyList<string> subtitles, string output, IProgress<ExportProgress>? progress,
        CancellationToken token, long frameBudget = FrameBudget, bool gpuComposition = true)
    {
        var batches = Batches(timeline, options, frameBudget);
        // Total frames across all parts; it drives overall progress and both frame-count checks.
        long done = 0, total = batches.SelectMany(b => b).Sum(s => s.End - s.Start);
        string root = Path.GetFullPath(Path.GetDirectoryName(output)!);
        string work = Path.Combine(root, ".albenia-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var watch = Stopwatch.StartNew();
        var speed = new ExportSpeedTracker();
        var concat = new List<string> { "ffconcat version 1.0" };
        // The reason the GPU composition was given up, once it was.
        string? fallbackReason = null;
        try
        {
            for (int i = 0; i < batches.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                var name = "part-" + i.ToString("D5", CultureInfo.InvariantCulture) + ".mp4";
                var file = Path.Combine(work, name);
                // The single script path is overwritten for every part and again on a fallback
                // retry.
                var script = Path.Combine(work, "part.ffscript");
                var frame = VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution);
                var vulkan = VulkanHdrPipeline.Needed(batches[i], frame);
                // GPU composition is used only while it is still allowed and the batch actually
                // needs the Vulkan pipeline.
                var useGpuComposition = gpuComposition && vulkan;
                var plan = useGpuComposition
                    ? VulkanHdrPipeline.Plan(timeline, options, script, file, batches[i])
                    : HybridHdrPipeline.Plan(timeline, options, Array.Empty<string>(), script, file, batches[i], videoOnly: true);
                await File.WriteAllTextAsync(script, plan.Filter, new UTF8Encoding(false), token).ConfigureAwait(false);
                long count = batches[i].Sum(s => s.End - s.Start);
                // Maps the monotonic batch-local frame back to a section of the batch.
                // It also runs once at the start of each part, so the part's first section
                // is reported before rendering begins.
                long highWater = 0;
                void ReportBatch(long localFrame, ExportProcessSample? process = null)
                {
                    // Clamps to the part's frame count and never moves backwards, so a retry that
                    // restarts at frame zero cannot make overall progress drop.
                    highWater = Math.Max(highWater, Math.Min(count, localFrame));
                    var globalDone = done + highWater;
                    // Section lookup uses the raw local frame, not the high-water mark, so it
                    // follows the frame currently being rendered.
                    var composition = SectionAt(timeline, options, batches[i], i + 1, batches.Length, localFrame, useGpuComposition);
                    if (composition.Composition == ExportComposition.Mixed)
                        composition = composition with { FallbackReason = fallbackReason, IsFallback = fallbackReason != null };
                    progress?.Report(ExportMetrics.Progress(globalDone, total, watch.Elapsed.TotalSeconds)
                        with
                        {
                            Section = composition,
                            Speed = speed.Update(globalDone, watch.Elapsed.TotalSeconds, false),
                            Process = process
                        });
                }
                ReportBatch(0);
                ExportPlan Fallback()
                    => HybridHdrPipeline.Plan(timeline, options, Array.Empty<string>(), script, file, batches[i], videoOnly: true);
                // Clearing the captured gpuComposition parameter makes every later loop iteration
                // choose the sequential plan; the report then publishes the reason while highWater
                // keeps its value.
                void OnFallback(string reason)
                {
                    // Later parts stay on the sequential composition as well.
                    gpuComposition = false;
                    useGpuComposition = false;
                    fallbackReason = reason;
                    ReportBatch(0);
                }
                // A fallback exists only for a GPU-composed plan, so sequential failures propagate
                // unchanged.
                Func<ExportPlan?>? fallback = useGpuComposition ? Fallback : null;
                // Routes FFmpeg's per-part frame counter into ReportBatch as a batch-local frame.
                var runCurrent = (ExportPlan attempt, CancellationToken ct) => VideoExport.RunAsync(ffmpeg, attempt,
                    new Forward(p => ReportBatch(p.Frame, p.Process)), ct);
                await RenderBatchAsync(plan, fallback, file, script, OnFallback, runCurrent, token).ConfigureAwait(false);
                // Checks the part's frame count before it is counted as done or listed for
                // joining.
                await ExportFrameVerification.CheckAsync(MediaTools.Find("ffprobe", null), file, count, token).ConfigureAwait(false);
                done += count;
                concat.Add("file " + name);
                // Duration in seconds per concat entry: 900 frames at 30 fps writes "duration 30".
                concat.Add("duration " + N((double)count / options.FramesPerSecond));
            }
            var parts = Path.Combine(work, "parts.ffconcat");
            var mix = Path.Combine(work, "audio.ffscript");
            await File.WriteAllLinesAsync(parts, concat, new UTF8Encoding(false), token).ConfigureAwait(false);
            var final = Join(timeline, options, subtitles, parts, mix, output, total);
            await File.WriteAllTextAsync(mix, final.Filter, new UTF8Encoding(false), token).ConfigureAwait(false);
            // Joining re-reads the parts: a stage of its own.
            var finalSpeed = speed.Update(total, watch.Elapsed.TotalSeconds, true);
            progress?.Report(ExportMetrics.Progress(total, total, watch.Elapsed.TotalSeconds)
                with { Stage = ExportStage.Finalizing, Speed = finalSpeed });
            // While joining, progress stays at total/total and only the process sample changes
            // between reports.
            await VideoExport.RunAsync(ffmpeg, final,
                new Forward(p => progress?.Report(ExportMetrics.Progress(total, total, watch.Elapsed.TotalSeconds)
                    with { Stage = ExportStage.Finalizing, Speed = finalSpeed, Process = p.Process })), token).ConfigureAwait(false);
            await ExportFrameVerification.CheckAsync(MediaTools.Find("ffprobe", null), output, total, token).ConfigureAwait(false);
        }
        finally { await ExportTemporaryFiles.RemoveAsync(root, work).ConfigureAwait(false); }
    }

    // Describes the section of a batch that contains the given batch-local frame,
    // clamped to the batch's last section.
    internal static ExportSectionProgress SectionAt(ProjectTimeline timeline, VideoExportOptions options,
        HybridHdrPipeline.Section[] batch, int number, int count, long localFrame, bool gpuComposition)
    {
        // Offsets the batch's first frame by the local frame, treating negatives as zero; for
        // sections [0,300) and [300,600), local frame 300 resolves to the second section, and any
        // frame past the end falls back to the last section.
        var cursor = batch[0].Start + Math.Max(0, localFrame);
        var section = batch.FirstOrDefault(s => s.End > cursor) ?? batch[^1];
        var vulkan = VulkanHdrPipeline.Needed(new[] { section },
            VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution));
        // Reports GpuColorComposition while GPU composition is active, Mixed when the section
        // would need Vulkan but is composed sequentially, and Gpu otherwise.
        return new(number, count,
            section.Start / (double)options.FramesPerSecond, section.End / (double)options.FramesPerSecond,
            section.Layers.Select(c => timeline.Tracks[timeline.RowOf(c)].Name).Distinct().ToArray(),
            gpuComposition ? ExportComposition.GpuColorComposition : vulkan ? ExportComposition.Mixed : ExportComposition.Gpu);
    }

    // Renders one part, retrying with the sequential FFmpeg composition (discard mode) when
    // the run fails with an I/O error and a fallback exists. The partial target is removed first.
    internal static async Task RenderBatchAsync(ExportPlan plan, Func<ExportPlan?>? fallback,
        string output, string script, Action<string> reportFallback,
        Func<ExportPlan, CancellationToken, Task> run, CancellationToken token)
    {
        // Only an IOException is retried, and only when a fallback plan was supplied; any other
        // failure propagates.
        try { await run(plan, token).ConfigureAwait(false); }
        catch (IOException ex) when (fallback != null)
        {
            // A cancellation that caused the failure ends the render instead of starting a retry.
            token.ThrowIfCancellationRequested();
            File.Delete(output);
            var retry = fallback()!;
            // The fallback filter script is written and the reason reported before the second run
            // starts; a failure in that run propagates.
            await File.WriteAllTextAsync(script, retry.Filter, new UTF8Encoding(false), token).ConfigureAwait(false);
            reportFallback(ExportRenderFailure.FallbackReason(ex, plan));
            await run(retry, token).ConfigureAwait(false);
        }
    }

    // Concat of the parts, audio mix and optional subtitles into the requested output file.
    internal static ExportPlan Join(ProjectTimeline timeline, VideoExportOptions options, IReadOnlyList<string> subtitles,
        string concat, string script, string output, long frames)
    {
        // Input 0 is the concat list of parts; "-n" makes FFmpeg refuse to overwrite an existing
        // output file.
        var arguments = new List<string> { "-hide_banner", "-loglevel", "info", "-nostdin", "-n", "-filter_complex_threads", "4", "-f", "concat", "-safe", "1", "-i", concat };
        // A silent base track lasting the whole timeline gives the mix its full length even when
        // no clip has audio.
        var filters = new List<string> { "anullsrc=r=48000:cl=stereo,atrim=duration=" + N(timeline.End) + "[silence]" };
        var labels = new List<string> { "[silence]" };
        // Audio inputs are numbered from 1 because input 0 is the concat list.
        int input = 1;
        foreach (var track in timeline.Tracks.Where(t => !t.IsMuted))
            foreach (var clip in track.Clips.Where(ProjectTimeline.HasAudio))
            {
                // Reads the source span the clip consumes at its playback rate: a 10-second clip
                // at rate 2 reads 20 seconds from its offset.
                arguments.AddRange(new[] { "-ss", N(clip.SourceOffset), "-threads", "2", "-t", N(clip.Duration * clip.PlaybackRate), "-i", clip.Source.FilePath! });
                var label = "audio" + input;
                filters.Add(AudioMix.ClipFilter(clip, track, timeline.Transitions(track), input++, label));
                labels.Add("[" + label + "]");
            }
        // Mixes without normalizing levels, limits peaks to 0.98 and trims to the timeline's end.
        filters.Add(string.Concat(string.Join("", labels),
            $"amix=inputs={labels.Count}:normalize=0:duration=longest,alimiter=limit=0.98:latency=1,atrim=duration={N(timeline.End)}[audio]"));
        // Subtitle inputs follow the audio inputs: with two audio clips they begin at input 3.
        var subtitleFirst = input;
        // Subtitle files are added as inputs only when embedding is requested; otherwise none are
        // mapped.
        int sidecars = options.EmbedSubtitles ? subtitles.Count : 0;
        foreach (var path in subtitles.Take(sidecars)) arguments.AddRange(new[] { "-i", path });
        arguments.AddRange(new[] { "-filter_complex_script", script, "-map", "0:v:0", "-map", "[audio]" });
        for (int i = 0; i < sidecars; i++) arguments.AddRange(new[] { "-map", $"{subtitleFirst + i}:s:0" });
        bool hdr = options.ColorMode == ExportColorMode.Hdr;
        // Video is stream-copied from the parts, so the color tags only label the stream: BT.2020
        // with PQ for HDR, BT.709 otherwise.
        arguments.AddRange(new[] { "-c:v", "copy", "-c:a", "aac", "-b:a", "192k",
            "-color_primaries", hdr ? "bt2020" : "bt709", "-color_trc", hdr ? "smpte2084" : "bt709",
            "-colorspace", hdr ? "bt2020nc" : "bt709", "-color_range", "tv" });
        // Both H.265 encoders get the hvc1 tag.
        switch (options.Encoder) { case VideoEncoder.H265: case VideoEncoder.H265Nvidia: arguments.AddRange(new[] { "-tag:v", "hvc1" }); break; }
        if (sidecars > 0) arguments.AddRange(new[] { "-c:s", "mov_text", "-disposition:s", "0" });
        // Caps the output at frames/fps seconds and writes machine-readable progress to standard
        // output.
        arguments.AddRange(new[] { "-t", N((double)frames / options.FramesPerSecond), "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", output });
        return new(arguments.ToArray(), string.Join(";\n", filters), (double)frames / options.FramesPerSecond, options.FramesPerSecond);
    }
}
