namespace DalraTra.Core;

/// <summary>
/// What the failover storage is doing with the recordings still held in the buffer: copying
/// live streams to the recording drive, verifying closed originals against their copies, waiting
/// for copied files to be released, or stopped because the recording drive is unavailable.
/// </summary>
public enum CaptureStorageTransferPhase
{
    None,
    Moving,
    Confirming,
    Finalizing,
    Failed
}
