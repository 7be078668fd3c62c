/*
 * Records audio from a Windows Core Audio endpoint or from one process's audio on a dedicated
 * long-running worker. Render devices are captured in loopback, microphones directly. Captured
 * packets are placed on a shared capture clock and written to a timed wave file, or, with no path,
 * only measured for a level meter. The start methods construct the capture and then wait up to 10
 * seconds for the worker to signal that the client has started. They dispose the capture if that
 * wait fails. StopAsync signals the worker, which drains the remaining packets and finishes the
 * file at the requested time. Peak, packet time and signal time are shared between threads through
 * volatile reads and writes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DalraTra.Core;
using System.Threading;

namespace DalraTra.App;

internal sealed record CaptureAudioOutput(string Name, string Id);

internal sealed class SystemAudioCapture : IAsyncDisposable
{
    /// <summary>
    /// The worker polls this event with a 10 ms timeout, so it also sets the drain interval.
    /// </summary>
    readonly ManualResetEventSlim stop = new(false);
    /// <summary>
    /// Asynchronous continuations keep awaiting callers from running on the worker thread inside
    /// TrySetResult.
    /// </summary>
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Task worker;
    readonly CaptureClock clock;
    /// <summary>
    /// stopAt is written by StopAsync before the event is set. The other three fields hold a level
    /// and clock.Elapsed seconds written by the worker.
    /// </summary>
    double stopAt, peak, lastPacket, lastSignal;
    public volatile bool Muted;
    readonly bool microphone;
    readonly ProcessAudioTarget? processTarget;
    Task? stopping;
    public bool HasExited => worker.IsCompleted;
    internal bool DeviceInvalidated => worker.IsFaulted && IsDeviceInvalidated(worker.Exception);
    /// <summary>
    /// Searches aggregate inner exceptions and the InnerException chain recursively for this one
    /// HRESULT.
    /// </summary>
    internal static bool IsDeviceInvalidated(Exception? error) => error switch
    {
        null => false,
        { HResult: unchecked((int)0x88890004) } => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(IsDeviceInvalidated),
        _ => IsDeviceInvalidated(error.InnerException)
    };
    public double Peak => Volatile.Read(ref peak);
    /// <summary>
    /// A warning appears only when capture is unmuted, the clock has passed 10 s and no packet has
    /// peaked above 0.0001 in the last 10 s.
    /// </summary>
    public string? SignalWarning => !Muted && clock.Elapsed > 10 && clock.Elapsed - Volatile.Read(ref lastSignal) > 10
        ? UiStrings.T("Kein hörbares Signal seit 10 Sekunden. Gerät, Windows-Stummschaltung und Eingangspegel prüfen.", "No audible signal for 10 seconds. Check device, Windows mute and input level.")
        : null;

    /// <summary>
    /// Scans each sample value of every channel. 32-bit float is read directly, and 32-, 24- and
    /// 16-bit integers are scaled to ±1. Other sample widths count as 0. The 24-bit case
    /// sign-extends by shifting left then right by 8, so bytes 00 00 80 give −8388608, which is
    /// −1.0. Non-finite values are skipped, and the result is capped at 1.
    /// </summary>
    internal static double SamplePeak(ReadOnlySpan<byte> data, WaveFormat format)
    {
        double peak = 0;
        var bytes = format.BitsPerSample / 8;
        for (var i = 0; bytes > 0 && i + bytes <= data.Length; i += bytes)
        {
            var amplitude = format.Encoding == WaveFormatEncoding.IeeeFloat && bytes == 4
                ? BitConverter.ToSingle(data.Slice(i, 4))
                : bytes switch
                {
                    4 => BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i, 4)) / 2147483648.0,
                    3 => ((data[i] | data[i + 1] << 8 | data[i + 2] << 16) << 8 >> 8) / 8388608.0,
                    2 => BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i, 2)) / 32768.0,
                    _ => 0
                };
            if (double.IsFinite(amplitude))
                peak = Math.Max(peak, Math.Abs(amplitude));
        }
        return Math.Min(1, peak);
    }

    public static CaptureAudioOutput[] Outputs(bool microphone = false)
    {
        using var enumerator = new MMDeviceEnumerator();
        // Each endpoint is disposed as soon as its name and ID are copied.
        return enumerator.EnumerateAudioEndPoints(microphone ? DataFlow.Capture : DataFlow.Render, DeviceState.Active)
            .Select(device => { using (device) return new CaptureAudioOutput(device.FriendlyName, device.ID); })
            .ToArray();
    }

    internal static byte[] WaveHeader(WaveFormat nativeFormat)
    {
        // Extensible formats are reduced to their plain PCM or float form. A changed block
        // alignment is rejected because it would misframe the written samples.
        var standardFormat = nativeFormat.AsStandardWaveFormat();
        if (standardFormat.Encoding is not (WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat) ||
            standardFormat.BlockAlign != nativeFormat.BlockAlign)
            throw new IOException(UiStrings.T("Das PC-Tonformat wird nicht unterstützt.", "This system audio format is not supported."));
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
            standardFormat.Serialize(writer);
        // NAudio's Serialize writes a four-byte length first; that field is dropped.
        return memory.ToArray()[4..];
    }

    SystemAudioCapture(string device, string path, CaptureClock clock, bool microphone, bool muted, ProcessAudioTarget? processTarget = null)
    {
        this.clock = clock;
        this.microphone = microphone;
        Muted = muted;
        this.processTarget = processTarget;
        // LongRunning gives Record its own thread, since it blocks in a polling loop until
        // stopped.
        worker = Task.Factory.StartNew(() => Record(device, path), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    internal static async Task<SystemAudioCapture> StartProcessAsync(ProcessAudioTarget target, string path, CaptureClock clock, CancellationToken token, bool muted = false)
    {
        token.ThrowIfCancellationRequested();
        var capture = new SystemAudioCapture("", path, clock, false, muted, target);
        try
        {
            // A timeout, a cancellation or a Record failure ends the wait. Disposal then stops the
            // worker, and its own errors are discarded so the original exception is rethrown.
            await capture.ready.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            return capture;
        }
        catch
        {
            try { await capture.DisposeAsync(); } catch { }
            throw;
        }
    }

    public static async Task<SystemAudioCapture> StartAsync(string device, string path, CaptureClock clock, CancellationToken token, bool microphone = false, bool muted = false)
    {
        token.ThrowIfCancellationRequested();
        var capture = new SystemAudioCapture(device, path, clock, microphone, muted);
        try
        {
            await capture.ready.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            return capture;
        }
        catch
        {
            try { await capture.DisposeAsync(); } catch { }
            throw;
        }
    }

    internal static CaptureAudioOutput? DefaultDevice(bool microphone = false)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(microphone ? DataFlow.Capture : DataFlow.Render, Role.Multimedia);
            return new(device.FriendlyName, device.ID);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    internal static async Task<SystemAudioCapture> MeterAsync(string device, bool microphone, CancellationToken token)
    {
        // A null path means no file is written, and a fresh clock keeps the meter independent of
        // any recording.
        var meter = new SystemAudioCapture(device, null!, new(), microphone, false);
        try
        {
            await meter.ready.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            return meter;
        }
        catch
        {
            try { await meter.DisposeAsync(); } catch { }
            throw;
        }
    }

    void Record(string deviceId, string path)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = processTarget is null ? enumerator.GetDevice(deviceId) : null;
            using var client = processTarget is null ? device!.AudioClient : ProcessAudioActivation.Open(processTarget);
            // Process capture uses a fixed 48 kHz, 16-bit stereo format with automatic PCM
            // conversion; device capture uses the mix format.
            var format = processTarget is null ? client.MixFormat : new(48000, 16, 2);
            var standardFormat = format.AsStandardWaveFormat();
            using var output = path is null ? null : new TimedCaptureWave(path, WaveHeader(format), format.SampleRate, format.BlockAlign);
            var packetClock = new CapturePacketClock(format.SampleRate);
            using var processEvent = new AutoResetEvent(false);
            var captureFlags = microphone ? AudioClientStreamFlags.None : AudioClientStreamFlags.Loopback;
            if (processTarget is not null)
                captureFlags |= AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm;
            // Device capture asks for a 1,000,000 × 100 ns buffer (100 ms); process capture is
            // event-driven with a zero duration.
            client.Initialize(AudioClientShareMode.Shared, captureFlags, processTarget is null ? 1_000_000 : 0, 0, format, Guid.Empty);
            if (processTarget is not null)
                client.SetEventHandle(processEvent.SafeWaitHandle.DangerousGetHandle());
            var packets = client.AudioCaptureClient;
            var buffer = new byte[Math.Max(4096, client.BufferSize * format.BlockAlign)];
            client.Start();
            // Ready is signalled only after Start succeeds, so the start methods return a running
            // client.
            ready.TrySetResult();
            try
            {
                while (!stop.Wait(10))
                {
                    Drain();
                    // No packet for 0.3 s drops the meter to zero instead of holding the last
                    // level.
                    if (clock.Elapsed - Volatile.Read(ref lastPacket) > 0.3)
                        Volatile.Write(ref peak, 0);
                    // The pad time trails the clock by 0.2 s and is never negative.
                    output?.PadTo(Math.Max(0, clock.Elapsed - 0.2));
                }
                // A final drain after the stop signal collects packets captured before Finish
                // receives stopAt.
                Drain();
                output?.Finish(stopAt);
            }
            finally
            {
                client.Stop();
            }

            void Drain()
            {
                var maxPeak = 0.0;
                var packetSeen = false;
                while (packets.GetNextPacketSize() > 0)
                {
                    var data = packets.GetBuffer(out var frames, out var flags,
                        out var devicePosition, out var qpcPosition);
                    try
                    {
                        // The checked multiply throws on overflow rather than copying a wrapped
                        // byte count; the buffer grows when a packet is larger.
                        var byteCount = checked(frames * format.BlockAlign);
                        if (buffer.Length < byteCount)
                            buffer = new byte[byteCount];
                        // Muted or silent packets become zeros but are still timed and written, so
                        // the file timeline keeps advancing.
                        if (Muted || flags.HasFlag(AudioClientBufferFlags.Silent))
                            Array.Clear(buffer, 0, byteCount);
                        else
                            System.Runtime.InteropServices.Marshal.Copy(data, buffer, 0, byteCount);
                        var packetPeak = SamplePeak(buffer.AsSpan(0, byteCount), standardFormat);
                        maxPeak = Math.Max(maxPeak, packetPeak);
                        packetSeen = true;
                        Volatile.Write(ref lastPacket, clock.Elapsed);
                        if (packetPeak > 0.0001)
                            Volatile.Write(ref lastSignal, clock.Elapsed);
                        // The QPC position is in 100 ns units. It is accepted if the driver
                        // flagged no error and it falls between 1 s before and 0.5 s after the
                        // clock. Otherwise the packet start is estimated as now minus its
                        // duration; for example, 480 frames at 48 kHz start 0.01 s before Elapsed.
                        var packetSeconds = (double)qpcPosition / 10_000_000 - clock.QpcSeconds;
                        var usableQpc = !flags.HasFlag(AudioClientBufferFlags.TimestampError) &&
                            double.IsFinite(packetSeconds) && packetSeconds >= -1 &&
                            packetSeconds <= clock.Elapsed + 0.5;
                        if (!usableQpc)
                            packetSeconds = clock.Elapsed - (double)frames / format.SampleRate;
                        var start = packetClock.Place(packetSeconds, frames,
                            usableQpc && devicePosition >= 0 ? devicePosition : null,
                            flags.HasFlag(AudioClientBufferFlags.DataDiscontinuity));
                        output?.AppendFrames(start, buffer.AsSpan(0, byteCount));
                    }
                    finally { packets.ReleaseBuffer(frames); }
                }
                // With no packet in this drain, the previous peak stays until the 0.3 s rule
                // clears it.
                if (packetSeen)
                    Volatile.Write(ref peak, maxPeak);
            }
        }
        catch (Exception error)
        {
            var publicError = new IOException(
                UiStrings.T("Audioquelle konnte nicht aufgenommen werden: ", "Could not record audio source: ") + error.Message,
                error);
            // Failing ready lets a pending start wait fail. After start it does nothing, and the
            // fault surfaces through the worker task.
            ready.TrySetException(publicError);
            throw publicError;
        }
    }

    public Task StopAsync(double? duration = null)
    {
        // Repeated calls return the same task and keep the first stop time.
        if (stopping is not null)
            return stopping;
        stopAt = duration ?? clock.Elapsed;
        stop.Set();
        return stopping = worker;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Awaiting the worker rethrows its fault, and the stop event is disposed afterwards
            // either way.
            await StopAsync();
        }
        finally
        {
            stop.Dispose();
        }
    }
}
