/*
 * Checks once per ingest path whether FFmpeg carries an above-SDR linear value through the HDR
 * capture filter chain, and throws before recording when it cannot. Each probe starts on first
 * request and its Task is cached for the process lifetime, so concurrent callers share one FFmpeg
 * run and a false result stays false. The probe writes a synthetic 16x16 half-float frame to
 * stdin, reads float planes back and checks the first value.
 */
namespace DalraTra.Core;

using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;

/// <summary>Proves HDR ingest support before exposing an irreversible recording choice.</summary>
public static class CaptureHdrSupport
{
    /// <summary>
    /// Lazy creates each probe at most once; the cached Task, including a false result, is reused
    /// by later calls.
    /// </summary>
    private static readonly Lazy<Task<bool>> supported = new(() => ProbeAsync(false));
    private static readonly Lazy<Task<bool>> directSupported = new(() => ProbeAsync(true));

    /// <summary>Awaits the cached probe for the requested ingest path before starting FFmpeg.</summary>
    public static async Task EnsureAsync(CancellationToken token, bool directPq = false)
    {
        // WaitAsync lets the token cancel only this wait; the shared probe keeps running for other
        // callers.
        if (!await (directPq ? directSupported : supported).Value.WaitAsync(token).ConfigureAwait(false))
        {
            throw new InvalidDataException("HDR-Aufnahme wird von dieser Grafikkarte bzw. diesem Treiber nicht unterstützt. Windows-HDR ausschalten und SDR wählen / HDR recording is unavailable with this graphics card or driver. Turn off Windows HDR and choose SDR.");
        }
    }

    private static async Task<bool> ProbeAsync(bool directPq)
    {
        // Limits the whole probe to 20 seconds; a timeout surfaces as OperationCanceledException
        // and yields false.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(MediaTools.Find("ffmpeg"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        // The direct path converts the encoder pixels back to linear BT.709 float, so both paths
        // end in gbrpf32le.
        var types = directPq
            ? $"{VideoColorConversion.CaptureEncoderPixels},zscale=t=linear:npl=80:p=bt709:m=gbr:r=full,format=gbrpf32le"
            : VideoColorConversion.CapturePixels;
        foreach (var argument in new[]
        {
            "-v", "error",
            "-f", "rawvideo", "-pixel_format", "rgbaf16le", "-video_size", "16x16",
            "-color_primaries", "bt709", "-color_trc", "linear", "-colorspace", "rgb", "-color_range", "pc",
            "-i", "pipe:0",
            "-vf", types, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gbrpf32le", "pipe:1",
        })
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        // Records whether Start succeeded, so the finally block skips HasExited for a process that
        // never launched.
        bool started = false;
        try
        {
            try
            {
                process.Start();
                started = true;
                var error = process.StandardError.ReadToEndAsync(cts.Token);
                using var output = new MemoryStream();
                var copy = process.StandardOutput.BaseStream.CopyToAsync(output, cts.Token);
                // 16x16 pixels of four half-floats: 2048 bytes, 128 per row, 8 per pixel, 2 per
                // channel.
                var patch = new byte[16 * 16 * 8];
                for (var y = 0; y < 16; y++)
                {
                    for (var x = 0; x < 16; x++)
                    {
                        for (var channel = 0; channel < 4; channel++)
                        {
                            // Colour channels are 4.0, above SDR white at 1.0, and alpha is 1.0; a
                            // chain that clips to SDR cannot return 4.0.
                            BinaryPrimitives.WriteUInt16LittleEndian(patch.AsSpan(y * 128 + x * 8 + channel * 2), BitConverter.HalfToUInt16Bits(channel < 3 ? (Half)4.0f : (Half)1.0f));
                        }
                    }
                }
                await process.StandardInput.BaseStream.WriteAsync(patch, cts.Token).ConfigureAwait(false);
                // Closing stdin ends the input, so FFmpeg finishes its single frame and exits.
                process.StandardInput.Close();
                await Task.WhenAll(copy, error, process.WaitForExitAsync(cts.Token)).ConfigureAwait(false);
                // Success needs exit code 0, exactly 3072 bytes (three float32 planes of 256
                // samples) and a first sample within 0.08 of 4.0.
                return process.ExitCode == 0
                    && output.Length == 16 * 16 * 12
                    && Math.Abs(BitConverter.ToSingle(output.ToArray().AsSpan(0, 4)) - 4.0f) < 0.08f;
            }
            catch (Exception ex) when (ex is IOException or Win32Exception or OperationCanceledException or InvalidOperationException)
            {
                return false;
            }
        }
        finally
        {
            // Cancelling the timeout token is only a request; ffmpeg.exe must
            // not outlive the probe.
            if (started && !process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
        }
    }
}
