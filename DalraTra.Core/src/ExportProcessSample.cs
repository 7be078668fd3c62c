namespace DalraTra.Core;

/// <summary>
/// Resources of the running FFmpeg process at one moment of the export. CPU is relative to all
/// processor cores; rates and CPU are null on the first sample, which has nothing to compare with.
/// The I/O counts include pipes and are null where the platform does not report them.
/// </summary>
public sealed record ExportProcessSample(
    int ProcessId,
    double Elapsed,
    double? CpuPercent,
    long WorkingSetBytes,
    long PrivateBytes,
    long? ReadBytes,
    long? WriteBytes,
    double? ReadBytesPerSecond,
    double? WriteBytesPerSecond);
