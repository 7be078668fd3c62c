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
    int UnfinishedFiles = 0);
