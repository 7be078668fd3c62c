/*
 * Computes a clip's mix weight at a given time, from 0 to 1, by multiplying the weights of the
 * transitions it takes part in by linear fade ramps.
 */
namespace DalraTra.Core;

public static class ClipEnvelope
{
    /// <summary>
    /// Example: duration 4, track fade 3 and no clip value give min(3, 2) = 2.
    /// </summary>
    public static double In(TimelineClip clip, TimelineTrack track) => Math.Min(clip.Duration, clip.FadeIn ?? Math.Min(track.FadeIn, clip.Duration / 2));
    public static double Out(TimelineClip clip, TimelineTrack track) => Math.Min(clip.Duration, clip.FadeOut ?? Math.Min(track.FadeOut, clip.Duration / 2));

    public static double Weight(TimelineClip clip, TimelineTrack track, IReadOnlyList<TimelineTransition> fades, double time)
    {
        if (time < clip.Start || time >= clip.End) return 0;
        var weight = 1.0;
        var internalIn = false;
        var internalOut = false;

        foreach (var fade in fades)
        {
            // The flags are set before the time test, so any transition involving the clip turns
            // off that side's ramp, even at times outside the transition.
            if (ReferenceEquals(fade.Incoming, clip)) internalIn = true;
            if (ReferenceEquals(fade.Outgoing, clip)) internalOut = true;
            if (time < fade.Start || time >= fade.End) continue;
            if (ReferenceEquals(fade.Incoming, clip)) weight *= fade.IncomingWeight(time);
            if (ReferenceEquals(fade.Outgoing, clip)) weight *= fade.OutgoingWeight(time);
        }

        var fadeIn = In(clip, track);
        var fadeOut = Out(clip, track);
        // Example: start 10, fade 2 and time 11 give 0.5.
        if (!internalIn && fadeIn > 0) weight *= Math.Clamp((time - clip.Start) / fadeIn, 0, 1);
        if (!internalOut && fadeOut > 0) weight *= Math.Clamp((clip.End - time) / fadeOut, 0, 1);
        return Math.Clamp(weight, 0, 1);
    }
}
