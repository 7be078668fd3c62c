namespace DalraTra.Core;

/// <summary>Live state of the live-capture failover storage loop.</summary>
public sealed record CaptureStorageStatus(
    bool PrimaryAvailable,
    int Failovers,
    int Returns,
    int Pending,
    long ReadyBytes,
    long TotalBytes,
    string Error,
    bool Finished = false,
    int UnfinishedFiles = 0,
    CaptureStorageTransferPhase Phase = CaptureStorageTransferPhase.None)
{
    /// <summary>Share of the pending bytes already on the recording drive: 100 with nothing pending, 0 without a known total.</summary>
    public int PercentComplete => Pending == 0 ? 100 : TotalBytes > 0 ? (int)Math.Min(100, 100 * ReadyBytes / TotalBytes) : 0;

    /// <summary>True while files still wait for their copy or for their release.</summary>
    public bool Active => Pending > 0 || Phase == CaptureStorageTransferPhase.Finalizing;
}
