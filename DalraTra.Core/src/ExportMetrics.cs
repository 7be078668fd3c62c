namespace DalraTra.Core;

public static class ExportMetrics
{
    /// <summary>
    /// Frames FFmpeg writes for a -t of this length: every frame that starts before the end, so
    /// 10 s at 30 fps gives 300 and 10.01 s gives 301. The small tolerance absorbs float noise
    /// such as 90/30*30.
    /// </summary>
    public static long Frames(double duration, int fps) =>
        double.IsFinite(duration) && duration > 0 ? (long)Math.Ceiling(duration * fps - 1e-6) : 0;

    /// <summary>
    /// The fraction is clamped to 0..1 and is 0 without a total; without a rate from the encoder
    /// the average over the elapsed time is used.
    /// </summary>
    public static ExportProgress Progress(long frame, long total, double elapsedSeconds, double? fps = null) => new(
        frame, total,
        fps ?? (elapsedSeconds > 0 ? frame / elapsedSeconds : 0),
        total > 0 ? Math.Clamp((double)frame / total, 0, 1) : 0);

    /// <summary>
    /// Seconds left for the frames still to render at the current speed (the five-second window
    /// when known, else the encoder's rate): 0 once every frame is done, null while there is no
    /// total or no rate yet.
    /// </summary>
    public static double? RemainingSeconds(ExportProgress progress)
    {
        if (progress.TotalFrames <= 0) return null;
        if (progress.Frame >= progress.TotalFrames) return 0;
        var rate = progress.Speed?.Current ?? progress.FramesPerSecond;
        return double.IsFinite(rate) && rate > 0 ? (progress.TotalFrames - progress.Frame) / rate : null;
    }

    /// <summary>Whole percent rendered, rounded down so 100 shows only when every frame is done.</summary>
    public static int RenderPercent(ExportProgress progress) =>
        (int)Math.Floor(Math.Clamp(double.IsFinite(progress.Fraction) ? progress.Fraction : 0, 0, 1) * 100);

    /// <summary>
    /// Rough file size range for an export of this length. The video part takes bits per pixel per
    /// frame at each encoder's reference quality (x264 CRF 23: 0.1) and halves them every six
    /// quality steps; the range runs from 0.4 to 2.5 times that, as content decides the real rate.
    /// The 192 kbit/s AAC track is added except for Spotify Canvas, which has no audio.
    /// </summary>
    public static ExportSizeEstimate Estimate(double duration, VideoExportOptions options)
    {
        if (!double.IsFinite(duration) || duration <= 0) return new(0, 0);
        var canvas = options.AspectRatio == VideoAspectRatio.SpotifyCanvas;
        var size = canvas ? SpotifyCanvas.Size : new VideoFrameSize(options.Resolution * 16 / 9, options.Resolution);
        var (reference, bitsPerPixel) = options.Encoder switch
        {
            VideoEncoder.H264 => (23, .10),
            VideoEncoder.H264Nvidia => (23, .12),
            VideoEncoder.H265 => (28, .055),
            VideoEncoder.H265Nvidia => (28, .065),
            VideoEncoder.Av1Nvidia => (32, .05),
            _ => throw new ArgumentOutOfRangeException(nameof(options))
        };
        var videoBits = (double)size.Width * size.Height * options.FramesPerSecond * duration
            * bitsPerPixel * Math.Pow(2, (reference - options.Quality) / 6.0);
        var audioBits = canvas ? 0 : 192_000 * duration;
        return new((long)((videoBits * .4 + audioBits) / 8), (long)((videoBits * 2.5 + audioBits) / 8));
    }
}

/// <summary>Smallest and largest expected export file size in bytes.</summary>
public sealed record ExportSizeEstimate(long MinimumBytes, long MaximumBytes);
