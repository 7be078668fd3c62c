/*
 * Moves a playhead by frames or milliseconds. Reference picks the video clip whose frame grid
 * applies, Fps and Rate sanitise that clip's frame rate and speed, and Target snaps the moved
 * position onto that grid, clamped to the timeline end.
 */
namespace DalraTra.Core;

public static class TimelineStepNavigation
{
    public static TimelineClip? Reference(IEnumerable<TimelineClip> clips, IEnumerable<TimelineClip> selected, double position, int direction = 1)
    {
        var videos = clips.Where(c => c.Source.Kind == MediaKind.Video && !c.AudioOnly && c.Duration > 0).ToArray();
        // When stepping backwards, a position exactly at a clip's end still counts as inside it.
        bool Contains(TimelineClip c) => position >= c.Start && (position < c.End || direction < 0 && Math.Abs(position - c.End) < 1e-8);
        // Priority: a selected video clip under the position, any video clip under it, the nearest
        // clip ahead (behind when stepping back), then the first video clip.
        return selected.FirstOrDefault(c => videos.Contains(c) && Contains(c)) ?? videos.FirstOrDefault(Contains)
            ?? (direction >= 0 ? videos.Where(c => c.Start > position).OrderBy(c => c.Start).FirstOrDefault()
                               : videos.Where(c => c.End <= position).OrderByDescending(c => c.End).FirstOrDefault())
            ?? videos.FirstOrDefault();
    }

    public static double Fps(TimelineClip? clip)
    {
        var f = clip?.Source.FrameRate;
        // A missing, non-finite or out-of-range rate falls back to 60 fps.
        return f is { } value && double.IsFinite(value) && value is > 0 and <= 1000 ? value : 60;
    }

    /// <summary>
    /// For example, 30 fps at playback rate 2 gives 1/60 s per step.
    /// </summary>
    public static double FrameSeconds(TimelineClip? clip) => 1 / (Fps(clip) * Rate(clip));

    private static double Rate(TimelineClip? clip)
    {
        var r = clip?.PlaybackRate;
        return r is { } v && double.IsFinite(v) && v > 0 ? v : 1;
    }

    public static double Target(double position, double end, int steps, bool milliseconds, TimelineClip? clip)
    {
        end = Math.Clamp(double.IsFinite(end) ? end : 0, 0, 604800d);
        position = Math.Clamp(double.IsFinite(position) ? position : 0, 0, 604800d);
        if (steps == 0) return Math.Clamp(position, 0, end);
        if (milliseconds) return Math.Clamp(Math.Round(position + steps / 1000d, 9), 0, end);
        var frame = FrameSeconds(clip);
        // Origin is where source time zero lands on the timeline, so steps align with source
        // frames; for example, Start 10, SourceOffset 0.5 and rate 1 give 9.5.
        var origin = clip is null ? 0 : clip.IsReversed
            ? clip.End + (clip.SourceOffset - 1 / Fps(clip)) / Rate(clip)
            : clip.Start - clip.SourceOffset / Rate(clip);
        var c = (position - origin) / frame;
        // The 1e-5 tolerance treats a position already on a frame as on it: c=3.000001 steps to 4
        // forward and to 2 backward.
        var n = steps > 0 ? Math.Floor(c + 1e-5) + steps : Math.Ceiling(c - 1e-5) + steps;
        return Math.Clamp(origin + n * frame, 0, end);
    }
}
