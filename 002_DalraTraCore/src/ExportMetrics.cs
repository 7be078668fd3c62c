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
}
