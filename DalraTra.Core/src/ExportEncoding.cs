using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DalraTra.Core;

/// <summary>FFmpeg encoder names and settings for the export encoders.</summary>
public static class ExportEncoding
{
    public static string Name(VideoEncoder encoder) => encoder switch
    {
        VideoEncoder.H264 => "libx264",
        VideoEncoder.H265 => "libx265",
        VideoEncoder.H264Nvidia => "h264_nvenc",
        VideoEncoder.H265Nvidia => "hevc_nvenc",
        VideoEncoder.Av1Nvidia => "av1_nvenc",
        _ => throw new ArgumentOutOfRangeException(nameof(encoder))
    };

    public static bool IsNvidia(VideoEncoder encoder) =>
        encoder is VideoEncoder.H264Nvidia or VideoEncoder.H265Nvidia or VideoEncoder.Av1Nvidia;

    /// <summary>
    /// Highest CRF (x264, x265) or CQ (NVENC) value the encoder accepts; AV1 NVENC runs to 63,
    /// every other encoder to 51.
    /// </summary>
    public static int MaximumQualityValue(VideoEncoder encoder) => encoder == VideoEncoder.Av1Nvidia ? 63 : 51;

    /// <summary>
    /// Quality value for a preset index: 0 very high, 1 high, 2 balanced, 3 compact; any other
    /// index (the custom entry) gets the balanced value. x265 and NVENC HEVC sit about five steps
    /// above x264 for a similar picture, AV1 on its wider scale higher still.
    /// </summary>
    public static int SuggestedQuality(VideoEncoder encoder, int preset)
    {
        int[] values = encoder switch
        {
            VideoEncoder.H264 => [16, 18, 20, 24],
            VideoEncoder.H264Nvidia => [18, 20, 23, 27],
            VideoEncoder.H265 => [20, 23, 25, 29],
            VideoEncoder.H265Nvidia => [21, 24, 27, 31],
            VideoEncoder.Av1Nvidia => [24, 28, 32, 38],
            _ => throw new ArgumentOutOfRangeException(nameof(encoder))
        };
        return values[preset is >= 0 and <= 3 ? preset : 2];
    }

    /// <summary>
    /// Encodes three small black frames to a null output with the export's codec and pixel format
    /// (10 or 12 bit for HDR, yuv420p otherwise). The encoder counts as available when FFmpeg exits
    /// cleanly within 20 seconds; otherwise Detail holds the end of FFmpeg's error output or why
    /// it could not run. Only the caller's token throws; a hung driver just reads as unavailable.
    /// </summary>
    public static async Task<EncoderAvailability> ProbeAsync(string executable, VideoEncoder encoder, CancellationToken token, bool hdr, int bits)
    {
        string format = !hdr ? "yuv420p" : IsNvidia(encoder) ? "p010le" : $"yuv420p{bits}le";
        string[] arguments = ["-hide_banner", "-nostdin", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=256x256:r=30",
            "-frames:v", "3", "-c:v", Name(encoder), "-pix_fmt", format, "-f", "null", "-"];
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(20));
        using var process = new Process { StartInfo = ExportProcessArguments.Prepare(executable, arguments) };
        try
        {
            process.Start();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new(encoder, false, error.Message);
        }
        var errors = new StringBuilder();
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(limit.Token);
            string? line;
            while ((line = await process.StandardError.ReadLineAsync(limit.Token)) is not null)
            {
                errors.AppendLine(line);
                // Only the last 4,000 characters are kept for the detail text.
                if (errors.Length > 4_000) errors.Remove(0, errors.Length - 4_000);
            }
            await output;
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new(encoder, false, "FFmpeg did not finish the encoder check within 20 seconds.");
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
        }
        return process.ExitCode == 0
            ? new(encoder, true, "")
            : new(encoder, false, errors.Length > 0 ? errors.ToString().Trim() : $"FFmpeg exit code {process.ExitCode}.");
    }

    /// <summary>
    /// Codec, speed preset and constant quality (CRF for x264/x265, CQ for NVENC; lower is better)
    /// plus the pixel format, which always comes last so GPU pipelines can replace the value after
    /// the last -pix_fmt.
    /// </summary>
    public static IEnumerable<string> Arguments(VideoExportOptions options)
    {
        var nvidia = IsNvidia(options.Encoder);
        var quality = options.Quality.ToString(CultureInfo.InvariantCulture);
        List<string> arguments = ["-c:v", Name(options.Encoder)];
        if (nvidia)
            arguments.AddRange(["-preset", options.Speed switch { EncodingSpeed.Fast => "p3", EncodingSpeed.Thorough => "p7", _ => "p5" },
                "-tune", "hq", "-rc", "vbr", "-cq", quality, "-b:v", "0"]);
        else
            arguments.AddRange(["-preset", options.Speed switch { EncodingSpeed.Fast => "veryfast", EncodingSpeed.Thorough => "slow", _ => "medium" },
                "-crf", quality]);
        // Apple players only take H.265 in MP4 under the hvc1 tag.
        if (options.Encoder is VideoEncoder.H265 or VideoEncoder.H265Nvidia) arguments.AddRange(["-tag:v", "hvc1"]);
        var hdr = options.ColorMode == ExportColorMode.Hdr;
        arguments.AddRange(["-pix_fmt", !hdr ? "yuv420p" : nvidia ? "p010le" : $"yuv420p{options.HdrBitDepth}le"]);
        return arguments;
    }
}
