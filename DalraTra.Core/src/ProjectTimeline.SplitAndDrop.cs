/*
 * Edits a ProjectTimeline's clips and tracks: placing the capture layout during an active capture
 * session, splitting clips at a time, setting fades and track heights, removing clips by source,
 * and moving selections across time and rows. Most edits run in the same order: they return
 * silently on bad input, raise Changing before the first change, make the change, then call
 * PublishChange. PublishChange tidies sync groups, effect envelopes and per-source clip numbers
 * before it raises Changed. SyncGroupId ties clips together, so splits, drops and partner lookups
 * treat companions as a unit. Drops take two steps: PlanCueDrop builds a row plan without touching
 * the timeline, and DropCues applies it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraTra.Core;

/// <summary>Editable project timeline: converted media clips for picture plus time-ranged cues for text overlay.</summary>
public sealed partial class ProjectTimeline
{
    /// <summary>
    /// Returns the track of the active capture session whose stored layout clip is this clip, or
    /// null when no session is active or no track matches.
    /// </summary>
    public TimelineTrack CaptureLayoutTrack(TimelineClip clip) => ActiveCaptureSession is { } session
        ? tracks.FirstOrDefault(track => track.CaptureSessionId == session && captureLayouts.TryGetValue(track.Id, out var current) && current == clip)
        : null;

    public void UpdateCaptureLayoutSize(TimelineTrack track, int width, int height)
    {
        // Sizes of zero or below, unchanged sizes and tracks without a capture layout are ignored.
        if (width <= 0 || height <= 0 || CaptureLayout(track) is not { } clip ||
            (clip.Source.Width == width && clip.Source.Height == height)) return;
        // Source is a record, so the new size is written by replacing it with a copy.
        clip.Source = clip.Source with { Width = width, Height = height };
        // Only tracks whose layout was edited through SetCaptureLayout are re-applied, so their
        // position and scale are constrained again against the new source size.
        if (editedCaptureLayouts.Contains(track.Id)) SetCaptureLayout(clip, clip.Appearance);
    }

    public void SetCaptureLayout(TimelineClip layout, CueAppearance value)
    {
        // Does nothing unless the clip is the layout clip of a track in the active capture
        // session.
        if (CaptureLayoutTrack(layout) is not { } track) return;
        value ??= AppearanceRules.Default;
        // Only placement and scale may change during capture, so any playback, effect or graphic
        // setting throws.
        if (value.Playback is not null || value.Effect is not null || value.Graphic is not null)
            throw new InvalidDataException("Only visual layout can be edited during capture.");
        AppearanceRules.Validate(value);
        // Bounds are computed with frame-keeping on and all crops at zero, against the auto-aspect
        // frame size for 1080. Only position and scale are taken from the result, and the crops in
        // value stay as given.
        var bounded = CanvasBounds.Constrain(layout, value with { KeepInsideFrame = true, CropLeft = 0,
            CropRight = 0, CropTop = 0, CropBottom = 0 }, VideoExport.FrameSize(this, VideoAspectRatio.Auto, 1080));
        value = value with { KeepInsideFrame = true, X = bounded.X, Y = bounded.Y,
            ScaleX = bounded.ScaleX, ScaleY = bounded.ScaleY };
        // An appearance that equals the current one after constraining raises no events.
        if (value == layout.Appearance) return;
        // Changing is raised before any field changes, so listeners still see the state from
        // before the edit.
        Changing?.Invoke(this, EventArgs.Empty);
        layout.Appearance = value;
        // Marks the track so that UpdateCaptureLayoutSize re-applies this layout when the source
        // size changes.
        editedCaptureLayouts.Add(track.Id);
        // Every clip on the track receives the same appearance value.
        foreach (var clip in track.Clips) clip.Appearance = value;
        PublishCaptureChange();
    }

    private void PublishChange()
    {
        // Clears SyncGroupId on any clip left alone in its group, such as an unsplit companion
        // after a split.
        foreach (var split in AllClips.Where(clip => clip.SyncGroupId.HasValue).GroupBy(clip => clip.SyncGroupId).Where(split => split.Count() == 1))
        {
            split.First().SyncGroupId = null;
        }
        // Effect envelopes are fitted again to each effect clip's current duration, because splits
        // and drops change durations.
        foreach (var clip in AllClips.Where(clip => clip.Kind == MediaKind.Effect))
            clip.Appearance = clip.Appearance with { Effect = EffectEnvelope.Fit(clip.Appearance.Effect, clip.Duration) };
        // Clips are numbered per source file path, compared without regard to case, so each clip
        // in a group ends with a unique positive number.
        foreach (var group in AllClips.GroupBy(clip => clip.Source.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            var used = new HashSet<int>();
            int next = group.Select(clip => clip.Number).DefaultIfEmpty(0).Max() + 1;
            foreach (var clip in group)
            {
                // An unnumbered clip gets 1 only when it is the first one seen and no clip in the
                // group has a number; otherwise it gets next. Example: numbers 2, 2, 0 give next
                // 3, so the second 2 collides and becomes 3, and the 0 becomes 4.
                if (clip.Number <= 0) clip.Number = used.Count != 0 || group.Any(existing => existing.Number > 0) ? next++ : 1;
                if (!used.Add(clip.Number)) { clip.Number = next++; used.Add(clip.Number); }
            }
        }
        // Changed is raised only after all the tidying above.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the right-hand segment, or null when nothing was split.
    /// </summary>
    public TimelineClip Split(TimelineClip clip, double time)
        => SplitGroup(new[] { clip }, time).FirstOrDefault();

    public TimelineClip[] SplitGroup(IEnumerable<TimelineClip> selection, double time)
    {
        if (!CanEditCapture(selection)) return [];
        if (!double.IsFinite(time)) return [];

        // A clip is split only when it sits on a row and the time lies more than 1 ms inside both
        // of its ends; a clip selected twice counts once.
        var targets = selection.Where(c => RowOf(c) >= 0).Distinct().Where(c => time > c.Start + .001 && time < c.End - .001).ToArray();
        if (targets.Length == 0) return [];
        // Changing comes before the split so that the state from before the split is captured.
        Changing?.Invoke(this, EventArgs.Empty);
        var result = SplitClipsAt(targets, time);
        PublishChange();
        return result;
    }

    private TimelineClip[] SplitClipsAt(TimelineClip[] targets, double time)
    {
        var segments = new List<TimelineClip>();
        var cut = targets.ToHashSet();
        var dividedLinks = new Dictionary<Guid, Guid>();
        foreach (var group in targets.Where(c => c.SyncGroupId is not null).GroupBy(c => c.SyncGroupId!.Value))
        {
            var members = AllClips.Where(c => c.SyncGroupId == group.Key).ToArray();
            if (!members.Any(c => RowOf(c) >= 0))
            {
                var replacement = Guid.NewGuid();
                dividedLinks.Add(group.Key, replacement);
                foreach (var standalone in members.Where(c => RowOf(c) < 0)) standalone.SyncGroupId = replacement;
            }
        }
        // Targets in a sync group get a new shared id, which detaches them from companions that
        // are not being split; companions left alone in their old group are cleared later by
        // PublishChange.
        foreach (var group in targets.Where(c => c.SyncGroupId is not null).GroupBy(c => c.SyncGroupId).ToArray())
        {
            if (!dividedLinks.ContainsKey(group.Key!.Value))
            {
                var replacement = Guid.NewGuid();
                foreach (var member in group) member.SyncGroupId = replacement;
            }
        }
        // Right halves get a second new id per group, so left halves stay linked to each other and
        // right halves stay linked to each other. Example: linked video and audio split together
        // end up as two linked pairs.
        var groups = targets.Where(c => c.SyncGroupId is not null).Select(c => c.SyncGroupId!.Value).Distinct()
            .ToDictionary(id => id, _ => Guid.NewGuid());
        foreach (var clip in targets)
        {
            // The right half is built from the clip's End before the clip is shortened below.
            // Example: Start 10, End 20, SourceOffset 5, PlaybackRate 2, split at 14 gives a right
            // half of 6 s at offset 5 + 4 × 2 = 13.
            var second = new TimelineClip(clip.Source, TimeSpan.FromSeconds(clip.End - time), clip.Cue)
            { CaptureSessionId = clip.CaptureSessionId, CaptureTimeOrigin = clip.CaptureTimeOrigin, Start = time,
              SourceOffset = clip.SourceOffset + (time - clip.Start) * clip.PlaybackRate, TextOverride = clip.TextOverride,
              StyleOverride = clip.StyleOverride, FadeIn = 0, FadeOut = clip.FadeOut, AudioOnly = clip.AudioOnly,
              VttProfile = clip.VttProfile, Appearance = clip.Appearance,
              SyncGroupId = clip.SyncGroupId is Guid previous ? groups[previous] : null };
            if (clip.IsReversed)
            {
                // Forward-only rendering decodes the photographically earlier
                // half as a forward source window. Reverse the trim without
                // changing that decoded window, so its coupled audio remains
                // aligned with the displayed backwards action.
                second.SourceOffset = clip.SourceOffset;
                // With the numbers above, the reversed right half keeps offset 5 and the left half
                // moves to 5 + 6 × 2 = 17.
                clip.SourceOffset += second.Duration * clip.PlaybackRate;
            }
            // The fade-out moves to the right half, so neither half keeps a fade at the cut.
            clip.Duration = time - clip.Start;
            clip.FadeOut = 0;
            clip.Still = null;
            // The right half is added to the same track as the original.
            tracks[RowOf(clip)].Clips.Add(second);
            segments.Add(second);
        }
        return segments.ToArray();
    }

    public void SetClipFades(TimelineClip clip, double fadeIn, double fadeOut)
    {
        if (!CanEditCapture([clip])) return;
        // Clips off the rows and fades that are negative or not finite are ignored. Each fade is
        // then clamped on its own to the clip's duration, so the two together may exceed it.
        if (RowOf(clip) < 0 || !double.IsFinite(fadeIn) || !double.IsFinite(fadeOut) || fadeIn < 0 || fadeOut < 0) return;
        fadeIn = Math.Min(fadeIn, clip.Duration);
        fadeOut = Math.Min(fadeOut, clip.Duration);
        if (clip.FadeIn == fadeIn && clip.FadeOut == fadeOut) return;
        ChangeLive(() => { clip.FadeIn = fadeIn; clip.FadeOut = fadeOut; }, false);
    }

    public void ConfigureTrack(TimelineTrack track, double height, double fadeIn, double fadeOut)
    {
        if (!CanEditCapture([track])) return;
        // Height must lie within 48–240 and each fade within 0–60; any other value, or a track not
        // in the timeline, is ignored.
        if (!tracks.Contains(track) || !double.IsFinite(height) || height is < 48 or > 240 ||
            !double.IsFinite(fadeIn) || !double.IsFinite(fadeOut) || fadeIn < 0 || fadeOut < 0 || fadeIn > 60 || fadeOut > 60) return;
        if (track.Height == height && track.FadeIn == fadeIn && track.FadeOut == fadeOut) return;
        // Height is purely local, but still part of Changing's undo snapshot
        // whenever fades also changed in the same commit.
        if (track.FadeIn == fadeIn && track.FadeOut == fadeOut) { SetTrackHeight(track, height); return; }
        // Fades are written to every track that LinkedTracks returns for this track, while height
        // is set on this track only.
        ChangeLive(() => { track.Height = height; foreach (var linked in LinkedTracks(track)) { linked.FadeIn = fadeIn; linked.FadeOut = fadeOut; } }, false);
    }

    public void SetTrackHeight(TimelineTrack track, double height)
    {
        // Uses the same height range as ConfigureTrack, and a height change alone raises no
        // Changing.
        if (!tracks.Contains(track) || !double.IsFinite(height) || height is < 48 or > 240 || track.Height == height) return;
        track.Height = height;
        // Publishing structural Changed here would force a whole-rebuild on
        // every DragDelta step; the preview never changes.
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes every clip whose source path matches, ignoring case, in a single RemoveGroup call.
    /// </summary>
    public void RemoveSource(MediaAsset source) => RemoveGroup(AllClips.Where(c => c.Source.FilePath.Equals(source.FilePath, StringComparison.OrdinalIgnoreCase)).ToArray());

    /// <summary>
    /// Turns a row delta into a concrete row plan. A target row of another kind,
    /// or beyond the existing rows, becomes an additional track of the same kind.
    /// </summary>
    public CueDropPlan PlanCueDrop(IReadOnlyCollection<TimelineClip> selection, double delta, int rowDelta)
    {
        // Returns null and leaves the timeline untouched for an empty selection, a clip off the
        // rows, or a delta that is not finite.
        if (selection.Count == 0 || selection.Any(c => RowOf(c) < 0) || !double.IsFinite(delta)) return null;
        // Sync companions of the selection move by the same delta.
        var group = LinkedClips(selection);
        // The whole drop is refused if any member is capture-locked, would start before 0 (with a
        // tolerance of 1e-6), or would end after 604800.
        if (group.Any(IsCaptureLocked) || group.Any(c => c.Start + delta < -.000001 || c.End + delta > 604800)) return null;
        var movingSet = selection.ToHashSet();
        var ordered = tracks.ToList();
        var newTracks = new List<TimelineTrack>();
        var moves = new List<CueDropMove>();
        var created = new Dictionary<int, TimelineTrack>();
        // Non-effect rows come first, then rows by index, so an effect row can find in created
        // where its parent row went.
        foreach (var row in group.GroupBy(RowOf).OrderBy(g => tracks[g.Key].Kind == TrackKind.Effect).ThenBy(g => g.Key))
        {
            var origin = tracks[row.Key];
            int targetIndex = row.Key + rowDelta;
            var target = targetIndex >= 0 && targetIndex < tracks.Count
                ? tracks[targetIndex] : null;
            // Rows that hold only companions keep their track and shift in time only.
            if (!row.Any(movingSet.Contains))
                target = origin;
            if (target is null || target.Kind != origin.Kind)
            {
                var parent = origin.ParentId;
                if (origin.Kind == TrackKind.Effect)
                {
                    // An effect track follows the track chosen for its parent row, or else
                    // attaches to a video, text or graphic target; with no such parent the plan is
                    // refused.
                    if (parent is Guid parentTrack &&
                        created.TryGetValue(tracks.FindIndex(t => t.Id == parentTrack), out var createdParent))
                        parent = createdParent.Id;
                    else if (target?.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic)
                        parent = target.Id;
                    if (!ordered.Any(t => t.Id == parent && t.Kind is TrackKind.Video or TrackKind.Text or TrackKind.Graphic)) return null;
                }
                // These names are placeholders, and DropCues gives the final names.
                target = new TimelineTrack(origin.Kind, origin.Kind == TrackKind.Subtitle ? "Untertitel" : origin.Kind.ToString()) { ParentId = parent };
                newTracks.Add(target);
                // Above the top, the new track goes before the first existing track, after any new
                // tracks already placed there. Below the bottom it is appended; otherwise it goes
                // before the target of the wrong kind.
                int insertAt = targetIndex < 0 ? ordered.FindIndex(tracks.Contains) : targetIndex >= tracks.Count ? ordered.Count : ordered.IndexOf(tracks[targetIndex]);
                if (insertAt < 0) insertAt = ordered.Count;
                ordered.Insert(insertAt, target);
            }
            // A locked target, or a target whose parent is locked, refuses the whole plan.
            if (IsCaptureLocked(target) || (target.ParentId is Guid parentId && tracks.Any(t => t.Id == parentId && IsCaptureLocked(t)))) return null;
            // Records this row's target, new or existing, for the effect rows that follow.
            created[row.Key] = target;
            foreach (var clip in row) moves.Add(new CueDropMove(clip, origin, target));
        }
        // The final order lists each non-effect track after its effect tracks; an effect track
        // appears only when its parent is a non-effect track in the list.
        return new CueDropPlan([.. ordered.Where(t => t.Kind != TrackKind.Effect).SelectMany(t => ordered.Where(f => f.ParentId == t.Id).Append(t))],
            newTracks.ToArray(), moves.ToArray(), delta);
    }

    public bool DropCues(IReadOnlyCollection<TimelineClip> selection, double delta, int rowDelta)
    {
        var plan = PlanCueDrop(selection, delta, rowDelta);
        if (plan is null) return false;
        // A drop that changes neither time (within 1e-6) nor track counts as success and raises no
        // events.
        if (Math.Abs(delta) < .000001 && plan.Moves.All(m => ReferenceEquals(m.Origin, m.Target))) return true;
        Changing?.Invoke(this, EventArgs.Empty);
        // A new effect track is named after its parent plus the number of that parent's effect
        // tracks in the plan; other new tracks take the next number from the counter for their
        // kind.
        foreach (var track in plan.NewTracks)
            track.Name = track.Kind == TrackKind.Effect
                ? $"{plan.Tracks.First(t => t.Id == track.ParentId).Name} · FX {plan.Tracks.Count(t => t.ParentId == track.ParentId)}"
                : $"{track.Name} {++trackNumbers[track.Kind]}";
        // Clips leave their origin before the track list is replaced and before they join a
        // target, so a clip moved within its own track is never held twice.
        foreach (var move in plan.Moves) move.Origin.Clips.Remove(move.Clip);
        tracks.Clear(); tracks.AddRange(plan.Tracks);
        // The clamp at 0 only absorbs the small tolerance that PlanCueDrop allows.
        foreach (var move in plan.Moves) { move.Clip.Start = Math.Max(0, move.Clip.Start + delta); move.Target.Clips.Add(move.Clip); }
        NormalizeEffectTracks();
        PublishChange();
        return true;
    }

    /// <summary>
    /// All clips sharing the clip's SyncGroupId, or the clip alone when it has none.
    /// </summary>
    public TimelineClip[] MediaCompanions(TimelineClip clip)
    {
        if (clip.SyncGroupId is not Guid group) return [clip];
        return [.. AllClips.Where(c => c.SyncGroupId == group)];
    }

    public TimelineClip[] LinkedClips(IEnumerable<TimelineClip> clips) =>
        clips.Where(c => RowOf(c) >= 0).SelectMany(MediaCompanions).Distinct().ToArray();

    public bool IsMediaLinked(TimelineClip clip) => MediaCompanions(clip).Any(c => c != clip);

    public TimelineClip MatchingMediaPartner(TimelineClip clip) => MatchingMediaPartners(clip).FirstOrDefault();

    private IEnumerable<TimelineClip> MatchingMediaPartners(TimelineClip clip)
    {
        // Partners are looked up only for clips on a row whose source is video or has a capture.
        if (RowOf(clip) < 0 || (clip.Source.Kind != MediaKind.Video && clip.Source.Capture is null)) return [];
        (double Start, double End) TimeOf(TimelineClip value) => AppearanceRules.PlaybackTimeRange(value);
        // Candidates are other enabled clips on a row with exactly the same path. A capture source
        // accepts any of them; other sources need equal dimensions or, for video, an equal
        // playback time range.
        return AllClips.Where(c => RowOf(c) >= 0 && c != clip && c.IsEnabled && c.Source.FilePath == clip.Source.FilePath &&
            (clip.Source.Capture is not null ||
                (clip.Source.Width == c.Source.Width && clip.Source.Height == c.Source.Height) ||
                (clip.Source.Kind == MediaKind.Video && TimeOf(c) == TimeOf(clip))))
            .OrderBy(c => c.Source.Kind == MediaKind.Video ? 0 : 1)
            .ThenBy(c => Math.Abs(c.Start - clip.Start)).ThenBy(c => tracks[RowOf(c)].Clips.IndexOf(c));
    }
}
