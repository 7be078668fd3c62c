namespace DalraTra.App;

using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DalraTra.Core;

/// One backwards-tolerant FFmpeg cursor. At most two frames stay in RAM and the producer is
/// stopped by cancellation, disposal or process exit instead of by an ignored timeout.
internal sealed class SeekFrameReader : IDisposable
{
    private readonly MediaAsset source;
    private readonly int height;
    private readonly bool? forceGpu;
    private CancellationTokenSource? work;
    private Channel<PreviewPreload.Frame>? frames;
    private Task? producer;
    private double previous;
    private bool disposed;
    private bool gpuFailed;
    internal int Starts { get; private set; }
    internal int Decoded { get; private set; }
    internal bool UsesGpu { get; private set; }
    internal long LastUsed { get; private set; }
    internal long FrameBytes { get; private set; }
    internal double LastTime => previous;

    public SeekFrameReader(MediaAsset source, int height, bool? forceGpu = null)
    {
        this.source = source;
        this.height = height;
        this.forceGpu = forceGpu;
        previous = double.NegativeInfinity;
        LastUsed = Environment.TickCount64;
    }

    /// <summary>
    /// Non-h264 codecs or frames over 4,096,000 pixels prefer the GPU; e.g. 3840×2160 is 8,294,400
    /// pixels. A missing size counts as zero.
    /// </summary>
    internal static bool PreferGpu(MediaAsset media) =>
        media.VideoCodec != "h264" || (long)(media.Width ?? 0) * (media.Height ?? 0) > 4_096_000;

    private async Task Start(double time, CancellationToken token)
    {
        // The old producer must be stopped and awaited first, so no two decoders write at once.
        Stop();
        token.ThrowIfCancellationRequested();
        // A GPU failure rules the GPU out for the rest of this reader's life; forceGpu skips the
        // codec preference and the availability probe but not CanUseGpu.
        UsesGpu = !gpuFailed && (forceGpu ?? PreferGpu(source))
            && StreamingVideoPreview.CanUseGpu(source)
            && (forceGpu ?? (await PreviewVideoEncoding.Availability(token).ConfigureAwait(false)).Available);
        token.ThrowIfCancellationRequested();
        // Dispose may have run during the awaited availability check.
        ObjectDisposedException.ThrowIf(disposed, this);
        CancellationTokenSource cancel = new();
        work = cancel;
        // Capacity two with Wait stalls the decoder after two unread frames, which caps the memory
        // held.
        Channel<PreviewPreload.Frame> channel = Channel.CreateBounded<PreviewPreload.Frame>(new BoundedChannelOptions(2)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
        frames = channel;
        // Sits just before the start time so the first frame at exactly that time counts as
        // forward.
        previous = time - 0.0000001;
        Starts++;
        bool gpu = UsesGpu;
        MediaAsset media = source;
        producer = Task.Run(
            async () =>
            {
                try
                {
                    // Without a known duration the slice runs for a week of seconds, in effect
                    // until cancelled.
                    await foreach (PreviewPreload.Frame frame in PreviewPreload.Read(
                        new PreviewPreload.Slice(
                            media,
                            time,
                            media.Duration?.TotalSeconds ?? 7 * 24 * 3600d,
                            0),
                        height,
                        gpu,
                        cancel.Token).ConfigureAwait(false))
                    {
                        await channel.Writer.WriteAsync(frame, cancel.Token).ConfigureAwait(false);
                    }
                    channel.Writer.TryComplete();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation closes the channel without an error, so a waiting reader sees
                    // the end, not a fault.
                    channel.Writer.TryComplete();
                }
                catch (Exception exception)
                {
                    channel.Writer.TryComplete(exception);
                }
            });
    }

    /// A frame earlier than the cursor restarts; an ordinary forward frame does not.
    internal async Task<PreviewPreload.Frame> ReadAsync(
        double time,
        Action<PreviewPreload.Frame, double> retain,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        LastUsed = Environment.TickCount64;
        // Restarts when there is no stream, when the request is at or before the cursor, or when
        // it jumps more than 0.75 s forward.
        if (frames is null || time <= previous + 0.00000001 || time - previous > 0.75)
        {
            // A short backward step starts 0.4 s earlier, clamped at zero, so nearby frames are
            // decoded again; other requests start exactly at the time.
            double start = frames is not null && time < previous && previous - time <= 0.75
                ? Math.Max(0, time - 0.4)
                : time;
            await Start(PausedFrameCache.SourceTime(source, start), token).ConfigureAwait(false);
        }
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                PreviewPreload.Frame frame = await Next(token).ConfigureAwait(false);
                double replaced = previous;
                previous = frame.Time;
                // retain receives each decoded frame, including skipped ones, with the cursor time
                // it replaces.
                retain(frame, replaced);
                // Frames before the target are consumed until one reaches it within a tiny
                // tolerance.
                if (frame.Time >= time - 0.0000001)
                {
                    return frame;
                }
            }
            catch (IOException) when (UsesGpu)
            {
                // A stricter GPU pipeline failure may happen only after a valid first frame.
                gpuFailed = true;
                // Retries the same time on the CPU path; gpuFailed keeps Start from picking the
                // GPU again.
                await Start(time, token).ConfigureAwait(false);
            }
        }
    }

    internal async Task<bool> ReadAheadAsync(
        Action<PreviewPreload.Frame, double> retain,
        CancellationToken token)
    {
        if (frames is null || disposed)
        {
            return false;
        }
        token.ThrowIfCancellationRequested();
        try
        {
            PreviewPreload.Frame frame = await Next(token).ConfigureAwait(false);
            double replaced = previous;
            previous = frame.Time;
            retain(frame, replaced);
            return true;
        }
        catch (IOException)
        {
            // End or failure drops the stream, so the next ReadAsync restarts.
            Stop();
            return false;
        }
    }

    private async Task<PreviewPreload.Frame> Next(CancellationToken token)
    {
        try
        {
            PreviewPreload.Frame frame = await frames!.Reader.ReadAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Frame times are mapped back through SourceTime, so previous stays in the same units
            // as the requested time.
            frame = frame with { Time = PausedFrameCache.SourceTime(source, frame.Time) };
            ++Decoded;
            FrameBytes = frame.Pixels.Length;
            LastUsed = Environment.TickCount64;
            return frame;
        }
        catch (ChannelClosedException exception)
        {
            // A closed channel means the end or a fault; the fault, if any, becomes the inner
            // exception.
            throw new IOException(
                "Preview decoder reached the end or failed.",
                exception.InnerException ?? exception);
        }
    }

    private void Stop()
    {
        work?.Cancel();
        // Blocks until the producer exits; cancellation above makes a pending write or read end
        // it.
        producer?.GetAwaiter().GetResult();
        producer = null;
        frames = null;
        work?.Dispose();
        work = null;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        Stop();
    }
}
