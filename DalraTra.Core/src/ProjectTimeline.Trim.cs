namespace DalraTra.Core;

public sealed partial class ProjectTimeline
{
    /// <summary>Shortest cue a trim may leave, the same millisecond Split keeps from either edge.</summary>
    private const double MinimumTrimDuration = .001;

    /// <summary>The end of the last clip in seconds, or 0 for an empty timeline.</summary>
    public double End => AllClips.Select(c => c.End).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Applies the drag's cumulative delta to the drag-start snapshot. A left trim moves Start and,
    /// scaled by the playback rate, SourceOffset; a right trim changes only the length. Clips with
    /// source bounds stop at the source start and at the source length; a reversed clip plays its
    /// window backwards, so its left edge meets the source end and its right edge the source start.
    /// Every clip keeps Start at or above 0, its end within seven days and at least a millisecond.
    /// </summary>
    private static TrimResult CalculateTrim(TrimAnchor anchor, double delta, bool left)
    {
        var clip = anchor.Clip;
        double rate = clip.PlaybackRate;
        // Timeline seconds of source left before and after the clip's source window.
        double before = double.PositiveInfinity, after = double.PositiveInfinity;
        if (HasSourceBounds(clip))
        {
            before = anchor.SourceOffset / rate;
            if (clip.Source.Duration is { } length) after = (length.TotalSeconds - anchor.SourceOffset) / rate - anchor.Duration;
            if (clip.IsReversed) (before, after) = (after, before);
        }
        // A clip already past a limit keeps its edge; it is never pulled back by a trim.
        double shrink = Math.Max(0, anchor.Duration - MinimumTrimDuration);
        if (left)
        {
            delta = Math.Clamp(delta, -Math.Max(0, Math.Min(anchor.Start, before)), shrink);
            return new(clip, anchor.Start + delta, anchor.Duration - delta,
                anchor.SourceOffset + (clip.IsReversed ? 0 : delta * rate));
        }
        delta = Math.Clamp(delta, -shrink, Math.Max(0, Math.Min(after, 604800 - anchor.Start - anchor.Duration)));
        return new(clip, anchor.Start, anchor.Duration + delta,
            anchor.SourceOffset - (clip.IsReversed ? delta * rate : 0));
    }

    /// <summary>Name of a pasted track copy, e.g. "Video 1 · Kopie".</summary>
    private static string CopyName(string name, string suffix) => name + " · " + suffix;
}
