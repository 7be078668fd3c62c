/*
 * Records for video export settings, a prepared export command with its filter, duration and frame
 * rate, and a frame window convertible to seconds.
 */
namespace DalraTra.Core;

public sealed record VideoExportOptions(
    int FramesPerSecond = 30,
    int Quality = 20,
    bool EmbedSubtitles = true,
    VideoEncoder Encoder = VideoEncoder.H264,
    EncodingSpeed Speed = EncodingSpeed.Balanced,
    SubtitleOutput Subtitles = SubtitleOutput.None,
    VttExportProfile? VttPositioning = null,
    VideoAspectRatio AspectRatio = VideoAspectRatio.Auto,
    int Resolution = 1080,
    ExportColorMode ColorMode = ExportColorMode.Sdr,
    int HdrBitDepth = 10,
    VideoScalingFilter ScalingFilter = VideoScalingFilter.Bicubic,
    bool AiUpscale = false,
    uint AiQuality = 18,
    float AiStrength = 0.5f)
{
    /// <summary>
    /// Skipped by JSON serialization and settable only within this assembly.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool MeasureHdrLightAfterEncoding { get; init; }
}

public sealed record ExportPlan(string[] Arguments, string Filter, double Duration, int FramesPerSecond = 30);

public sealed record ExportWindow(long StartFrame, long FrameCount)
{
    /// <summary>
    /// Frames become seconds by division; StartFrame 90 at 30 fps gives 3.0.
    /// </summary>
    public double Start(int fps) => (double)StartFrame / fps;
    /// <summary>
    /// Counts to the frame just past the window; StartFrame 90, FrameCount 60 at 30 fps gives 5.0.
    /// </summary>
    public double End(int fps) => (double)(StartFrame + FrameCount) / fps;
}
