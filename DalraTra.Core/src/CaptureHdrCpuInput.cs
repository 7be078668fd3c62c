/*
 * Runs a three-stage HDR capture pipeline that feeds an encoder through a named pipe. A
 * long-running thread reads frames, the Run loop converts them on the CPU, and a writer task
 * streams them as clusters after a header. Two input and two output buffers circulate through
 * bounded pools, and single-slot channels hand frames between the stages, so reading, converting
 * and writing overlap with fixed memory. StopAsync sets the stop flag, cancels, waits for Run, and
 * rethrows any failure recorded before the stop as an IOException.
 */
using System.IO.Pipes;
using System.Threading.Channels;

namespace DalraTra.Core;

/// <summary>Livefähige 10-Bit-HDR-Aufnahme mit Farbumrechnung auf der CPU; die Bilder gehen über eine Named Pipe an den Encoder.</summary>
internal sealed class CaptureHdrCpuInput
{
    readonly CancellationTokenSource cancel = new();
    readonly CaptureOptions options;
    readonly CaptureClock clock;
    readonly Func<ScreenCaptureOptions, CaptureClock, ICaptureHdrFrames> factory;
    /// <summary>
    /// A fresh GUID per instance gives every pipe its own name.
    /// </summary>
    readonly string encoderName = $"studio-hdr-encoder-{Guid.NewGuid():N}";
    Task? work;
    Task? stopping;
    /// <summary>
    /// Read without locks by the capture thread and the conversion loop. Volatile makes a StopAsync
    /// call from another thread visible to them.
    /// </summary>
    volatile bool stopRequested;
    Exception? failure;
    int frames;
    double readSeconds, convertSeconds, writeSeconds;

    internal CaptureHdrCpuInput(CaptureOptions options, CaptureClock clock)
    {
        this.options = options;
        this.clock = clock;
        // Fails during construction when no HDR frame source is registered, before the pipe
        // exists.
        factory = CaptureSession.HdrFramesFactory ?? throw new NotSupportedException("CPU-HDR ist in diesem Programmstand nicht verfügbar / CPU HDR is unavailable in this build.");
        // Creating the pipe here means EncoderPath names an existing server before Start. The pipe
        // accepts one client and uses a 4 MiB out buffer.
        encoderPipe = new NamedPipeServerStream(encoderName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 4 * 1024 * 1024);
    }

    internal Metrics Statistics => new(frames, readSeconds, convertSeconds, writeSeconds);
    internal string EncoderPath => @"\\.\pipe\" + encoderName;
    readonly NamedPipeServerStream encoderPipe;

    internal void Start() => work = Task.Run(Run);
    async Task Run()
    {
        Channel<byte[]>? available = null;
        Channel<(byte[] Pixels, double Time)>? ready = null;
        Channel<byte[]>? convertedAvailable = null;
        Channel<(byte[] Pixels, double Time)>? converted = null;
        ScreenCaptureOptions? screen = null;
        Task? readFrames = null, writeFrames = null;
        try
        {
            screen = options.Screen;
            // Das Quellformat und das Ausgabeformat dürfen nicht geteilt werden: während des Farbumrechnens
            // steht bereits ein neues Bild an.
            var pixels = new CaptureHdrCpuPixels(screen.Width, screen.Height);
            // With two input buffers, the capture thread can fill one while the other is still
            // being converted.
            available = Channel.CreateBounded<byte[]>(2);
            var input = new byte[pixels.InputBytes];
            var outputBuffer = new byte[pixels.OutputBytes];
            // Runs one conversion on the zeroed buffers before the encoder connects. Both buffers
            // then go into the pools, so this result is later overwritten.
            pixels.Convert(input, outputBuffer);
            available.Writer.TryWrite(input);
            available.Writer.TryWrite(new byte[pixels.InputBytes]);
            // With capacity 1, the reader blocks as soon as one frame is waiting for conversion.
            ready = Channel.CreateBounded<(byte[], double)>(1);
            convertedAvailable = Channel.CreateBounded<byte[]>(2);
            convertedAvailable.Writer.TryWrite(outputBuffer);
            convertedAvailable.Writer.TryWrite(new byte[pixels.OutputBytes]);
            converted = Channel.CreateBounded<(byte[], double)>(1);
            // Nothing is written before the encoder connects. Cancellation from StopAsync ends
            // this wait.
            await encoderPipe.WaitForConnectionAsync(cancel.Token).ConfigureAwait(false);
            // The header uses the even-padded output size, which matches what Convert writes.
            await encoderPipe.WriteAsync(CaptureFrameStream.Header(pixels.OutputWidth, pixels.OutputHeight, screen.Fps), cancel.Token).ConfigureAwait(false);
            // Runs on a LongRunning thread because both the capture source and the channel reads
            // block synchronously.
            readFrames = Task.Factory.StartNew(() =>
            {
                Exception? final = null;
                try
                {
                    // This local frames is the capture source and shadows the frame counter field.
                    using var frames = factory(screen, clock);
                    while (!stopRequested)
                    {
                        var pixels = available.Reader.ReadAsync(cancel.Token).AsTask().GetAwaiter().GetResult();
                        var start = System.Diagnostics.Stopwatch.GetTimestamp();
                        // A null capture time ends capture normally, and ready is then completed
                        // without an error.
                        var captureTime = frames.Read(pixels, cancel.Token);
                        if (captureTime is null)
                            break;
                        readSeconds += System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalSeconds;
                        ready.Writer.WriteAsync((pixels, captureTime.Value), cancel.Token).AsTask().GetAwaiter().GetResult();
                    }
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Errors that arrive after a stop request, such as cancellation, are dropped,
                    // so a requested stop is not reported as a failure.
                    if (!stopRequested)
                        final = error;
                }
                finally
                {
                    // Completing ready with the error makes the conversion loop's ReadAllAsync
                    // throw it, which routes it into failure.
                    ready.Writer.TryComplete(final);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            writeFrames = Task.Run(async () =>
            {
                try
                {
                    await foreach (var frame in converted.Reader.ReadAllAsync().ConfigureAwait(false))
                    {
                        var start = System.Diagnostics.Stopwatch.GetTimestamp();
                        // CancellationToken.None means cancelling the shared token does not
                        // interrupt a cluster between its prefix and its pixels.
                        await CaptureFrameStream.WriteAsync(encoderPipe, frame.Pixels, frame.Time, CancellationToken.None).ConfigureAwait(false);
                        writeSeconds += System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalSeconds;
                        frames++;
                        // The output buffer goes back to its pool only after its bytes are
                        // written.
                        convertedAvailable.Writer.TryWrite(frame.Pixels);
                    }
                }
                catch
                {
                    // A write failure cancels the shared token so the other stages stop waiting.
                    // Rethrowing lets the awaiting finally block record the failure.
                    cancel.Cancel();
                    throw;
                }
            });
            await foreach (var frame in ready.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (stopRequested)
                    break;
                var output = await convertedAvailable.Reader.ReadAsync(cancel.Token).ConfigureAwait(false);
                var converting = System.Diagnostics.Stopwatch.GetTimestamp();
                pixels.Convert(frame.Pixels, output);
                convertSeconds += System.Diagnostics.Stopwatch.GetElapsedTime(converting).TotalSeconds;
                // The input buffer is free once it has been converted, so the reader can refill it
                // while the output moves on.
                available.Writer.TryWrite(frame.Pixels);
                await converted.Writer.WriteAsync((output, frame.Time), cancel.Token).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!stopRequested)
                failure = error;
        }
        finally
        {
            // Cancelling unblocks the reader, and completing converted ends the writer's loop.
            // Only after both can the tasks be awaited without hanging.
            cancel.Cancel();
            converted?.Writer.TryComplete();
            try
            {
                if (readFrames is not null) await readFrames.ConfigureAwait(false);
                if (writeFrames is not null) await writeFrames.ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                if (!stopRequested)
                    failure = error;
            }
            finally
            {
                // Closing the server end gives the encoder end of stream.
                encoderPipe.Close();
            }
        }
    }

    /// <summary>
    /// Repeated calls share one stop task, so the disposal below runs once.
    /// </summary>
    internal Task StopAsync() => stopping ??= StopCoreAsync();
    async Task StopCoreAsync()
    {
        stopRequested = true;
        cancel.Cancel();
        try
        {
            if (work is not null)
                await work.ConfigureAwait(false);
        }
        finally
        {
            encoderPipe.Dispose();
            cancel.Dispose();
        }
        // Wraps the failure recorded before the stop, keeping it as the inner exception.
        if (failure is not null)
            throw new IOException("CPU-HDR-Aufnahme: " + failure.Message, failure);
    }

    internal sealed record Metrics(int Frames, double ReadSeconds, double ConvertSeconds, double WriteSeconds);
}
