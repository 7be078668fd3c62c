using System;
using System.Linq;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// A run of two or more back-to-back audio clips from one track, played as one gapless preview;
/// Parts is in timeline order and never empty.
/// </summary>
internal sealed record AudioPreviewChain(MediaAsset Source, AudioPreviewChain.Part[] Parts)
{
    /// <summary>Whether any part of the chain plays the clip with <paramref name="id"/>.</summary>
    internal bool Contains(Guid id) => Parts.Any(p => p.State.Id == id);

    /// <summary>Whether <paramref name="project"/> would build this same chain from the chain's first
    /// clip: same source and the same parts.</summary>
    internal bool Matches(ProjectTimeline project)
    {
        // Rebuilds from the first part's clip, so any change to the run, its fades or its source
        // makes the chain stale.
        var head = project.AllClips.FirstOrDefault(c => c.Id == Parts[0].State.Id);
        var built = head is null ? null : Create(project, head);
        return built is not null && Source == built.Source && Parts.SequenceEqual(built.Parts);
    }

    internal static AudioPreviewChain Create(ProjectTimeline project, TimelineClip selected)
    {
        // Reversed clips and clips without audio never start a chain.
        if (!ProjectTimeline.HasAudio(selected) || selected.IsReversed) return null;
        var track = project.Tracks.FirstOrDefault(t => t.Clips.Contains(selected));
        if (track is null) return null;
        // Joining is checked only between neighbours in start order among the track's audio clips.
        var ordered = track.Clips.Where(ProjectTimeline.HasAudio).OrderBy(c => c.Start).ToArray();
        var first = Array.IndexOf(ordered, selected);
        var last = first;
        if (first < 0) return null;

        // The chain is the run of audio clips joined to the selected one on either side.
        for (; first > 0 && AudioContinuity.Joined(ordered[first - 1], ordered[first], ordered); first--) { }
        for (; last + 1 < ordered.Length && AudioContinuity.Joined(ordered[last], ordered[last + 1], ordered); last++) { }
        // A lone clip gives no chain, so callers fall back to single-clip preview.
        if (first == last) return null;

        return new AudioPreviewChain(selected.Source,
            ordered[first..(last + 1)].Select(c => new Part(PreviewMediaState.Of(c),
                ClipEnvelope.In(c, track), ClipEnvelope.Out(c, track))).ToArray());
    }

    /// <summary>One clip of the chain: its preview state and the fades its track gives it.</summary>
    internal sealed record Part(PreviewMediaState State, double FadeIn, double FadeOut)
    {
        /// <summary>The second the part begins: the state's offset divided by its playback rate.</summary>
        internal double Start => State.Offset / State.Playback.Rate;
        internal double End => Start + State.Duration;

        /// <summary>The part's envelope at <paramref name="position"/>: the fade-in and fade-out ramps
        /// multiplied together, each clamped to the range 0 to 1.</summary>
        internal double Weight(double position)
        {
            var weight = 1.0;
            // Example: FadeIn 2, Start 10, position 11 gives 0.5; zero fades leave the weight at
            // 1.
            if (FadeIn > 0) weight *= Math.Clamp((position - Start) / FadeIn, 0.0, 1.0);
            if (FadeOut > 0) weight *= Math.Clamp((End - position) / FadeOut, 0.0, 1.0);
            return weight;
        }
    }
}
