/*
 * Fills the paused-frame cache with decoded frames around the playhead. PreloadRegionAsync turns
 * the dialog's range and progress into a call to PreloadAsync. PreloadAsync pauses playback and
 * stops paused-frame work, then takes frameGate and closes every player and seek reader. It walks
 * the planned slices, storing each frame until the plan ends, the byte budget runs out or the work
 * is cancelled. The linked token source sits in preloadWork only while this runs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    private sealed partial record SeekReaderState;

    /// <summary>
    /// Preloads the frames from <paramref name="from"/> to <paramref name="to"/> seconds around the
    /// playhead for the preview-buffer dialog. The plan reaches equally far either side, so the wider
    /// side decides. Progress carries the buffer's fill in percent and a status line; a stop ends in
    /// an OperationCanceledException.
    /// </summary>
    internal async Task PreloadRegionAsync(double from, double to, CancellationToken token, IProgress<(double, string)> progress)
    {
        // Caps at 100 and gives 0 for a non-positive limit, so 600 MiB against a 400 MiB limit
        // reports 100.
        static double Percent(long bytes, long limit) => limit > 0 ? Math.Min(100, 100d * bytes / limit) : 0;
        static string Size(long bytes) => (bytes / 1048576d).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " MiB";
        // Uses the larger reach and never a negative one: from -3, to 5 gives 5, while from 2, to
        // -1 gives 0.
        var result = await PreloadAsync(Math.Max(Math.Max(-from, to), 0), null, null, p => progress.Report((Percent(p.Bytes, p.Limit),
            UiStrings.T($"{p.Frames:N0} Bilder · {Size(p.Bytes)} · {p.Source} · {(p.Gpu ? "GPU" : "CPU")}", $"{p.Frames:N0} frames · {Size(p.Bytes)} · {p.Source} · {(p.Gpu ? "GPU" : "CPU")}"))), token);
        // PreloadAsync returns a result on cancellation rather than throwing, so the exception is
        // raised here.
        if (result.Cancelled) throw new OperationCanceledException(token);
        var skipped = result.Skipped > 0 ? UiStrings.T($" · {result.Skipped} Quelle(n) ohne Bildgröße übersprungen", $" · {result.Skipped} source(s) without frame size skipped") : "";
        // The final percentage is measured against the cache's current limit, and result.Full
        // picks between the completed and buffer-full messages.
        progress.Report((Percent(result.Bytes, pausedCache.Limit), (result.Full
            ? UiStrings.T($"Vorgeladen: {result.Frames:N0} Bilder · {Size(result.Bytes)}", $"Preloaded: {result.Frames:N0} frames · {Size(result.Bytes)}")
            : UiStrings.T($"Bildpuffer voll: {result.Frames:N0} Bilder · {Size(result.Bytes)}", $"Frame buffer full: {result.Frames:N0} frames · {Size(result.Bytes)}")) + skipped));
    }

    internal async Task<PreloadResult> PreloadAsync(double? windowSeconds, long? maximumBytes, bool? forceGpu,
        Action<PreloadProgress> report, CancellationToken token)
    {
        Pause();
        StopPausedFrames();
        // Linking lets a cancel of the caller's token, or of preloadWork, stop the decode loop.
        using var work = CancellationTokenSource.CreateLinkedTokenSource(token);
        preloadWork = work;
        bool entered = false;
        int skipped = 0, decoded = 0;
        long nextReport = 0;
        // The plan and preview height are fixed before waiting on the gate, so every slice uses
        // the same position and height.
        var slices = PreviewPreload.Plan(clips, Position, windowSeconds);
        int previewHeight = PreviewHeight;
        try
        {
            await frameGate.WaitAsync(work.Token);
            // Set only after the wait succeeds, so the finally block releases the gate only if it
            // was acquired.
            entered = true;
            CloseSeekReaders();
            foreach (var player in players.Values)
                player.Close();
            players.Clear();
            playerSources.Clear();
            pausedCache.ResetBudget();
            // A caller-supplied maximum can only shrink the cache, never enlarge it.
            if (maximumBytes is { } maximum)
                pausedCache.Resize(Math.Min(maximum, pausedCache.Limit));

            foreach (var planned in slices)
            {
                work.Token.ThrowIfCancellationRequested();
                // Uses an existing proxy video at preview height when one exists.
                MediaAsset source = MediaPreviewProxy.ExistingVideo(planned.Source, previewHeight, null) ?? planned.Source;
                var current = planned with { Source = source };
                // Sources with a missing or non-positive size cannot be decoded and are counted as
                // skipped.
                if (source.Width is not > 0 || source.Height is not > 0)
                {
                    skipped++;
                    continue;
                }
                var identity = PausedFrameCache.For(source, current.Start, previewHeight);
                if (pausedCache.Covers(source, identity, current.Start, current.End)) continue;

                using var placeholder = new StreamingVideoPreview(source, previewHeight, null);
                // Checks for room for at least one frame at 4 bytes per pixel, so 640×360 needs
                // 921,600 bytes.
                if (!FitsPreloadBudget((long)placeholder.Width * placeholder.Height * 4L, maximumBytes))
                    return PreloadOutcome(false, false, maximumBytes, skipped, decoded);
                // forceGpu overrides the availability probe, but only for sources that can use the
                // GPU.
                bool gpu = StreamingVideoPreview.CanUseGpu(source) &&
                    (forceGpu ?? (await PreviewVideoEncoding.Availability(work.Token)).Available);
                while (true)
                {
                    try
                    {
                        // Starts just before the slice start so the first frame's coverage reaches
                        // back to it.
                        double previous = current.Start - 1e-7;
                        await foreach (var frame in PreviewPreload.Read(current, previewHeight, gpu, work.Token))
                        {
                            work.Token.ThrowIfCancellationRequested();
                            decoded++;
                            var key = identity with { Time = PausedFrameCache.SourceTime(source, frame.Time) };
                            // Frames already cached are not added again. A frame that misses the
                            // budget or is refused by the cache ends the run as not full.
                            if (!pausedCache.Contains(key) &&
                                !(FitsPreloadBudget(frame.Pixels.Length, maximumBytes) &&
                                  pausedCache.AddPreloaded(key, frame.Pixels, frame.Width, frame.Height,
                                      source.Capture is null ? previous : null)))
                                return PreloadOutcome(false, false, maximumBytes, skipped, decoded);
                            if (source.Capture is null)
                                pausedCache.ExtendCoverage(key, previous);
                            previous = frame.Time;
                            // nextReport starts at 0, so the first frame reports at once; after
                            // that, reports come at most every 150 ms.
                            if (Environment.TickCount64 >= nextReport)
                            {
                                nextReport = Environment.TickCount64 + 150;
                                report(new PreloadProgress(pausedCache.Count, pausedCache.Bytes, pausedCache.Limit,
                                    Path.GetFileName(source.FilePath), gpu));
                            }
                        }
                        break;
                    }
                    catch (IOException) when (gpu)
                    {
                        // An IOException on the GPU path restarts the whole slice on the CPU, and
                        // decoded keeps counting the frames from the failed attempt.
                        work.Token.ThrowIfCancellationRequested();
                        gpu = false;
                    }
                }
            }
            return PreloadOutcome(true, false, maximumBytes, skipped, decoded);
        }
        catch (OperationCanceledException) when (work.IsCancellationRequested)
        {
            return PreloadOutcome(false, true, maximumBytes, skipped, decoded);
        }
        finally
        {
            if (entered) frameGate.Release();
            preloadWork = null;
        }
    }
}
