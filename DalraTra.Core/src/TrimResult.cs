namespace DalraTra.Core;

/// <summary>The edges a trim would give a clip; applied only when the drag completes.</summary>
public sealed record TrimResult(TimelineClip Clip, double Start, double Duration, double SourceOffset);
