namespace DalraTra.Core;

/// <summary>
/// One progress report of an export: frames done of the total, the encoder's rate and the
/// completed fraction (0..1). The optional parts say which stage runs, how fast, what the render
/// process uses and which section of a bounded export is being rendered.
/// </summary>
public sealed record ExportProgress(long Frame, long TotalFrames, double FramesPerSecond, double Fraction)
{
    public ExportStage Stage { get; init; }
    public ExportSpeed? Speed { get; init; }
    public ExportProcessSample? Process { get; init; }
    public ExportSectionProgress? Section { get; init; }
}
