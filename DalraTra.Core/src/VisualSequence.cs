/*
 * Records pairing layout and content clips with their swap intervals.
 */
namespace DalraTra.Core;

public sealed record SwapInterval(double Start, double End);

public sealed record VisualPlacement(TimelineClip Layout, TimelineClip Content, IReadOnlyList<SwapInterval> Intervals);
