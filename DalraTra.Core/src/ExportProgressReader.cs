using System.Globalization;

namespace DalraTra.Core;

/// <summary>
/// Turns FFmpeg's -progress output (key=value lines, each block closed by progress=continue or
/// progress=end) and its log lines into progress reports for one run.
/// </summary>
public sealed class ExportProgressReader(long totalFrames, double duration)
{
    private long frame;
    private double fps;
    private double? time;
    private bool finishing;

    /// <summary>Returns a report when a block is complete, otherwise null.</summary>
    public ExportProgress? Read(string line)
    {
        var split = line.IndexOf('=');
        if (split < 0) return null;
        var key = line[..split].Trim();
        var value = line[(split + 1)..].Trim();
        switch (key)
        {
            case "frame" when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count):
                frame = count; break;
            case "fps" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rate):
                fps = rate; break;
            // Microseconds of output written; "N/A" before the first packet.
            case "out_time_us" when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var us):
                time = us / 1e6; break;
            case "progress":
                // The end block comes after the muxer has written the trailer.
                finishing |= value == "end";
                return Current();
        }
        return null;
    }

    /// <summary>
    /// The MP4 muxer logs the second pass of +faststart once every frame is encoded: from there the
    /// run is finalizing, not rendering. Other log lines change nothing.
    /// </summary>
    public ExportProgress? ReadDiagnostic(string line)
    {
        if (!line.Contains("Starting second pass: moving the moov atom", StringComparison.Ordinal)) return null;
        finishing = true;
        return Current();
    }

    /// <summary>
    /// The frame count FFmpeg reports; a run without video frames (frame stays 0) is measured by
    /// its output time against the planned duration instead.
    /// </summary>
    private ExportProgress Current()
    {
        var done = frame > 0 || time is null || duration <= 0 ? frame : (long)Math.Round(Math.Clamp(time.Value / duration, 0, 1) * totalFrames);
        return new ExportProgress(done, totalFrames, fps, totalFrames > 0 ? Math.Clamp((double)done / totalFrames, 0, 1) : 0)
        {
            Stage = finishing ? ExportStage.Finalizing : ExportStage.Rendering
        };
    }
}
