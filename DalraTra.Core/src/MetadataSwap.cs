using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTra.Core;

/// <summary>
/// The metadata-swap remaps frames, nothing else. Given an instant, it answers
/// which clip's pixels end up on which track. One evaluation per distinct instant, not per pixel.
/// </summary>
public static class MetadataSwap
{
    /// <summary>
    /// Every clip that is some other clip's content at <paramref name="time"/>, keyed by the
    /// content. Identity exactly where nothing is remapped, so callers can skip per lane.
    /// </summary>
    public static IReadOnlyDictionary<Guid, TimelineClip> Contents(ProjectTimeline timeline, double time)
    {
        var map = new Dictionary<Guid, TimelineClip>();
        var effects = timeline.Tracks.Where(t => t.Kind == TrackKind.Effect)
            .SelectMany(lane => lane.Clips
                .Where(c => EffectEnvelope.Active(c, time) && c.Appearance?.Effect?.Kind == EffectKind.MetadataSwap)
                .Select(fx => (Lane: lane, Fx: fx)))
            .OrderBy(item => item.Fx.Start);
        // Envelopes that start together are resolved as one group; later starts run after earlier
        // ones and see the map they left, so overlapping swaps chain.
        foreach (var group in effects.GroupBy(item => item.Fx.Start))
        {
            var used = new HashSet<Guid>();
            foreach (var (lane, fx) in group)
            {
                var metaLane = timeline.Tracks.FirstOrDefault(t => t.Id == lane.ParentId && t.Kind == TrackKind.Video);
                var videoLane = timeline.Tracks.FirstOrDefault(t => t.Id == fx.Appearance.Effect.SwapTrackId && t.Kind == TrackKind.Video);
                // A swap whose parent or target is missing, not video, or the same lane has
                // nothing to exchange.
                if (metaLane is null || videoLane is null || ReferenceEquals(metaLane, videoLane))
                    continue;

                // Where clips overlap on a lane, the one starting latest wins; only video sources
                // can trade pictures.
                var metaClip = metaLane.Clips.Where(c => c.Start <= time && time < c.End && c.Source.Kind == MediaKind.Video)
                    .OrderBy(c => c.Start).LastOrDefault();
                var videoClip = videoLane.Clips.Where(c => c.Start <= time && time < c.End && c.Source.Kind == MediaKind.Video)
                    .OrderBy(c => c.Start).LastOrDefault();
                if (metaClip is null || videoClip is null)
                    continue;
                // A clip already committed to another pair at this instant stays put; two
                // envelopes sharing a start share a doorway, not a clip.
                if (!used.Add(metaClip.Id))
                    continue;
                if (!used.Add(videoClip.Id))
                {
                    // Release the first clip too, so a half-matched pair leaves no claim behind
                    // for a later pair in the same group.
                    used.Remove(metaClip.Id);
                    continue;
                }

                // Read what each clip already shows before writing, so a second swap moves the
                // current content rather than the original clip.
                var metaContent = map.GetValueOrDefault(metaClip.Id, metaClip);
                var videoContent = map.GetValueOrDefault(videoClip.Id, videoClip);
                map[metaClip.Id] = videoContent;
                map[videoClip.Id] = metaContent;
            }
        }

        // Crossing back is the identity the long way round; leaving identity implicit
        // keeps the map honest about what moved.
        foreach (var id in map.Where(pair => pair.Key == pair.Value.Id).Select(pair => pair.Key).ToArray())
            map.Remove(id);
        return map;
    }

    /// <summary>
    /// What every video lane shows across the timeline, as intervals of constant
    /// content, sampled once between each pair of neighbouring clip edges.
    /// </summary>
    public static IReadOnlyDictionary<Guid, VisualPlacement[]> Placements(ProjectTimeline timeline)
    {
        var map = new Dictionary<Guid, VisualPlacement[]>();
        var clips = timeline.AllClips.Where(c => c.Appearance?.Effect?.Kind == EffectKind.MetadataSwap).ToArray();
        var lanes = timeline.Tracks.Where(t => t.Kind == TrackKind.Video).ToArray();
        // With no swap effects on the timeline, an empty map is returned rather than identity
        // placements for every lane.
        if (clips.Length == 0)
            return map;

        var events = lanes.SelectMany(t => t.Clips).Concat(clips).SelectMany(c => new[] { c.Start, c.End }).Distinct().Order().ToArray();
        var intervals = new Dictionary<(Guid Lane, Guid Clip), (TimelineClip Home, TimelineClip Shown, List<SwapInterval> Spans)>();
        for (var i = 0; i + 1 < events.Length; i++)
        {
            var rangeStart = events[i];
            var rangeEnd = events[i + 1];
            // Each interval between neighbouring edges has constant content, so one sample at its
            // midpoint stands for all of it; e.g. edges 2 and 5 are sampled at 3.5.
            var time = (rangeStart + rangeEnd) / 2;
            var moved = Contents(timeline, time);
            foreach (var c in lanes.SelectMany(t => t.Clips).Where(c => c.Start <= time && time < c.End))
            {
                var shown = moved.GetValueOrDefault(c.Id, c);
                // Keyed by home and shown clip together, so a clip whose content changes mid-clip
                // gets a separate placement per content.
                var key = (c.Id, shown.Id);
                if (!intervals.TryGetValue(key, out var entry))
                    intervals[key] = entry = (c, shown, new List<SwapInterval>());
                // A span that ends exactly where this interval starts is extended, so a clip
                // showing the same content across several edges yields one span.
                if (entry.Spans.Count > 0 && entry.Spans[^1].End == rangeStart)
                    entry.Spans[^1] = entry.Spans[^1] with { End = rangeEnd };
                else
                    entry.Spans.Add(new SwapInterval(rangeStart, rangeEnd));
            }
        }

        foreach (var track in lanes)
            map[track.Id] = intervals.Values.Where(e => track.Clips.Contains(e.Home)).OrderBy(e => e.Home.Start)
                .Select(e => new VisualPlacement(e.Home, e.Shown, e.Spans)).ToArray();
        return map;
    }

    /// <summary>
    /// A pasted swap names the track it reads from; when that track lands somewhere the
    /// target did not have, the paste has to follow it or the swap would pull from
    /// whatever happens to live at the old id.
    /// </summary>
    public static CueAppearance? Remap(CueAppearance? appearance, IReadOnlyDictionary<Guid, Guid> tracks)
    {
        // Only a swap whose target appears in the mapping is rewritten; any other appearance
        // passes through unchanged.
        if (appearance?.Effect?.SwapTrackId is { } from && tracks.TryGetValue(from, out var to))
            appearance = appearance with { Effect = appearance.Effect with { SwapTrackId = to } };
        return appearance;
    }
}
