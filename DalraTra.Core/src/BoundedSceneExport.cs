using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DalraTra.Core;

/// <summary>
/// Scene-by-scene export for long or HDR projects. The timeline renders in windows cut at its
/// visual change points and at most 30 minutes long; each part is checked frame by frame, then the
/// parts are joined by stream copy with the audio mix and subtitles. With the GPU preferred, HDR10
/// NVIDIA output composes on Vulkan (GpuScenePipeline) and SDR takes the plain NVIDIA route when it
/// accepts the project; everything else, and every window after a GPU failure, renders on the CPU.
/// </summary>
internal static class BoundedSceneExport
{
    private sealed class Forward(Action<ExportProgress> report) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress value) => report(value);
    }

    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    internal static async Task RunAsync(string ffmpeg, string ffprobe, ProjectTimeline timeline, VideoExportOptions options,
        IReadOnlyDictionary<Guid, string> titles, IReadOnlyList<string> subtitles, string output, IReadOnlySet<Guid> positioned,
        IReadOnlyDictionary<Guid, VideoLayerRegion> regions, bool preferNvidia, Action<VideoRenderRoute> route,
        IProgress<ExportProgress> progress, CancellationToken token)
    {
        int fps = options.FramesPerSecond;
        bool hdr = options.ColorMode == ExportColorMode.Hdr;
        var windows = GpuScenePipeline.Windows(timeline, options);
        long total = windows.Sum(w => w.FrameCount), done = 0;
        // The route is only reported when this export decides it; as a CPU fallback it keeps the
        // caller's report.
        bool gpu = false;
        if (preferNvidia)
        {
            var unsupported = hdr
                ? options.HdrBitDepth == 10 && ExportEncoding.IsNvidia(options.Encoder) ? null
                    : "GPU-Szenen in HDR benötigen 10 Bit und einen NVIDIA-Encoder / GPU HDR scenes require 10 bits and an NVIDIA encoder."
                : NvidiaVideoPipeline.Unsupported(timeline, options) ?? await NvidiaVideoPipeline.ValidateSourcesAsync(ffprobe, timeline,
                    VideoExport.FrameSize(timeline, options.AspectRatio, options.Resolution), token).ConfigureAwait(false);
            gpu = unsupported is null;
            route(new(gpu, unsupported));
        }
        string root = Path.GetFullPath(Path.GetDirectoryName(output)!);
        // Parts lie beside the output in a folder of their own, removed however the export ends.
        string work = Path.Combine(root, ".albenia-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var watch = Stopwatch.StartNew();
        var speed = new ExportSpeedTracker();
        var concat = new List<string> { "ffconcat version 1.0" };
        try
        {
            for (int i = 0; i < windows.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                var window = windows[i];
                var name = "part-" + i.ToString("D5", CultureInfo.InvariantCulture) + ".mp4";
                var file = Path.Combine(work, name);
                var script = Path.Combine(work, "part.ffscript");
                // Subtitles are added when the parts are joined.
                ExportPlan Cpu() => VideoExport.Plan(timeline, options, titles, [], script, file, positioned, regions, false, true, window);
                var plan = !gpu ? Cpu() : hdr ? GpuScenePipeline.Plan(timeline, options, titles, script, file, positioned, regions, window)
                    : VideoExport.Plan(timeline, options, titles, [], script, file, positioned, regions, true, true, window);
                await File.WriteAllTextAsync(script, plan.Filter, new UTF8Encoding(false), token).ConfigureAwait(false);
                var section = new ExportSectionProgress(i + 1, windows.Length, window.Start(fps), window.End(fps),
                    [.. timeline.Tracks.Where(t => t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic && t.Clips.Any(c => !c.AudioOnly &&
                        ExportPartition.At(c.Start, fps) < window.StartFrame + window.FrameCount && ExportPartition.At(c.End, fps) > window.StartFrame))
                        .Select(t => t.Name).Distinct()],
                    !gpu ? ExportComposition.Cpu : hdr ? ExportComposition.GpuColorComposition : ExportComposition.Gpu)
                {
                    GpuEncoding = ExportEncoding.IsNvidia(options.Encoder)
                };
                // The high-water mark keeps progress from going back when a fallback starts the
                // window again at frame 0.
                long highWater = 0;
                void Report(long frame, ExportProcessSample? process)
                {
                    highWater = Math.Max(highWater, Math.Min(window.FrameCount, frame));
                    progress.Report(ExportMetrics.Progress(done + highWater, total, watch.Elapsed.TotalSeconds) with
                    {
                        Section = section,
                        Speed = speed.Update(done + highWater, watch.Elapsed.TotalSeconds),
                        Process = process
                    });
                }
                Report(0, null);
                void OnFallback(string reason)
                {
                    // Later windows stay on the CPU as well.
                    gpu = false;
                    section = section with { Composition = ExportComposition.Cpu, FallbackReason = reason, IsFallback = true };
                    route(new(false, reason, Restarted: true, IsFallback: true));
                }
                await BoundedHdrExport.RenderBatchAsync(plan, gpu ? Cpu : null, file, script, OnFallback,
                    (attempt, ct) => VideoExport.RunAsync(ffmpeg, attempt, new Forward(p => Report(p.Frame, p.Process)), ct), token).ConfigureAwait(false);
                await ExportFrameVerification.CheckAsync(ffprobe, file, window.FrameCount, token).ConfigureAwait(false);
                done += window.FrameCount;
                // The duration line places each part by its exact frame count.
                concat.Add("file " + name);
                concat.Add("duration " + N((double)window.FrameCount / fps));
            }
            var parts = Path.Combine(work, "parts.ffconcat");
            var mix = Path.Combine(work, "audio.ffscript");
            await File.WriteAllLinesAsync(parts, concat, new UTF8Encoding(false), token).ConfigureAwait(false);
            var final = BoundedHdrExport.Join(timeline, options, subtitles, parts, mix, output, total);
            await File.WriteAllTextAsync(mix, final.Filter, new UTF8Encoding(false), token).ConfigureAwait(false);
            var finalSpeed = speed.Update(total, watch.Elapsed.TotalSeconds, true);
            void Finalizing(ExportProcessSample? process) => progress.Report(ExportMetrics.Progress(total, total, watch.Elapsed.TotalSeconds)
                with { Stage = ExportStage.Finalizing, Speed = finalSpeed, Process = process });
            Finalizing(null);
            await VideoExport.RunAsync(ffmpeg, final, new Forward(p => Finalizing(p.Process)), token).ConfigureAwait(false);
            await ExportFrameVerification.CheckAsync(ffprobe, output, total, token).ConfigureAwait(false);
        }
        finally { await ExportTemporaryFiles.RemoveAsync(root, work).ConfigureAwait(false); }
    }
}
