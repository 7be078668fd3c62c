/*
 * Shows a video as a stream of raw BGRA frames decoded by an ffmpeg child process. Each Seek
 * disposes the previous Session, which cancels its process and returns its buffers to the pool,
 * then starts a new Session and a background Produce task. Produce reads fixed-size frames from
 * the process's stdout into pooled arrays and adds them to the session's bounded queue. The caller
 * polls Advance with the elapsed source time to get the newest frame that is due. The caller must
 * hand every frame it receives back through Return, and Dispose waits for all decoder tasks to
 * finish.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using DalraTra.Core;
namespace DalraTra.App;
/// <summary>Decodes video frames into exactly one bounded internal preview buffer.</summary>
internal sealed class StreamingVideoPreview : IDisposable
{
    private sealed class Session : IDisposable
    {
        internal readonly CancellationTokenSource Cancel = new();
        /// <summary>
        /// A capacity of three makes Add block once three frames wait, which stalls the stdout
        /// reads and so throttles ffmpeg.
        /// </summary>
        internal readonly BlockingCollection<Frame> Frames = new(3);
        internal readonly TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Stays -1 until the first frame is presented; PresentedSeconds clamps that to zero.
        /// </summary>
        internal long Presented = -1;
        internal Exception? Error;
        /// <summary>
        /// Holds the first dequeued frame that is not yet due, so Advance can show it on a later
        /// call without losing it.
        /// </summary>
        internal Frame? Pending;
        internal bool UsesGpu;
        internal string? FallbackReason;

        internal void Drain()
        {
            while (Frames.TryTake(out var frame)) StreamingVideoPreview.Return(frame);
        }

        public void Dispose()
        {
            // The token stops the decoder before the buffers are drained, so fewer frames can
            // arrive after the drain.
            Cancel.Cancel();
            if (Pending is { } pending) { Return(pending); Pending = null; }
            Drain();
        }
    }
    internal sealed record Frame(byte[] Pixels, long Index);

    private readonly MediaAsset source;
    private readonly bool? forceGpu;
    private readonly List<Task> decoders = [];
    private Session? session;
    private bool disposed;
    private int decoderStarts;

    internal int DecoderStarts => Volatile.Read(ref decoderStarts);
    internal int Width { get; }
    internal int Height { get; }
    internal double Fps { get; }
    internal double StartPosition { get; private set; }
    /// <summary>
    /// Falls back to one week in seconds when the source reports no duration.
    /// </summary>
    internal double Duration => source.Duration?.TotalSeconds ?? 7 * 24 * 3600;
    internal bool UsesGpu => session?.UsesGpu ?? false;
    internal string? FallbackReason => session?.FallbackReason;
    internal int BufferedFrames => session?.Frames.Count ?? 0;
    internal double PresentedSeconds => Math.Max(0, session?.Presented ?? 0) / Fps;
    /// <summary>
    /// True only after the producer has completed adding and the last queued or pending frame has
    /// been taken.
    /// </summary>
    internal bool Ended => session is { Frames.IsCompleted: true, Pending: null };

    internal StreamingVideoPreview(MediaAsset source, int height, bool? forceGpu = null)
    {
        this.source = source;
        this.forceGpu = forceGpu;
        if (source.Width is not > 0 || source.Height is not > 0) throw new IOException("Missing video dimensions.");
        // With height 0 the source keeps its native size; the Min(1, …) prevents upscaling.
        // Example: a 1920x1080 source at height 540 gives scale min(960/1920, 540/1080) = 0.5, so
        // the output is 960x540. Both sides are rounded down to even numbers and are at least 2.
        var scale = height == 0
            ? 1
            : Math.Min(1, Math.Min(height * 16d / 9 / source.Width!.Value, (double)height / source.Height!.Value));
        Width = height == 0 ? source.Width!.Value : Math.Max(2, (int)(source.Width.Value * scale / 2) * 2);
        Height = height == 0 ? source.Height!.Value : Math.Max(2, (int)(source.Height.Value * scale / 2) * 2);
        Fps = Math.Clamp(source.FrameRate ?? 30, 1, 240);
    }

    internal void Seek(double position)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        session?.Dispose();
        // The position is clamped to at most one frame before the end, for example Duration − 0.04
        // at 25 fps, so decoding still starts on a frame.
        StartPosition = PausedFrameCache.SourceTime(source, Math.Clamp(position, 0, Math.Max(0, Duration - 1 / Fps)));
        var next = new Session(); session = next;
        // Finished decoder tasks are dropped so the list only keeps tasks that Dispose still has
        // to wait for.
        decoders.RemoveAll(task => task.IsCompleted);
        decoders.Add(Produce(next, StartPosition));
    }

    /// <summary>
    /// Throws a null reference if Seek has not been called yet.
    /// </summary>
    internal Task ReadyAsync(CancellationToken token) => session!.Ready.Task.WaitAsync(token);

    /// <summary>
    /// A missing Color or unknown format makes the check fail, which sends the preview to CPU
    /// decoding.
    /// </summary>
    internal static bool CanUseGpu(MediaAsset source) => source.Width >= 144 && source.Height >= 144 &&
        source.VideoCodec is "h264" or "hevc" or "av1" or "vp9" &&
        source.Color?.PixelFormat is "yuv420p" or "nv12" or "yuv420p10le" or "p010le" or "yuv420p12le" or "p016le";

    internal string[] Arguments(double position, bool gpu, bool nativeTiming = false)
    {
        // Uses the invariant culture so ffmpeg always gets a dot as decimal separator, with at
        // most eight decimals.
        static string N(double n) => n.ToString("0.########", CultureInfo.InvariantCulture);
        // HDR tone mapping is a serial per-pixel pass; give it more of the machine so it keeps
        // up with the Play button. SDR keeps the small footprint the preview always had.
        var filterThreads = source.Color?.IsHdr == true
            ? Math.Clamp(Environment.ProcessorCount / 2, 2, 8).ToString(CultureInfo.InvariantCulture)
            : "2";
        var arguments = new List<string> { "-hide_banner", "-loglevel", nativeTiming ? "info" : "error", "-nostdin", "-threads", "2", "-filter_threads", filterThreads };
        // Keep CUDA frames on the GPU instead of downloading them and uploading again.
        if (gpu) arguments.AddRange(["-hwaccel", "cuda", "-hwaccel_output_format", "cuda"]);
        // Putting -ss before -i makes ffmpeg seek in the input rather than decode and discard up
        // to the position.
        arguments.AddRange(["-ss", N(position), "-i", source.FilePath, "-map", "0:v:0", "-an", "-sn", "-dn"]);
        string chain = VideoColorConversion.PreviewToSdr(source.Color, $"scale={Width}:{Height}", gpu) + ",";
        chain += $"scale={Width}:{Height},format=bgra" +
            (nativeTiming ? ",showinfo=checksum=0" : ",fps=" + N(Fps) + ",setpts=PTS-STARTPTS");
        if (nativeTiming) arguments.AddRange(["-fps_mode", "passthrough"]);
        arguments.AddRange([
            "-vf", chain, "-c:v", "rawvideo", "-threads", "1", "-pix_fmt", "bgra",
            "-f", "rawvideo", "pipe:1"
        ]);
        return [.. arguments];
    }

    private async Task Produce(Session state, double position)
    {
        await Task.Run(async () =>
        {
            var token = state.Cancel.Token;
            long produced = 0;
            try
            {
                // A forceGpu value overrides the availability probe, but it never enables the GPU
                // for a source that fails CanUseGpu.
                bool gpu = CanUseGpu(source) && (forceGpu ?? (await PreviewVideoEncoding.Availability(token)).Available);
                if (!gpu) state.FallbackReason = CanUseGpu(source) ? "NVIDIA-Decodierung nicht verfügbar / NVIDIA decoding unavailable" : "Quellformat benötigt CPU-Decodierung / Source format needs CPU decoding";
                while (true)
                {
                    state.UsesGpu = gpu;
                    try
                    {
                        await Run(gpu);
                        break;
                    }
                    catch (IOException ex) when (gpu)
                    {
                        token.ThrowIfCancellationRequested();
                        // A driver/device refusal can surface before the first frame.
                        state.FallbackReason = ex.Message;
                        gpu = false;
                    }
                }
                // Ready is also set here when the stream ends without any frame, so waiters do not
                // hang.
                state.Ready.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                state.Ready.TrySetCanceled(token);
            }
            catch (Exception ex)
            {
                state.Error = ex;
                state.Ready.TrySetException(ex);
            }
            finally
            {
                // Completing the collection ends the waiting in Ended and in Advance. Draining on
                // cancellation returns frames that were added after the session's own Dispose had
                // drained.
                state.Frames.CompleteAdding();
                if (token.IsCancellationRequested) state.Drain();
                _ = state.Ready.Task.Exception; // observe any fault; UI waits use ReadyAsync.
            }

            async Task Run(bool gpu)
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(MediaTools.Find("ffmpeg")) {
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                try
                {
                    foreach (var argument in Arguments(position + produced / Fps, gpu))
                        process.StartInfo.ArgumentList.Add(argument);
                    token.ThrowIfCancellationRequested();
                    process.Start();
                    Interlocked.Increment(ref decoderStarts);
                    // stderr is read at the same time so that a full error pipe cannot block
                    // ffmpeg while stdout is being read.
                    var errors = process.StandardError.ReadToEndAsync();
                    // Stopping the process on cancellation ends a pending read.
                    using var stop = token.Register(() => PreviewProcess.TryStop(process));
                    try
                    {
                        // Four bytes per BGRA pixel. checked turns an overflowing size into an
                        // exception instead of a wrong buffer length.
                        int frameBytes = checked(Width * Height * 4);
                        while (true)
                        {
                            // Rent can return a larger array; only the first frameBytes bytes are
                            // filled and used.
                            var buffer = ArrayPool<byte>.Shared.Rent(frameBytes);
                            try
                            {
                                int offset = 0;
                                while (offset < frameBytes)
                                {
                                    var count = await process.StandardOutput.BaseStream.ReadAsync(buffer.AsMemory(offset, frameBytes - offset), token);
                                    if (count == 0) break;
                                    offset += count;
                                }
                                // Zero bytes at a frame boundary means a normal end of stream; a
                                // partial frame is an error, which can trigger the CPU fallback.
                                if (offset == 0) break;
                                if (offset != frameBytes) throw new IOException("Incomplete video preview frame.");
                                state.Frames.Add(new Frame(buffer, produced++), token);
                                // Ownership moves to the queue, so the finally block must not
                                // return this array to the pool.
                                buffer = null;
                                state.Ready.TrySetResult();
                            }
                            finally
                            {
                                if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
                            }
                        }
                        await process.WaitForExitAsync(token);
                        var error = await errors;
                        if (process.ExitCode != 0) throw new IOException("Video preview: " + error);
                    }
                    finally
                    {
                        await PreviewProcess.FinishAsync(process);
                        await errors;
                    }
                }
                finally { process.Dispose(); }
            }
        }, CancellationToken.None).ConfigureAwait(false);
    }

    internal Frame? Advance(double sourceElapsed)
    {
        var active = session;
        if (active is null) return null;
        if (active.Error is { } error)
            throw new IOException("Video preview stopped: " + error.Message, error);
        Frame? selected = null;
        // Takes every frame whose time has arrived, returns all but the newest to the pool, and
        // keeps the first future frame in Pending. Example at 25 fps with sourceElapsed 0.1:
        // frames 0, 1 and 2 (0, 0.04, 0.08 s) are due, so 2 is returned and frame 3 (0.12 s)
        // waits. The 0.00001 tolerance absorbs rounding in the division.
        while ((active.Pending is not null || active.Frames.TryTake(out active.Pending))
               && active.Pending.Index / Fps <= sourceElapsed + 0.00001)
        {
            if (selected is not null) Return(selected);
            selected = active.Pending;
            active.Pending = null;
            active.Presented = selected.Index;
        }
        return selected;
    }

    internal static void Return(Frame frame) => ArrayPool<byte>.Shared.Return(frame.Pixels);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        session?.Dispose();
        // Blocks until every decoder task has finished, so no process or pooled buffer outlives
        // the preview.
        Task.WhenAll(decoders).GetAwaiter().GetResult();
        decoders.Clear();
    }
}
