namespace DalraTra.Core;

/// <summary>Identifies a capture window by its handle and owning process.</summary>
public sealed record CaptureWindowIdentity(long Handle, int ProcessId);
