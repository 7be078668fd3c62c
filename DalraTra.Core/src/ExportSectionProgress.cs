/*
 * ExportSourceClock derives, for one clip inside an export window, the frame range, source seek,
 * read length and timestamp filter that place source frames on the timeline. ExportSpeedTracker
 * turns monotonic reports of elapsed seconds and finished frames into current, average, extreme
 * and changing rates over five-second windows.
 */
using System.Globalization;

namespace DalraTra.Core;

internal sealed record ExportSourceClock(long First, long Count, double Seek, double Take, string Filter)
{
    /// <summary>
    /// Invariant culture with at most nine decimals keeps filter numbers dot-separated and in fixed
    /// notation.
    /// </summary>
    private static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    internal static ExportSourceClock For(TimelineClip clip, int fps, ExportWindow window, bool still = false, bool prepared = false)
    {
        var first = Math.Max(window.StartFrame, ExportPartition.At(clip.Start, fps));
        var end = Math.Min(window.StartFrame + window.FrameCount, ExportPartition.At(clip.End, fps));
        if (end <= first)
            throw new ArgumentException("The source has no frames in this export window.");
        var seek = prepared ? 0 : clip.SourceOffset;
        var rate = clip.PlaybackRate;
        var guard = 2.0 / fps;
        // A two-frame guard widens the read window and is clamped at the clip start. For example,
        // fps 25, first 50, end 100, clip start 1 s and rate 2 give localStart 0.92 and localEnd
        // 3.08. That yields a take of 4.32 s of source and a seek of the offset plus 1.84.
        var localStart = Math.Max(0, first / (double)fps - clip.Start - guard);
        var localEnd = end / (double)fps - clip.Start + guard;
        var take = Math.Max(1.0 / fps, localEnd - localStart) * rate;
        // The expression subtracts the seek, divides by the rate and adds the clip start, which
        // maps source time to timeline time. Stills restart at zero and shift to the first frame's
        // time. fps then resamples from the first frame, and trim keeps end minus first frames.
        var time = still ? $"PTS-STARTPTS+{N(first / (double)fps)}/TB"
            : $"(PTS-{N(seek)}/TB)/{N(rate)}+{N(clip.Start)}/TB";
        var filter = $"settb=AVTB,setpts={time},fps={fps}:start_time={N(first / (double)fps)},trim=end_frame={end - first}";
        return new(first, end - first, seek + localStart * rate, take, filter);
    }
}
public sealed record ExportSpeed(
    double? Current,
    double Average,
    double? Maximum,
    double? Minimum,
    double Elapsed,
    double? MaximumAt,
    double? MinimumAt,
    double? Change)
{
    public const double WindowSeconds = 5d;
}

public sealed class ExportSpeedTracker
{
    private readonly List<(double Time, long Frame)> samples = new();
    private double? firstFrameAt;
    private double? minimum, maximum;
    private double? minAt, maxAt;
    private ExportSpeed? frozen;

    public ExportSpeed Update(long frame, double elapsed, bool finalizing = false)
    {
        // Interpolates linearly between samples. It returns null before the first sample and the
        // last frame count after the final one.
        double? At(double time)
        {
            if (samples.Count == 0 || time < samples[0].Time) return null;
            for (var k = 1; k < samples.Count; k++)
                if (samples[k].Time >= time)
                {
                    var a = samples[k - 1];
                    var b = samples[k];
                    return a.Frame + (b.Frame - a.Frame) * (time - a.Time) / (b.Time - a.Time);
                }
            return samples[^1].Frame;
        }
        if (frozen is not null) return frozen;
        elapsed = double.IsFinite(elapsed) ? Math.Max(0, elapsed) : 0;
        frame = Math.Max(0, frame);
        if (samples.Count > 0 && (elapsed < samples[^1].Time || frame < samples[^1].Frame))
            throw new ArgumentException("Export clock and frame count must be monotonic; create a fresh tracker for a retry.");
        if (frame > 0) firstFrameAt ??= elapsed;
        // A repeated timestamp overwrites the last sample, so interpolation never divides by a
        // zero time step.
        if (samples.Count > 0 && elapsed == samples[^1].Time) samples[^1] = (elapsed, frame);
        else samples.Add((elapsed, frame));
        double? current = null, change = null;
        // A rate needs one full window after the first frame. For example, 100 frames at 5 s and
        // 250 at 10 s give 30 fps. The change value subtracts the preceding window's rate.
        if (firstFrameAt is { } first && elapsed - first >= ExportSpeed.WindowSeconds)
            if (At(elapsed - ExportSpeed.WindowSeconds) is { } oldValue)
            {
                var rate = Math.Max(0, (frame - oldValue) / ExportSpeed.WindowSeconds);
                current = rate;
                if (minimum is null || rate < minimum) { minimum = rate; minAt = elapsed; }
                if (maximum is null || rate > maximum) { maximum = rate; maxAt = elapsed; }
                if (elapsed - first >= 2 * ExportSpeed.WindowSeconds &&
                    At(elapsed - 2 * ExportSpeed.WindowSeconds) is { } previous)
                    change = rate - ((oldValue - previous) / ExportSpeed.WindowSeconds);
            }
        var result = new ExportSpeed(current, elapsed > 0 ? frame / elapsed : 0, maximum, minimum,
            elapsed, maxAt, minAt, change);
        // Pruning stops while the second sample still lies within two windows, so a sample at or
        // before that lookback time stays available for interpolation.
        while (samples.Count > 2 && samples[1].Time < elapsed - 2 * ExportSpeed.WindowSeconds)
            samples.RemoveAt(0);
        // Once finalizing, every later call returns this result unchanged.
        if (finalizing) frozen = result;
        return result;
    }
}

public sealed record ExportSectionProgress(int Number, int Count, double Start, double End,
    string[] Sources, ExportComposition Composition)
{
    public string? FallbackReason { get; init; }
    public bool IsFallback { get; init; }
    public bool GpuEncoding { get; init; } = true;
}
