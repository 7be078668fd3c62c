using System;

namespace DalraTra.Core;

public sealed record CueDropMove(TimelineClip Clip, TimelineTrack Origin, TimelineTrack Target);
public sealed record CueDropPlan(TimelineTrack[] Tracks, TimelineTrack[] NewTracks, CueDropMove[] Moves, double Delta);
public sealed record TimelineSnap(double Delta, double TargetTime);

/// <summary>
/// Reapplies the last snap while a cue is held still, but releases on reversal/jump or when pointer
/// speed exceeds the limit. UI-neutral (no WPF) so the policy is unit-tested; the view supplies
/// a monotonic <c>seconds</c> value from its stopwatch.
/// </summary>
public sealed class CueSnapHold
{
    private TimelineSnap held;
    private double until;
    private double lastDelta;
    private double lastTime;
    private double lastMovement;
    private double speed; // px/s

    public void Reset(double delta = 0, double seconds = 0)
    {
        held = null; until = 0; lastDelta = delta; lastTime = seconds; lastMovement = seconds; speed = 0;
    }

    /// <param name="candidate">A fresh snap, or null when nothing is new — then keep holding within the window.</param>
    /// <param name="seconds">Monotonic clock (stopwatch), so the window is independent of wall-clock jumps.</param>
    /// <returns>The snap to apply this step, or null to leave the free position alone.</returns>
    public TimelineSnap Update(double delta, TimelineSnap candidate, double pixelsPerSecond, double seconds, bool enabled)
    {
        var distance = Math.Abs(delta - lastDelta) * pixelsPerSecond;
        var duration = seconds - lastTime;
        if (distance > 0.001 && duration > 0)
        {
            // Speed is measured only when the pointer actually moved; the 1 ms floor keeps two
            // samples on the same tick from dividing by near zero.
            speed = distance / Math.Max(duration, 0.001);
            lastMovement = seconds; lastDelta = delta; lastTime = seconds;
        }
        else if (seconds - lastMovement > 0.08) speed = 0;
        if (!enabled || speed > 500) { held = null; return null; } // fast drag: don't pin a moving pointer

        if (held != null)
        {
            var heldDelta = Math.Abs(held.Delta - delta) * pixelsPerSecond;
            // Within 24 px the snap stays pinned during the 0.1 s window, and after it only while
            // within 10 px, so a slow drift away still lets go.
            if (heldDelta <= 24 && (seconds < until || heldDelta <= 10)) return held;
            held = null;                                    // reversed / moved away: release
        }
        // A fresh candidate replaces the held snap and restarts the window even when a snap is
        // already held.
        if (candidate != null) { held = candidate; until = seconds + 0.1; }
        return held;
    }
}
