using System.Buffers;

namespace DalraTra.Core;

/// <summary>Immutable identity snapshot of a capture-panel recording request.</summary>
public sealed record CaptureOrigin(Guid Id, long Number);
