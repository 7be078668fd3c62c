/*
 * Contains the capture pipeline's streaming helpers: a JPEG splitter that rebuilds frames across
 * arbitrary chunk boundaries, an audio clock that maps packets onto one sample-frame timeline, and
 * a preview stream that feeds MPEG-TS packets to an FFmpeg child process and publishes the JPEGs
 * it decodes. CapturePreviewStream uses the splitter inside ReadFrames, so stdout chunks become
 * whole JPEG images. Offer creates a decoder lazily under one lock and queues copies of packets
 * into its channel. On overflow it stops that decoder and backs off for one second. Frames from a
 * decoder that is no longer current are discarded.
 */
namespace DalraTra.Core;

using System.Diagnostics;
using System.Text;

/// <summary>Splits a growable Media Foundation byte stream exactly at JPEG markers.</summary>
public sealed class CaptureJpegFrames
{
    /// <summary>
    /// Accumulates the open frame across Append calls; only bytes from the start marker onward are
    /// kept.
    /// </summary>
    private readonly MemoryStream frame = new MemoryStream();
    /// <summary>
    /// Last byte seen carries over between calls, so a marker split across chunks is still found,
    /// for example FF at the end of one chunk and D8 at the start of the next.
    /// </summary>
    private byte previous;
    private bool inside;

    public void Append(ReadOnlySpan<byte> bytes, Action<byte[]> publish)
    {
        // A frame continued from an earlier call begins at index 0 of this chunk; -1 means there
        // is nothing to copy yet.
        var start = inside ? 0 : -1;
        for (var i = 0; i < bytes.Length; i++)
        {
            var value = bytes[i];
            // The FF sits at the previous position, possibly in an earlier chunk, so it is written
            // explicitly and copying starts at the D8 itself; an FF D8 inside an open frame does
            // not restart it.
            if (!inside && previous == 0xFF && value == 0xD8)
            {
                frame.SetLength(0);
                frame.WriteByte(0xFF);
                inside = true;
                start = i;
            }
            if (inside)
            {
                // Example: chunk FF D8 AA leaves FF D8 AA buffered; the next chunk FF D9 copies
                // its indices 0..1 and publishes FF D8 AA FF D9.
                if (previous == 0xFF && value == 0xD9)
                {
                    frame.Write(bytes.Slice(start, i + 1 - start));
                    // ToArray hands the callback its own copy, so clearing the buffer next does
                    // not alter the published frame.
                    publish(frame.ToArray());
                    frame.SetLength(0);
                    inside = false;
                    start = -1;
                }
                else if (frame.Length + (i - start + 1) > 8_388_608)
                {
                    // Corrupt media without an end marker must not grow without bound.
                    frame.SetLength(0);
                    inside = false;
                    start = -1;
                }
            }
            previous = value;
        }
        // Bytes of a still-open frame, from start to the end of the chunk, are buffered for the
        // next call.
        if (inside && start >= 0)
        {
            frame.Write(bytes.Slice(start));
        }
    }
}

/// <summary>Preserves exact audio-device positions through one monotonically increasing timeline.</summary>
public sealed class CapturePacketClock
{
    private readonly int sampleRate;
    /// <summary>
    /// Sample frame where a contiguous next packet would begin: the previous placement plus its
    /// frame count.
    /// </summary>
    private long nextFrame;
    /// <summary>
    /// Together with previousFrames this gives the device position at which the device would
    /// continue without a gap.
    /// </summary>
    private long? previousDevice;
    private int previousFrames;
    private bool started;

    public CapturePacketClock(int sampleRate)
    {
        this.sampleRate = sampleRate;
    }

    /// <summary>
    /// The first packet is placed at its arrival time in frames; later packets continue from
    /// nextFrame, shifted by any device gap. Example at 48000 Hz: 480 frames at 1.0 s and device
    /// 1000 land at 48000; device 1480 next lands at 48480, device 1580 at 48580.
    /// </summary>
    public long Place(double seconds, int frames, long? devicePosition, bool discontinuity = false)
    {
        // Sample rate is checked on every call; seconds must lie between -60 and one week plus 60,
        // and negative device positions are rejected.
        if (sampleRate is < 8000 or > 384000 || frames < 0 || !double.IsFinite(seconds)
            || seconds is < -60 or > 7 * 24 * 60 * 60 + 60
            || devicePosition is < 0)
        {
            throw new InvalidDataException("Invalid audio packet clock.");
        }
        var arrival = (long)Math.Round(seconds * sampleRate);
        var placed = arrival;
        if (started)
        {
            if (devicePosition is { } position && previousDevice is { } priorDevice && position >= priorDevice + previousFrames)
            {
                // A device-position gap is the media discontinuity; advance only by the interval the device produced.
                var delta = position - priorDevice - previousFrames;
                // With a discontinuity flag and no gap (delta 0), the packet keeps its arrival
                // time instead of continuing the timeline.
                if (!discontinuity || delta > 0)
                {
                    placed = checked(nextFrame + delta);
                }
            }
            else if (!discontinuity && (devicePosition is null || previousDevice is null || Math.Abs(arrival - nextFrame) <= sampleRate * 0.002))
            {
                // Reached when positions are missing or went backwards: without a discontinuity,
                // snap to nextFrame if either side lacks a position or arrival is within 2 ms (96
                // frames at 48000 Hz).
                placed = nextFrame;
            }
        }
        // Same window as the seconds check, applied again because device gaps can shift the
        // placement beyond arrival.
        if (placed < -60L * sampleRate || placed > (7L * 24 * 60 * 60 + 60) * sampleRate)
        {
            throw new InvalidDataException("Audio device clock exceeded the recording range.");
        }
        // checked makes an overflowing timeline throw instead of wrapping.
        nextFrame = checked(placed + frames);
        previousDevice = devicePosition;
        previousFrames = frames;
        started = true;
        return placed;
    }
}

/// <summary>Runs one bounded FFmpeg MJPEG preview decoder without contending with the disk writer.</summary>
public sealed partial class CapturePreviewStream : IAsyncDisposable
{
    /// <summary>
    /// Guards decoder state; frame and counters are also read without the lock through Volatile and
    /// Interlocked.
    /// </summary>
    private readonly object gate = new();
    private readonly CaptureOptions options;
    private readonly Func<CaptureOptions, bool, string[]> arguments;
    /// <summary>
    /// Every decoder started and not yet pruned, including stopped ones still shutting down;
    /// DisposeAsync awaits all of them.
    /// </summary>
    private readonly List<Decoder> workers = new();
    /// <summary>
    /// The only decoder whose frames are accepted; null when disabled, disposed or after an
    /// overflow until the next Offer.
    /// </summary>
    private Decoder? current;
    private bool enabled;
    private bool disposed;
    private bool gpuFailed;
    /// <summary>
    /// Environment.TickCount64 deadline before which Offer ignores packets after an overflow.
    /// </summary>
    private long retryAt;
    private byte[]? frame;
    private int starts;
    private int decoded;
    private int active;
    private int overflowBytes;
    private double cpuSeconds;
    private bool usesGpu;
    private string? fallbackReason;

    /// <summary>Publish the latest complete low-rate preview JPEG.</summary>
    public byte[]? Frame => Volatile.Read(ref frame);

    /// <summary>Returns the decoder that actually produced the latest frame, not a later wish.</summary>
    public bool UsesGpu
    {
        // Reports false while disabled or with no current decoder, even if the last frame came
        // from the GPU path.
        get
        {
            lock (gate)
            {
                return usesGpu && enabled && current is not null;
            }
        }
    }

    /// <summary>Returns the current CPU-preview correctness safeguard, if one is active.</summary>
    public string? FallbackReason
    {
        get
        {
            lock (gate)
            {
                return fallbackReason;
            }
        }
    }

    internal int DecoderStarts => Volatile.Read(ref starts);

    internal int DecodedFrames => Volatile.Read(ref decoded);

    internal int ActiveDecoders => Volatile.Read(ref active);

    internal int OverflowBytes => Volatile.Read(ref overflowBytes);

    internal double CpuSeconds
    {
        get
        {
            lock (gate)
            {
                return cpuSeconds;
            }
        }
    }

    public CapturePreviewStream(CaptureOptions options, bool enabled = true)
        : this(options, enabled, Arguments)
    {
    }

    internal CapturePreviewStream(CaptureOptions options, bool enabled, Func<CaptureOptions, bool, string[]> arguments)
    {
        this.options = options;
        this.enabled = enabled;
        this.arguments = arguments;
    }

    /// <summary>Starts lazily or stops promptly and clears the stale frame immediately.</summary>
    public bool Enabled
    {
        get
        {
            lock (gate)
            {
                return enabled;
            }
        }
        set
        {
            lock (gate)
            {
                // Assigning the current value is a no-op, so the frame is not cleared needlessly.
                if (disposed || enabled == value)
                {
                    return;
                }
                enabled = value;
                // Any change drops the shown frame, so an image from before the change never
                // reappears.
                Volatile.Write(ref frame, null);
                if (!value)
                {
                    StopCurrent();
                }
                else
                {
                    // Re-enabling skips any remaining overflow backoff.
                    retryAt = 0;
                }
            }
        }
    }

    /// <summary>
    /// Callers hold gate. The decoder stays in workers until Offer prunes it or DisposeAsync awaits
    /// it.
    /// </summary>
    private void StopCurrent()
    {
        if (current is not { } worker)
        {
            return;
        }
        current = null;
        worker.Stop.Cancel();
        worker.Packets.Writer.TryComplete();
    }

    public void Offer(ReadOnlySpan<byte> packets)
    {
        Decoder worker;
        lock (gate)
        {
            if (disposed || !enabled || Environment.TickCount64 < retryAt)
            {
                return;
            }
            if (current is null)
            {
                // Token sources are disposed only after their Work finished, here or in
                // DisposeAsync.
                foreach (var completed in workers.Where(w => w.Work.IsCompleted).ToArray())
                {
                    workers.Remove(completed);
                    completed.Stop.Dispose();
                }
                worker = new Decoder();
                current = worker;
                workers.Add(worker);
                // The decoder is registered before Run starts, so DisposeAsync can always find and
                // await it.
                worker.Work = Task.Run(() => Run(worker));
            }
            // A bounded queue without a drop policy can retain an unbounded
            // suffix after its one waiting writer stops. Byte accounting is
            // synchronous, so retries cannot sneak through while the writer is
            // still materializing its transient queue snapshot.
            if (Interlocked.Add(ref current.QueuedBytes, packets.Length) > 8_388_608
                || !current.Packets.Writer.TryWrite(packets.ToArray()))
            {
                // Read before StopCurrent clears current; records the queued count at overflow,
                // including the rejected packet.
                Volatile.Write(ref overflowBytes, Volatile.Read(ref current.QueuedBytes));
                StopCurrent();
                retryAt = Environment.TickCount64 + 1000;
                Volatile.Write(ref frame, null);
            }
        }
    }

    internal static string[] Arguments(CaptureOptions options, bool gpu = false)
    {
        // Example: Performance with LivePreviewHeight 1080 gives 720; Ultra always gives 540.
        var targetHeight = options.Performance == CapturePerformance.Ultra
            ? 540
            : options.Performance == CapturePerformance.Performance
                ? Math.Min(options.LivePreviewHeight, 720)
                : options.LivePreviewHeight;
        // Preview rate never exceeds the source: screen fps first, then format fps, else the
        // preview fps itself; invariant formatting keeps the filter text independent of locale.
        var fps = Math.Min(options.PreviewFps, options.Screen?.Fps ?? options.Format?.Fps ?? options.PreviewFps)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        var args = new List<string>
        {
            "-hide_banner",
            "-loglevel", "error",
            // Preview throughput must not monopolize cores required by the
            // active recorder.
            "-threads", "2",
            "-filter_threads", "2",
            // MPEG-TS probing is the live-preview latency floor; keep exactly
            // enough data for decoder headers and immediate timestamps.
            "-probesize", "5000000",
            "-analyzeduration", "100000",
            "-fpsprobesize", "2",
            "-flags", "low_delay"
        };
        if (gpu)
        {
            // Decoded frames stay in CUDA memory, which is why PreviewToSdr receives the gpu flag.
            args.AddRange(["-hwaccel", "cuda", "-hwaccel_output_format", "cuda"]);
        }
        // Preserved-HDR sources are described as BT.2020 PQ 10-bit so the preview filter can map
        // them to SDR; other sources pass null.
        var previewTransfer = options.VideoSettings?.ColorMode == CaptureColorMode.PreserveHdr
            ? new VideoColor("bt2020", "smpte2084", "bt2020nc", "tv", "yuv420p10le", 10)
            : null;
        var preview = VideoColorConversion.PreviewToSdr(previewTransfer, CaptureSession.PreviewScale(targetHeight), gpu);
        // Reads MPEG-TS from stdin, keeps only the first video stream and writes concatenated
        // MJPEG images to stdout for ReadFrames to split.
        args.AddRange([
            "-f", "mpegts", "-i", "pipe:0",
            "-map", "0:v:0", "-an",
            "-vf", $"fps={fps},{preview}",
            "-c:v", "mjpeg", "-q:v", "5",
            "-threads", "1",
            "-f", "image2pipe", "pipe:1"]);
        return args.ToArray();
    }

    private static async Task WritePackets(Process process, Decoder worker, CancellationToken token)
    {
        await foreach (var packets in worker.Packets.Reader.ReadAllAsync(token).ConfigureAwait(false))
        {
            // Bytes leave the count once dequeued, so QueuedBytes measures only what still waits
            // in the channel.
            Interlocked.Add(ref worker.QueuedBytes, -packets.Length);
            await process.StandardInput.BaseStream.WriteAsync(packets, token).ConfigureAwait(false);
        }
    }

    private async Task ReadFrames(Process process, Decoder worker, bool gpu, CancellationToken token)
    {
        // A fresh parser per decoder, so a partial JPEG from one process never merges with
        // another's output.
        var parser = new CaptureJpegFrames();
        var bytes = new byte[64 * 1024];
        int count;
        while ((count = await process.StandardOutput.BaseStream.ReadAsync(bytes, token).ConfigureAwait(false)) > 0)
        {
            parser.Append(bytes.AsSpan(0, count), value =>
            {
                lock (gate)
                {
                    // Frames from a decoder that was stopped or replaced are dropped, and usesGpu
                    // follows the decoder that produced the accepted frame.
                    if (enabled && !disposed && current == worker)
                    {
                        usesGpu = gpu;
                        Volatile.Write(ref frame, value);
                        Interlocked.Increment(ref decoded);
                    }
                }
            });
        }
    }

    private static async Task DrainErrors(StreamReader errors, StringBuilder diagnostic, CancellationToken token)
    {
        var characters = new char[1024];
        int count;
        while ((count = await errors.ReadAsync(characters, token).ConfigureAwait(false)) > 0)
        {
            lock (diagnostic)
            {
                // Keeps the tail: past 3000 characters the oldest 2000 are removed before
                // appending.
                if (diagnostic.Length > 3000)
                {
                    diagnostic.Remove(0, 2000);
                }
                diagnostic.Append(characters, 0, count);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Decoder[] pending;
        lock (gate)
        {
            // Disposal runs once; later calls return immediately.
            if (disposed)
            {
                return;
            }
            disposed = true;
            enabled = false;
            StopCurrent();
            pending = workers.ToArray();
            // Already stopped decoders are cancelled too, not only the current one.
            foreach (var worker in pending)
            {
                worker.Stop.Cancel();
            }
            Volatile.Write(ref frame, null);
        }
        // Every decoder must observe cancellation before its token is released.
        await Task.WhenAll(pending.Select(worker => worker.Work)).ConfigureAwait(false);
        foreach (var worker in pending)
        {
            worker.Stop.Dispose();
        }
    }

    private sealed class Decoder
    {
        /// <summary>
        /// Bytes offered but not yet dequeued, changed with Interlocked by Offer and WritePackets.
        /// </summary>
        internal int QueuedBytes;
        internal readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// With Wait mode, TryWrite returns false once 4096 packets are queued, which Offer treats
        /// as overflow.
        /// </summary>
        internal readonly System.Threading.Channels.Channel<byte[]> Packets = System.Threading.Channels.Channel.CreateBounded<byte[]>(
            new System.Threading.Channels.BoundedChannelOptions(4096)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
            });
        /// <summary>
        /// Completed placeholder until Offer assigns the task running Run.
        /// </summary>
        internal Task Work = Task.CompletedTask;
    }
}

/// <summary>Captures checkpoint-save outcome without invalidating its independent backup.</summary>
public sealed record CaptureProjectCheckpointResult(
    string ProjectPath,
    ProjectSaveOptions SaveOptions,
    bool ProjectSaved,
    string BackupPath);
