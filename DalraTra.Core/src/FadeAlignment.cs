using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTra.Core;

/// <summary>The visual travel of another clip affecting a start or end transition.</summary>
public static class FadeAlignment
{
    /// <summary>The exact visual duration a neighbouring clip uses for a fade.</summary>
    public static double Duration(ProjectTimeline timeline, TimelineTrack track, TimelineClip clip, bool incoming)
    {
        var effect = clip.Appearance?.Effect;
        // Metadata swaps never fade, and a clip kept active has no outgoing fade.
        if (effect != null && (effect.Kind == EffectKind.MetadataSwap || (!incoming && effect.KeepActive))) return 0;
        if (effect != null) { var phases = EffectEnvelope.Timing(effect, clip.Duration); return incoming ? phases.In : phases.Out; }
        // A shared transition takes precedence over the clip's own envelope.
        return timeline.Transitions(track).FirstOrDefault(item => incoming ? item.Incoming == clip : item.Outgoing == clip)?.Duration ?? (incoming ? ClipEnvelope.In(clip, track) : ClipEnvelope.Out(clip, track));
    }

    /// <summary>Every visual fade on another track which could overlap the moving or resized clip.</summary>
    public static (TimelineClip Clip, double Duration)[] Targets(ProjectTimeline timeline, TimelineClip moving, bool incoming)
        => timeline.Tracks.Where(t => t.Kind != TrackKind.Subtitle).SelectMany(t => t.Clips.Where(c => c != moving).Select(c => (Clip: c, Duration: Duration(timeline, t, c, incoming)))).Where(v => v.Duration > 0 && v.Duration <= moving.Duration).ToArray();

    /// <summary>The closest duration which aligns endpoints within the given sample tolerance.</summary>
    public static TimelineSnap? Find(IEnumerable<double> targets, double duration, double tolerance)
        => targets.Where(d => Math.Abs(d - duration) <= tolerance).OrderBy(d => Math.Abs(d - duration)).Select(d => (TimelineSnap?)new(d, d)).FirstOrDefault();

    /// <summary>Every nearby visual boundary at which the active fade alignment can change.</summary>
    public static double[] BoundaryTargets(ProjectTimeline timeline, TimelineClip moving, bool incoming, double maximum)
    {
        var edge = incoming ? moving.Start : moving.End;
        // Incoming looks forward from the start and outgoing looks backward from the end, and only
        // targets within maximum of that edge are kept.
        var direction = incoming ? 1 : -1;
        return timeline.SnapTargets([moving])
            .Concat(Targets(timeline, moving, incoming).Select(t => edge + direction * t.Duration))
            .Distinct()
            .Where(time => (time - edge) * direction >= 0 && (time - edge) * direction <= maximum)
            .Order().ToArray();
    }
}
