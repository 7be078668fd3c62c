using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Decodes exact source frames for the paused-frame cache. Frames keep their own timestamps, read from
/// FFmpeg's showinfo lines, instead of being resampled to a fixed rate, so every cached frame is one
/// the source really has.
/// </summary>
internal static class PreviewPreload
{
    /// <summary>One decoded BGRA frame; Time is in source seconds.</summary>
    internal sealed record Frame(double Time, byte[] Pixels, int Width, int Height);

    /// <summary>A source range to decode, in source seconds. Order ranks slices by their distance from
    /// the playhead, 0 being the nearest.</summary>
    internal sealed record Slice(MediaAsset Source, double Start, double End, int Order);

    /// <summary>
    /// The source ranges of the silent video clips within <paramref name="windowSeconds"/> either side
    /// of <paramref name="position"/> (the whole clips when null), nearest first. Ranges of one source
    /// that overlap are merged, so a frame shared by two clips is decoded once.
    /// </summary>
    internal static Slice[] Plan(IReadOnlyList<TimelineClip> clips, double position, double? windowSeconds)
    {
        double from = windowSeconds is { } before ? position - before : double.NegativeInfinity;
        double to = windowSeconds is { } after ? position + after : double.PositiveInfinity;
        var ranges = new List<(MediaAsset Source, double Start, double End, double Distance)>();
        // The paused-frame cache serves silent video layers only; clips with audio play through players.
        foreach (var clip in clips.Where(c => c.Source.Kind == MediaKind.Video && !ProjectTimeline.HasAudio(c) && !c.Source.IsOffline))
        {
            double start = Math.Max(clip.Start, from), end = Math.Min(clip.End, to);
            if (end <= start) continue;
            // A reversed clip maps its timeline range backwards through the source.
            double first = PausedVideoFrame.SourceTime(clip, start), last = PausedVideoFrame.SourceTime(clip, end);
            double distance = position < start ? start - position : position > end ? position - end : 0;
            ranges.Add((clip.Source, Math.Min(first, last), Math.Max(first, last), distance));
        }
        var merged = new List<(MediaAsset Source, double Start, double End, double Distance)>();
        foreach (var range in ranges.OrderBy(r => r.Source.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Start))
        {
            if (merged.Count > 0 && merged[^1].Source == range.Source && range.Start <= merged[^1].End)
                merged[^1] = (range.Source, merged[^1].Start, Math.Max(merged[^1].End, range.End), Math.Min(merged[^1].Distance, range.Distance));
            else merged.Add(range);
        }
        return [.. merged.OrderBy(r => r.Distance).Select((r, index) => new Slice(r.Source, r.Start, r.End, index))];
    }

    /// <summary>
    /// Decodes the frames of <paramref name="slice"/> from its start up to its end at the preview
    /// height. A failing decoder ends in an IOException; with <paramref name="gpu"/> the caller then
    /// retries on the CPU.
    /// </summary>
    internal static async IAsyncEnumerable<Frame> Read(Slice slice, int height, bool gpu, [EnumeratorCancellation] CancellationToken token)
    {
        // The decoder object is used for its frame size and FFmpeg arguments only; it is never seeked,
        // so it starts no process of its own.
        using var layout = new StreamingVideoPreview(slice.Source, height);
        double start = PausedFrameCache.SourceTime(slice.Source, Math.Max(0, slice.Start));
        using var process = new Process { StartInfo = new ProcessStartInfo(MediaTools.Find("ffmpeg")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        foreach (var argument in layout.Arguments(start, gpu, nativeTiming: true)) process.StartInfo.ArgumentList.Add(argument);
        token.ThrowIfCancellationRequested();
        process.Start();
        var times = Channel.CreateUnbounded<double>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        var log = new Queue<string>();
        var errors = ReadTimes(process.StandardError, times.Writer, log);
        using var stop = token.Register(() => PreviewProcess.TryStop(process));
        int frameBytes = checked(layout.Width * layout.Height * 4);
        double previous = double.NaN;
        try
        {
            while (true)
            {
                // Each frame gets its own array: the cache keeps it and never returns it to a pool.
                var pixels = new byte[frameBytes];
                int offset = 0;
                while (offset < frameBytes)
                {
                    int count = await process.StandardOutput.BaseStream.ReadAsync(pixels.AsMemory(offset), token);
                    if (count == 0) break;
                    offset += count;
                }
                if (offset == 0) break;
                if (offset != frameBytes) throw new IOException("Incomplete preview frame.");
                // showinfo writes one line per frame before the frame reaches the pipe.
                if (!await times.Reader.WaitToReadAsync(token) || !times.Reader.TryRead(out double pts))
                    throw new IOException("Preview frame without timestamp.");
                // The input seek makes timestamps start at zero at the seek point; a frame without a
                // timestamp follows the previous one by one frame.
                double time = double.IsFinite(pts) ? start + pts : (double.IsNaN(previous) ? start : previous + 1 / layout.Fps);
                previous = time;
                if (time > slice.End + 0.0000001) yield break;
                yield return new Frame(time, pixels, layout.Width, layout.Height);
            }
            await process.WaitForExitAsync(token);
            await errors;
            if (process.ExitCode != 0) throw new IOException("Preview frames: " + string.Join("\n", log));
        }
        finally
        {
            await PreviewProcess.FinishAsync(process);
            try { await errors; } catch (IOException) { } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Sends the pts_time of every showinfo line and keeps the last 20 other lines for the
    /// error message.</summary>
    private static async Task ReadTimes(StreamReader errors, ChannelWriter<double> times, Queue<string> log)
    {
        try
        {
            while (await errors.ReadLineAsync() is { } line)
            {
                int at = line.IndexOf(" pts_time:", StringComparison.Ordinal);
                if (at < 0 || !line.Contains("showinfo", StringComparison.Ordinal))
                {
                    lock (log) { log.Enqueue(line); if (log.Count > 20) log.Dequeue(); }
                    continue;
                }
                var value = line[(at + 10)..].TrimStart();
                int end = value.IndexOf(' ');
                times.TryWrite(double.TryParse(end < 0 ? value : value[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out var pts) ? pts : double.NaN);
            }
        }
        finally { times.TryComplete(); }
    }
}
