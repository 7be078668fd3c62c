/*
 * Checks that the reader turns FFmpeg's key=value progress lines into frame counts. The lines
 * collected so far are reported only when a progress= line closes a block.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class ExportProgressReaderTests
{
    [Fact]
    public void ProgressBlocksBecomeFrameCounts()
    {
        // 300 is the total frame count that each report carries.
        var reader = new ExportProgressReader(300, 10);
        // Lines inside a block only collect values; the closing progress= line reports them.
        Assert.Null(reader.Read("frame=150"));
        Assert.Null(reader.Read("fps=42.5"));
        Assert.Null(reader.Read("out_time_us=5000000"));
        var middle = reader.Read("progress=continue");
        Assert.NotNull(middle);
        Assert.Equal(150, middle.Frame);
        Assert.Equal(300, middle.TotalFrames);
        // 150 of 300 frames gives the fraction 0.5.
        Assert.Equal(0.5, middle.Fraction, 6);
        Assert.Equal(ExportStage.Rendering, middle.Stage);

        reader.Read("frame=300");
        var end = reader.Read("progress=end");
        Assert.Equal(300, end!.Frame);
        // progress=end marks the Finalizing stage, not Rendering.
        Assert.Equal(ExportStage.Finalizing, end.Stage);
    }
}
