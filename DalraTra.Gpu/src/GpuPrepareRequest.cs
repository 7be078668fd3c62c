namespace DalraTra.Gpu;

/// <summary>
/// Names a prepared layer for the GPU: what it draws (Id, e.g. "light-trail") and what the
/// frames are for (Usage, e.g. "preview-cache"), so a failure report can say which layer fell
/// back.
/// </summary>
public sealed record GpuPrepareRequest(string Id, string Usage);
