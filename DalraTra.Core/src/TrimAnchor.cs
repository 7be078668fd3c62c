namespace DalraTra.Core;

/// <summary>A clip's edges as they were when a trim drag started; the drag's cumulative delta is
/// always applied to this snapshot, never to the clip's current values.</summary>
public sealed record TrimAnchor(TimelineClip Clip, double Start, double Duration, double SourceOffset)
{
    public static TrimAnchor Of(TimelineClip clip) => new(clip, clip.Start, clip.Duration, clip.SourceOffset);
}
