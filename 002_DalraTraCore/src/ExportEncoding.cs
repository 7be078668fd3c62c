using System.Globalization;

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
