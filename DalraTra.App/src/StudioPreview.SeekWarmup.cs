/*
 * Keeps recently used seek readers for silent video clips and, while paused, decodes a short
 * stretch ahead of each reader into the paused-frame cache. ScheduleSeekWarmup cancels any earlier
 * pass and starts WarmSeekFrames, which waits 150 ms and takes the frame gate. It then rechecks
 * the generation and playback state before reading ahead through RetainSeekFrame. The rest reports
 * which timeline ranges the cache covers and sizes preloads against the cache budget.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalraTra.Core;
using DalraTra.Gpu;
using NAudio.Wave;

namespace DalraTra.App;

public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    /// <summary>
    /// Frames are keyed by the reader's identity with the time mapped through SourceTime; the
    /// previous time is passed on only for sources with a Capture.
    /// </summary>
    private void RetainSeekFrame(SeekReaderState state, PreviewPreload.Frame frame, double previous)
    {
        if (disposed || frameMemorySuspended) return;
        var key = state.Identity with { Time = PausedFrameCache.SourceTime(state.Source, frame.Time) };
        pausedCache.AddDecoded(key, frame, state.Source.Capture is null ? null : previous);
    }
    private void StopSeekWarmup() => seekWarmup?.Cancel();
    private void CloseSeekReaders()
    {
        foreach (var state in seekReaders.Values) state.Reader.Dispose();
        seekReaders.Clear();
    }
    /// <summary>
    /// Readers are ranked newest first by LastUsed, and the first two survive unless idle is set
    /// and they have gone unused for over 5000 ms. The ranking is copied to an array so entries can
    /// be removed from the dictionary during the loop; with four readers, the two oldest are
    /// closed.
    /// </summary>
    private void TrimSeekReaders(bool idle = false)
    {
        foreach (var state in seekReaders.Values.OrderByDescending(s => s.Reader.LastUsed).ToArray()
            .Where((s, i) => i >= 2 || (idle && Environment.TickCount64 - s.Reader.LastUsed > 5000)))
        {
            state.Reader.Dispose();
            seekReaders.Remove(state.Identity);
        }
    }
    private void ScheduleSeekWarmup()
    {
        // Cancelling first keeps at most one warmup pass tracked in seekWarmup.
        StopSeekWarmup();
        if (disposed || IsPlaying || CaptureTransport || frameMemorySuspended) return;
        var cancel = new CancellationTokenSource();
        seekWarmup = cancel;
        // The current generation is captured so a pass started before a seek or edit stops once it
        // notices the change.
        _ = WarmSeekFrames(generation, cancel);
    }
    private async Task WarmSeekFrames(long request, CancellationTokenSource cancel)
    {
        var entered = false;
        try
        {
            // The delay lets rapid scrubbing cancel the pass before it touches the gate;
            // cancellation lands in the OperationCanceledException handler.
            await Task.Delay(150, cancel.Token);
            await frameGate.WaitAsync(cancel.Token);
            // Records that the gate is held, so finally releases it only when it was actually
            // taken.
            entered = true;
            // Never hold the frame gate while playback or explicit frame work is using it.
            if (request != generation || IsPlaying || CaptureTransport || disposed ||
                frameMemorySuspended || preloadWork is not null) return;
            TrimSeekReaders();
            foreach (var state in seekReaders.Values.ToArray())
            {
                // A reader is warmed only if an active silent video clip uses the same file (proxy
                // or original, case-insensitive) and its source time at Position is within 0.75 s
                // of where the reader last stopped.
                if (!Active().Where(c => c.Source.Kind == MediaKind.Video && !ProjectTimeline.HasAudio(c))
                    .Any(c => string.Equals((MediaPreviewProxy.ExistingVideo(c.Source, PreviewHeight) ?? c.Source).FilePath, state.Source.FilePath,
                        StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(PausedVideoFrame.SourceTime(c, Position) - state.Reader.LastTime) <= 0.75)) continue;
                var reader = state.Reader;
                var end = reader.LastTime + 0.5;
                // Spend this opportunistic pass only through a bounded contiguous local range
                // and memory share. The active reader is then reused.
                long warmedBytes = 0;
                // Each reader gets at most 0.5 s, 64 MiB or 24 frames, whichever runs out first.
                for (int produced = 0; reader.LastTime < end && warmedBytes < 64L * 1024 * 1024
                         && produced < 24; produced++)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    // The per-pass cap is the smaller of an eighth of the cache limit and 64 MiB.
                    // With a 256 MiB limit and 8 MiB frames, that is 32 MiB, so four frames.
                    if (request != generation || reader.FrameBytes > Math.Min(pausedCache.Limit / 8, 64L * 1024 * 1024) - warmedBytes) break;
                    if (!await reader.ReadAheadAsync((f, p) => RetainSeekFrame(state, f, p), cancel.Token)) break;
                    warmedBytes += reader.FrameBytes;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception) { }
        finally
        {
            if (entered) frameGate.Release();
            // The field is cleared only if no newer pass has replaced it.
            if (seekWarmup == cancel) seekWarmup = null;
            cancel.Dispose();
        }
    }
    internal async Task ClearFrameCacheAsync()
    {
        // The frames currently shown are snapshotted and put back after the release, so the
        // picture survives the flush; bumping sceneRevision forces a redraw.
        var visible = pausedFrames.ToArray();
        await ReleaseFrameCacheForExportAsync();
        frameMemorySuspended = false;
        foreach (var (id, frame) in visible) pausedFrames[id] = frame;
        sceneRevision++; InvalidateVisual();
    }
    internal string FrameCacheCoverage()
    {
        var lines = new List<string>();
        foreach (var clip in clips.Where(c => c.Source.Kind == MediaKind.Video && !ProjectTimeline.HasAudio(c) && !c.Source.IsOffline))
        {
            try
            {
                var source = MediaPreviewProxy.ExistingVideo(clip.Source, PreviewHeight) ?? clip.Source;
                var key = PausedFrameCache.For(source, 0, PreviewHeight);
                var ranges = pausedCache.Coverage(source, key).Select(r =>
                {
                    // Source seconds map to the timeline by subtracting SourceOffset and dividing
                    // by PlaybackRate. Offset 2, rate 2 and start 10 turn source 4–6 into 11–12;
                    // reversed with End 20, it becomes 18–19.
                    var start = (r.Item1 - clip.SourceOffset) / clip.PlaybackRate;
                    var end = (r.Item2 - clip.SourceOffset) / clip.PlaybackRate;
                    return clip.IsReversed ? (clip.End - end, clip.End - start) : (clip.Start + start, clip.Start + end);
                }).Where(r => r.Item2 >= clip.Start && r.Item1 < clip.End).ToArray();
                if (ranges.Length == 0) continue;
                // Up to six ranges are listed, each clamped to the clip's bounds, and the rest are
                // only counted.
                lines.Add(System.IO.Path.GetFileName(clip.Source.FilePath) + "\n" +
                    string.Join(" · ", ranges.Take(6).Select(r => VideoExport.Time(Math.Max(clip.Start, r.Item1), '.') + " – " + VideoExport.Time(Math.Min(clip.End, r.Item2), '.'))) +
                    (ranges.Length > 6 ? UiStrings.T($" · {ranges.Length - 6} weitere Bereiche", $" · {ranges.Length - 6} more ranges") : ""));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return lines.Count == 0 ? UiStrings.T("Noch keine Bilder im Puffer.", "No frames buffered yet.") : string.Join("\n\n", lines);
    }
    private bool IsPreparingClip(TimelineClip c)
        => PreparingClipId is { } id && c.Id == id;
    /// <summary>
    /// Returns true if any single condition holds, including an audio-track envelope or a weight
    /// below 0.9999.
    /// </summary>
    private bool NeedsLiveFrame(TimelineClip c)
        => c.Appearance?.HdrLight is not null || c.Appearance?.LocalLight?.Animation is not null ||
            LyricsTiming.Enabled(c) || TextAnimation.Enabled(c) ||
            GraphicMotion.Animated(c.Appearance?.Graphic) ||
            c.StyleOverride?.Fill?.Mode == TextFillMode.Shader ||
            c.Appearance?.Graphic?.TextStyle?.Fill?.Mode == TextFillMode.Shader ||
            envelopes[c.Id].Item1.Kind == TrackKind.Audio || Weight(c) < 0.9999;
    /// <summary>
    /// Room is measured under the smaller of the cache limit and the optional maximum. With a 1 GiB
    /// limit, a 512 MiB maximum and 400 MiB used, up to 112 MiB fits.
    /// </summary>
    private bool FitsPreloadBudget(long bytes, long? maximumBytes)
        => pausedCache.CanPreload(bytes) &&
           !(bytes > Math.Min(pausedCache.Limit, maximumBytes ?? long.MaxValue) - pausedCache.Bytes);
    /// <summary>A maximum only capped the cache for this preload, so the automatic budget returns when
    /// it ends.</summary>
    private PreloadResult PreloadOutcome(bool full, bool cancelled, long? maximumBytes, int skipped, int decoded)
    {
        if (maximumBytes is not null) pausedCache.RefreshBudget(true);
        // Frames and Bytes report the whole cache's totals after the refresh, not only what this
        // preload added.
        return new(full, cancelled, pausedCache.Count, pausedCache.Bytes, skipped, decoded);
    }
    internal sealed record PreloadProgress(int Frames, long Bytes, long Limit, string Source, bool Gpu);
    internal sealed record PreloadResult(bool Full, bool Cancelled, int Frames, long Bytes, int Skipped, int DecodedFrames);
    private sealed record PausedFrame(string Path, double Time, int Height, BitmapSource Image, PausedFrameCache.Key Key);
    private sealed partial record SeekReaderState(MediaAsset Source, PausedFrameCache.Key Identity, SeekFrameReader Reader)
    { internal readonly SemaphoreSlim Gate = new(1, 1); }
}
