namespace DalraTra.App;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using NAudio.Wave;
using Core;
using static DalraTra.Core.AudioProcessing;

sealed class StreamingAudioPreview(MediaAsset source, PlaybackSettings settings) : IPreviewAudioStream, ISampleProvider, IDisposable
{
    ReadSession? session;
    bool disposed;

    public double StartPosition { get; private set; }
    public double Duration => (source.Duration?.TotalSeconds ?? 7 * 24 * 3600) / settings.Rate;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    /// <summary>
    /// Counts interleaved samples, two per stereo frame, consumed on the current session only.
    /// </summary>
    internal long ReadSamples => session is { } read ? Interlocked.Read(ref read.ReadSamples) : 0;
    internal int BufferedBlocks => session?.Queue.Count ?? 0;

    // The whole stream played out on this read session and not one block was
    // decoded. Interruption by the next Seek is not an absence, so a
    // cancelled session never reports it.
    public bool CompletedWithoutSamples => session is { Cancel.IsCancellationRequested: false } read &&
        Volatile.Read(ref read.CompletedWithoutSamples) != 0;

    public void Seek(double position)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Cancels the old session so its producer and any blocked Read stop; Read and SkipBuffered
        // then use only the new session.
        session?.Dispose();
        // Clamped into 0..Duration; Duration is already in output time, divided by the playback
        // rate.
        StartPosition = Math.Clamp(position, 0, Duration);
        var state = new ReadSession();
        session = state;
        _ = Produce(state, StartPosition);
    }

    // A ready buffer is the precondition of the clock: the published Position
    // then runs no faster than the samples stream genuinely produces.
    public Task ReadyAsync(CancellationToken token) => session!.Ready.Task.WaitAsync(token);
    public void Interrupt() => session?.Dispose();

    // Catch-up without a decoder: only when the whole gap is already
    // decoded on this session, so no process runs; otherwise nothing is
    // skipped.
    public bool SkipBuffered(double seconds)
    {
        var read = session;
        if (read is null || read.Cancel.IsCancellationRequested || seconds < 0) return false;
        // At 48 kHz, 0.5 s is 24000 frames, that is 48000 interleaved samples; checked turns an
        // overflowing gap into an exception.
        var frames = checked((int)Math.Round(seconds * 48000));
        var samples = checked(frames * 2);
        lock (read.Gate)
        {
            // While Read waits for a block outside the gate, nothing is skipped.
            if (read.Waiting) return false;
            var available = (read.Current?.Length ?? 0) - read.Offset + read.Queue.Sum(block => block.Length);
            // All or nothing: a gap longer than the buffered samples skips nothing.
            if (samples > available) return false;
            var remaining = samples;
            while (remaining > 0)
            {
                if (read.Current is null || read.Offset == read.Current.Length)
                {
                    if (!read.Queue.TryTake(out read.Current)) return false; // drained concurrently
                    read.Offset = 0;
                }

                var take = Math.Min(remaining, read.Current.Length - read.Offset);
                read.Offset += take;
                remaining -= take;
            }
            Interlocked.Add(ref read.ReadSamples, samples);
        }
        // Advances by whole frames, so the position stays aligned to the rounded skip.
        StartPosition += frames / 48000.0;
        return true;
    }

    // Off the UI thread so the window never waits for the decoder. The
    // queue is bounded and small, so the playhead published from the read
    // position stays close to what is audible.
    async Task Produce(ReadSession state, double position)
    {
        await Task.Run(async () =>
        {
            var token = state.Cancel.Token;
            using var process = new Process { StartInfo = new(MediaTools.Find("ffmpeg")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            Task<string>? errors = null;
            var started = false;
            try
            {
                foreach (var argument in Arguments(source, settings, position)) process.StartInfo.ArgumentList.Add(argument);
                token.ThrowIfCancellationRequested();
                started = process.Start();
                errors = process.StandardError.ReadToEndAsync();
                // Cancellation stops FFmpeg, which unblocks the pending pipe read.
                using var abort = token.Register(() => PreviewProcess.TryStop(process));
                var blocks = 0;
                while (true)
                {
                    var bytes = new byte[96000]; // 250 ms of stereo float
                    var filled = 0;
                    // The pipe may return short reads; a block is filled up to 96000 bytes or
                    // until end of stream, so only the final block can be shorter.
                    while (filled < bytes.Length)
                    {
                        var read = await process.StandardOutput.BaseStream.ReadAsync(bytes.AsMemory(filled), token);
                        if (read == 0) break;
                        filled += read;
                    }
                    if (filled == 0) break;
                    // 8 bytes are one stereo float frame; a torn frame would mix up channels.
                    if (filled % 8 != 0) throw new IOException("Incomplete preview audio frame.");
                    var block = new float[filled / 4];
                    Buffer.BlockCopy(bytes, 0, block, 0, filled);
                    // Blocks while the queue holds 12 blocks; the token frees it on Seek or
                    // Dispose.
                    state.Queue.Add(block, token);
                    // Ready after 500 ms is buffered, or at the end for shorter streams.
                    if (++blocks == 2) state.Ready.TrySetResult();
                }
                await process.WaitForExitAsync(token);
                var stderr = await errors;
                if (process.ExitCode != 0) throw new IOException("Audio preview: " + stderr);
                // Set only after a clean exit, so a failure or cancellation never reports an empty
                // stream.
                if (blocks == 0) Volatile.Write(ref state.CompletedWithoutSamples, 1);
                state.Ready.TrySetResult();
            }
            catch (OperationCanceledException) { state.Ready.TrySetCanceled(token); }
            catch (Exception exception) { state.Error = exception; state.Ready.TrySetException(exception); }
            finally
            {
                try { if (started) await PreviewProcess.FinishAsync(process); if (errors is not null) await errors; }
                catch (IOException exception)
                {
                    // IO errors caused by stopping a cancelled process are not reported.
                    if (!token.IsCancellationRequested) { state.Error = exception; state.Ready.TrySetException(exception); }
                }
                finally { state.Queue.CompleteAdding(); _ = state.Ready.Task.Exception; } // never leave an unobserved ready fault
            }
        }).ConfigureAwait(false);
    }

    // The delay and reverb tails are decoded before the playhead and trimmed
    // off: a 3 s lead-in plus the delay time plus 0.191 s per unit of room
    // size, so the wet tail is already mixing at the first audible sample.
    internal static string[] Arguments(MediaAsset source, PlaybackSettings settings, double position)
    {
        string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
        // Room size 10 with a 0.5 s delay gives 3 + 0.5 + 1.91 = 5.41 s of lead-in.
        var tail = 3 + (settings.Effects is { Delay: > 0 } effects ? effects.DelaySeconds : 0) + (settings.Effects is { Reverb: > 0 } fx ? fx.RoomSize * 0.191 : 0);
        // Near the start there is less to decode before the playhead: at 2 s the lead-in is only 2
        // s.
        var warm = Math.Min(position, tail);
        var filter = Filter(settings) + ",atrim=start=" + Number(warm) + ",asetpts=PTS-STARTPTS";
        // The input seek is in source time, so it is scaled by the rate; the effect filter runs in
        // output time before the trim.
        return ["-hide_banner", "-loglevel", "error", "-nostdin", "-ss", Number((position - warm) * settings.Rate), "-i", source.FilePath, "-map", "0:a:0", "-vn", "-af", filter, "-ar", "48000", "-ac", "2", "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1"];
    }

    // ISampleProvider: waits for decoded blocks and returns short when the
    // session is cancelled or the stream has ended. The queue holds 12
    // blocks of 250 ms; cancellation also frees a producer blocked on a
    // full queue, so a seek during playback never stalls on Add.
    public int Read(float[] buffer, int offset, int count)
    {
        var state = session;
        if (state is null) return 0;
        var written = 0;
        try
        {
            while (written < count && !state.Cancel.IsCancellationRequested)
            {
                lock (state.Gate)
                {
                    if ((state.Current is null || state.Offset == state.Current.Length) && state.Queue.TryTake(out var next))
                    {
                        state.Current = next;
                        state.Offset = 0;
                    }
                    if (state.Current is not null && state.Offset < state.Current.Length)
                    {
                        var take = Math.Min(count - written, state.Current.Length - state.Offset);
                        for (var index = 0; index < take; index++) buffer[offset + written + index] = state.Current[state.Offset + index];
                        state.Offset += take;
                        written += take;
                        continue;
                    }
                    state.Waiting = true;
                }
                // Returns false once adding is complete and the queue is empty, which ends the
                // stream.
                if (!state.Queue.TryTake(out var block, Timeout.Infinite, state.Cancel.Token)) break;
                lock (state.Gate)
                {
                    state.Current = block;
                    state.Offset = 0;
                    state.Waiting = false;
                }
            }
        }
        catch (OperationCanceledException) { }
        // A producer error surfaces on the audio thread, even after a partial read.
        if (state.Error is { } error) throw new IOException("Audio preview stopped: " + error.Message, error);
        Interlocked.Add(ref state.ReadSamples, written);
        return written;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        session?.Dispose();
    }

    internal static string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    sealed class ReadSession : IDisposable
    {
        internal readonly CancellationTokenSource Cancel = new();
        internal readonly BlockingCollection<float[]> Queue = new(12);
        internal readonly TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly object Gate = new();
        internal bool Waiting;
        internal Exception? Error;
        internal float[]? Current;
        internal int Offset;
        internal long ReadSamples;
        internal int CompletedWithoutSamples;
        public void Dispose() => Cancel.Cancel();
    }
}
