namespace DalraTra.Core;

using System.ComponentModel;
using System.Diagnostics;
using System.Text;

public sealed partial class CapturePreviewStream
{
    /// <summary>
    /// Runs one worker's decoders until it is stopped. The GPU decoder is tried first when the
    /// recorder uses NVIDIA and the GPU path has not failed before; a GPU decoder that ends on its
    /// own marks the GPU path failed and the same packet queue continues on the CPU, which the
    /// resent stream headers make possible mid-stream. A CPU decoder that ends on its own ends the
    /// worker with the same one-second back-off as an overflow.
    /// </summary>
    private async Task Run(Decoder worker)
    {
        var token = worker.Stop.Token;
        while (!token.IsCancellationRequested)
        {
            bool gpu;
            lock (gate)
            {
                gpu = options.Nvidia && !gpuFailed;
            }
            var diagnostic = new StringBuilder();
            if (!await Decode(worker, gpu, diagnostic, token).ConfigureAwait(false))
            {
                return;
            }
            lock (gate)
            {
                if (gpu)
                {
                    gpuFailed = true;
                    fallbackReason = "GPU-Vorschau fehlgeschlagen, CPU-Vorschau aktiv / GPU preview failed, using the CPU preview: " + Last(diagnostic);
                    continue;
                }
                if (current == worker)
                {
                    StopCurrent();
                    retryAt = Environment.TickCount64 + 1000;
                    Volatile.Write(ref frame, null);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Runs one ffmpeg decoder and returns true when it ended on its own (failed or missing)
    /// rather than being stopped. A stop kills the process at once; otherwise stdin closes when the
    /// packet queue completes, so ffmpeg flushes its last frames.
    /// </summary>
    private async Task<bool> Decode(Decoder worker, bool gpu, StringBuilder diagnostic, CancellationToken token)
    {
        using var process = new Process();
        try
        {
            process.StartInfo = CaptureSession.StartInfo();
            foreach (var argument in arguments(options, gpu))
            {
                process.StartInfo.ArgumentList.Add(argument);
            }
            process.Start();
        }
        catch (Exception error) when (error is IOException or Win32Exception)
        {
            diagnostic.Append(error.Message);
            return true;
        }
        Interlocked.Increment(ref starts);
        Interlocked.Increment(ref active);
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(token);
        var errors = DrainErrors(process.StandardError, diagnostic, token);
        var frames = ReadFrames(process, worker, gpu, token);
        var packets = Feed();
        try
        {
            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        var seconds = CpuTime(process);
        if (!process.HasExited)
        {
            process.Kill(true);
            await process.WaitForExitAsync().ConfigureAwait(false);
        }
        // The packet loop may still wait for packets no decoder will take.
        ended.Cancel();
        try
        {
            await Task.WhenAll(packets, frames, errors).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        lock (gate)
        {
            cpuSeconds += Math.Max(seconds, CpuTime(process));
        }
        Interlocked.Decrement(ref active);
        return !token.IsCancellationRequested;

        async Task Feed()
        {
            await WritePackets(process, worker, ended.Token).ConfigureAwait(false);
            process.StandardInput.Close();
        }
    }

    /// <summary>Off Windows an exited process reports no processor time, which counts as zero.</summary>
    private static double CpuTime(Process process)
    {
        try
        {
            return process.TotalProcessorTime.TotalSeconds;
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            return 0;
        }
    }

    private static string Last(StringBuilder diagnostic)
    {
        lock (diagnostic)
        {
            return diagnostic.ToString().Trim().Split('\n').LastOrDefault()?.Trim() ?? "";
        }
    }
}
