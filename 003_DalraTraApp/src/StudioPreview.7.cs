using System.Collections.Concurrent;
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    private sealed partial record SeekReaderState;

    internal async Task<PreloadResult> PreloadAsync(double? windowSeconds, long? maximumBytes, bool? forceGpu,
        Action<PreloadProgress> report, CancellationToken token)
    {
        Pause();
        StopPausedFrames();
        using var work = CancellationTokenSource.CreateLinkedTokenSource(token);
        preloadWork = work;
        bool entered = false;
        int skipped = 0, decoded = 0;
        long nextReport = 0;
        var slices = PreviewPreload.Plan(clips, Position, windowSeconds);
        int previewHeight = PreviewHeight;
        try
        {
            await frameGate.WaitAsync(work.Token);
            entered = true;
            CloseSeekReaders();
            foreach (var player in players.Values)
                player.Close();
            players.Clear();
            playerSources.Clear();
            pausedCache.ResetBudget();
            // The maximum can only lower the cache limit, never raise it.
            if (maximumBytes is { } maximum)
                pausedCache.Resize(Math.Min(maximum, pausedCache.Limit));

            foreach (var planned in slices)
            {
                work.Token.ThrowIfCancellationRequested();
                MediaAsset source = MediaPreviewProxy.ExistingVideo(planned.Source, previewHeight, null) ?? planned.Source;
                var current = planned with { Source = source };
                if (source.Width is not > 0 || source.Height is not > 0)
                {
                    skipped++;
                    continue;
                }
                var identity = PausedFrameCache.For(source, current.Start, previewHeight);
                // Slices already cached for this source and range cost no decode.
                if (pausedCache.Covers(source, identity, current.Start, current.End)) continue;

                using var placeholder = new StreamingVideoPreview(source, previewHeight, null);
                // Reserves the size of one frame at 4 bytes per pixel before decoding; 1920×1080
                // gives 8,294,400 bytes. If the budget cannot take it, the run ends as out of
                // budget.
                if (!ReservePreloadBytes((long)placeholder.Width * placeholder.Height * 4L, maximumBytes))
                    return PreloadOutcome(false, false, maximumBytes, skipped, decoded);
                bool gpu = StreamingVideoPreview.CanUseGpu(source) &&
                    (forceGpu ?? (await PreviewVideoEncoding.Availability(work.Token)).Available);
                while (true)
                {
                    try
                    {
                        // Coverage for non-capture sources runs from the previous frame time.
                        // Starting just below Start makes the first frame's span include the slice
                        // start.
                        double previous = current.Start - 1e-7;
                        await foreach (var frame in PreviewPreload.Read(current, previewHeight, gpu, work.Token))
                        {
                            work.Token.ThrowIfCancellationRequested();
                            decoded++;
                            var key = identity;
                            key.Time = PausedFrameCache.SourceTime(source, frame.Time);
                            if (!pausedCache.Contains(key) &&
                                !(ReservePreloadBytes(frame.Pixels.Length, maximumBytes) &&
                                  pausedCache.AddPreloaded(key, frame.Pixels, frame.Width, frame.Height,
                                      source.Capture is null ? previous : null)))
                                return PreloadOutcome(false, false, maximumBytes, skipped, decoded);
                            if (source.Capture is null)
                                pausedCache.ExtendCoverage(key, previous);
                            previous = frame.Time;
                            // Progress is reported at most every 150 ms. nextReport starts at 0,
                            // so the first frame always reports.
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
            // WaitAsync can throw on cancellation before the gate is held, so release only after
            // entry.
            if (entered) frameGate.Release();
            preloadWork = null;
        }
    }
}
