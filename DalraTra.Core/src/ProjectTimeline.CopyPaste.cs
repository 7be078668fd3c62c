/*
 * Copies and pastes timeline clips and whole tracks, moves tracks, and keeps FX tracks grouped
 * with their parent tracks. CheckPaste measures where a clip group can land, and Paste uses that
 * result to pick, trim or reject a position before inserting fresh clip copies. CopyTracks
 * snapshots tracks with their FX children into a TrackGroup, which PasteTracks appends with new
 * track, link and sync ids. Paste and PasteTracks raise Changing before touching tracks and
 * PublishChange afterwards, while MoveTracks hands its rewrite to ChangeLive.
 */
namespace DalraTra.Core;

public sealed partial class ProjectTimeline
{
    public PasteCheck CheckPaste(ClipGroup group, double time, int row)
    {
        // A group is rejected outright when Compatible fails, time is not finite and non-negative,
        // or any clip would end past 604800; the rejection reports every flag false and no free
        // position.
        if (!Compatible(group, row) || !double.IsFinite(time) || time < 0 ||
            group.Clips.Any(c => time + c.Offset + c.Duration > 604800))
            return new(false, false, false, null);
        var collision = false;
        var overlap = true;
        // Only video and subtitle clips are tested for collisions; clips of other kinds are
        // ignored here.
        foreach (var c in group.Clips.Where(c => c.Kind is TrackKind.Video or TrackKind.Subtitle))
        {
            var s = time + c.Offset;
            var e = s + c.Duration;
            // A hit overlaps the pasted span by more than TimeEpsilon, so clips that merely touch
            // at an edge do not count.
            var hit = tracks[row + c.Row].Clips.Where(o => o.Start < e - TimelineGeometry.TimeEpsilon && o.End > s + TimelineGeometry.TimeEpsilon).ToArray();
            collision |= hit.Length > 0;
            // overlap stays true only if every hit starts at least 0.04 s after the pasted clip;
            // for example, a clip pasted at 10 s against one starting at 10.03 s clears it.
            if (hit.Any(o => o.Start < s + .04)) overlap = false;
        }
        var next = time;
        // Each pass pushes the candidate past at least one clip, so all existing clips times the
        // group size, plus one, bounds the search; running out yields no free position.
        var attempts = tracks.Sum(t => t.Clips.Count) * Math.Max(1, group.Clips.Length) + 1;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var moved = next;
            // The candidate moves to where the pasted clip would start right after the overlapped
            // clip ends; offset 1 against a clip ending at 8 gives 7. Taking the maximum resolves
            // every overlap of the pass at once.
            foreach (var c in group.Clips.Where(c => c.Kind is TrackKind.Video or TrackKind.Subtitle))
                foreach (var o in tracks[row + c.Row].Clips)
                    if (o.Start < next + c.Offset + c.Duration - TimelineGeometry.TimeEpsilon && o.End > next + c.Offset + TimelineGeometry.TimeEpsilon)
                        moved = Math.Max(moved, o.End - c.Offset);
            // A pass that moves nothing leaves no overlap, so next is free, but it is still
            // dropped if any clip would then end past 604800.
            if (Math.Abs(moved - next) < TimelineGeometry.TimeEpsilon)
                return new(true, collision, overlap, group.Clips.All(c => next + c.Offset + c.Duration <= 604800) ? next : null);
            next = moved;
        }
        return new(true, collision, overlap, null);
    }

    public TimelineClip[] Paste(ClipGroup group, double time, int row, PasteMode mode)
    {
        // Outside NewTracks the clips land on existing rows row + c.Row, so those tracks must
        // allow capture edits first.
        if (mode != PasteMode.NewTracks && !CanEditCapture(tracks.Where((_, i) => group.Clips.Any(c => row + c.Row == i)))) return Array.Empty<TimelineClip>();
        if (group.Clips.Length == 0) return Array.Empty<TimelineClip>();
        if (ActiveCaptureSession is { } session && group.Clips.Any(c => c.SyncGroupId == session)) { CaptureEditBlocked?.Invoke(this, EventArgs.Empty); return Array.Empty<TimelineClip>(); }
        var check = CheckPaste(group, time, row);
        // NewTracks skips these conditions because its clips go onto fresh tracks; every other
        // mode needs its own condition from the check.
        if (mode != PasteMode.NewTracks &&
            (!check.Compatible || mode == PasteMode.Unchanged && check.TextCollision
             || mode == PasteMode.TrimText && !check.CanTrim || mode == PasteMode.NextFree && check.NextFree is null))
            throw new InvalidOperationException("Die Auswahl passt hier nicht unverändert hinein.");
        if (mode == PasteMode.NextFree) time = check.NextFree!.Value;
        if (!double.IsFinite(time) || time < 0 || group.Clips.Any(c => time + c.Offset + c.Duration > 604800)) throw new InvalidOperationException("Die Auswahl liegt außerhalb der Zeitleiste.");

        // Each distinct sync id gets one new id, so two clips sharing id A both get the same fresh
        // id and stay linked to each other but not to the originals.
        var links = group.Clips.Where(c => c.SyncGroupId is not null).Select(c => c.SyncGroupId!.Value).Distinct()
            .ToDictionary(l => l, _ => Guid.NewGuid());
        var ids = group.Clips.Select(c => (c, copy: new TimelineClip
        {
            Id = Guid.NewGuid(), Source = c.Source, Cue = c.Cue, Start = time + c.Offset, Duration = c.Duration,
            SourceOffset = c.SourceOffset, TextOverride = c.TextOverride, StyleOverride = c.StyleOverride,
            FadeIn = c.FadeIn, FadeOut = c.FadeOut, AudioOnly = c.AudioOnly, VttProfile = c.VttProfile,
            Appearance = c.Appearance, SyncGroupId = c.SyncGroupId is { } l ? links[l] : null,
            CaptureTimeOrigin = c.CaptureTimeOrigin
        })).ToArray();
        // TrimText shortens each pasted video or subtitle cue to end where the cue it meets begins
        // (CheckPaste has made sure that leaves at least 0.04 s).
        if (mode == PasteMode.TrimText)
            foreach (var (c, copy) in ids.Where(i => i.c.Kind is TrackKind.Video or TrackKind.Subtitle))
                copy.Duration = tracks[row + c.Row].Clips.Where(o => o.Start < copy.End - TimelineGeometry.TimeEpsilon && o.End > copy.Start + TimelineGeometry.TimeEpsilon)
                    .Select(o => o.Start - copy.Start).Append(copy.Duration).Min();
        var extra = new Dictionary<int, TimelineTrack>();
        if (mode == PasteMode.NewTracks)
        {
            // Effect rows come last so that their parent rows are already in extra when ParentRow
            // is looked up.
            foreach (var g in group.Clips.GroupBy(c => c.Row).OrderBy(g => g.First().Kind == TrackKind.Effect ? 1 : 0))
            {
                var kind = g.First().Kind;
                var t = new TimelineTrack(kind, kind == TrackKind.Subtitle ? "Untertitel" : kind.ToString());
                if (kind == TrackKind.Effect)
                {
                    var data = g.First();
                    // A copied parent row is preferred; otherwise the effect attaches to the first
                    // video track in the timeline.
                    var parent = data.ParentRow is { } pr && extra.TryGetValue(pr, out var copiedParent)
                        ? copiedParent
                        : tracks.FirstOrDefault(p => p.Kind == TrackKind.Video);
                    if (parent is not null && !CanEditCapture([parent])) return Array.Empty<TimelineClip>();
                    // A ParentRow copied as audio, subtitle or effect cannot host the FX track and
                    // is rejected like a missing parent.
                    if (parent is null || parent.Kind is TrackKind.Audio or TrackKind.Subtitle or TrackKind.Effect)
                        throw new InvalidOperationException("Die zugehörige visuelle Spur fehlt. Den Effekt auf eine vorhandene FX-Leiste einfügen.");
                    t.ParentId = parent.Id;
                }
                extra.Add(g.Key, t);
            }
        }
        // Raised only after every check that can return or throw, so listeners see it only when
        // tracks are about to change.
        Changing?.Invoke(this, EventArgs.Empty);
        if (extra.Count > 0)
        {
            // Swap targets are remapped only when new tracks are created, so a copied swap points at
            // the copy of its copied track and does not share state with the source.
            var exclusive = group.Clips.Where(c => c.OriginalTrackId != Guid.Empty).GroupBy(c => c.OriginalTrackId)
                .ToDictionary(g => g.Key, g => extra[g.First().Row].Id);
            var copied = ids;
            for (var n = 0; n < copied.Length; n++) copied[n].copy.Appearance = MetadataSwap.Remap(copied[n].copy.Appearance, exclusive);
        }
        // The per-kind counter is bumped before use, so with trackNumbers[Video] at 2 a new video
        // track becomes "Video 3".
        foreach (var t in extra.Values) { t.Name += " " + (++trackNumbers[t.Kind]); tracks.Add(t); }
        foreach (var c in ids)
            (mode == PasteMode.NewTracks ? extra[c.c.Row] : tracks[row + c.c.Row]).Clips.Add(c.copy);
        if (extra.Count > 0) NormalizeEffectTracks();
        PublishChange();
        return ids.Select(c => c.copy).ToArray();
    }

    /// <summary>
    /// Copies the selected tracks together with the FX tracks that belong to them.
    /// </summary>
    public TrackGroup CopyTracks(IEnumerable<TimelineTrack> selection)
    {
        var chosen = selection.ToHashSet();
        // Only direct FX children of the selection are added, since the candidates are
        // materialised before the set grows.
        foreach (var child in tracks.Where(t => t.ParentId is { } id && chosen.Any(p => p.Id == id)).ToArray())
            chosen.Add(child);
        // Tracks keep timeline order rather than selection order, and each clip keeps its absolute
        // start with row 0; the track's own id travels along so PasteTracks can relink parents.
        return new TrackGroup(tracks.Where(chosen.Contains).Select(t => new CopiedTrack(
            t.Kind, t.Name, t.Clips.Select(c => new GroupClip(
                c.Source, c.Cue, c.Start, c.Duration, c.SourceOffset, 0, t.Kind, c.TextOverride,
                c.StyleOverride, c.FadeIn, c.FadeOut, c.AudioOnly, c.VttProfile, c.Appearance,
                SyncGroupId: c.SyncGroupId, CaptureTimeOrigin: c.CaptureTimeOrigin)).ToArray(),
            t.Height, t.FadeIn, t.FadeOut, t.IsMuted, t.VolumeDb, t.ParentId, t.EffectOrder, t.LinkId, t.Id)).ToArray());
    }

    /// <summary>Atomically appends complete tracks and restores parent/FX relationships.</summary>
    public TimelineTrack[] PasteTracks(TrackGroup group, string copySuffix = "Kopie")
    {
        if (group.Tracks.Length == 0) return Array.Empty<TimelineTrack>();
        if (ActiveCaptureSession is { } session && group.Tracks.SelectMany(t => t.Clips).Any(c => c.SyncGroupId == session)) { CaptureEditBlocked?.Invoke(this, EventArgs.Empty); return Array.Empty<TimelineTrack>(); }
        var ids = group.Tracks.Where(t => t.Id is not null).ToDictionary(t => t.Id!.Value, _ => Guid.NewGuid());
        var links = group.Tracks.Where(t => t.LinkId is not null).Select(t => t.LinkId!.Value).Distinct()
            .ToDictionary(l => l, _ => Guid.NewGuid());
        var cueLinks = group.Tracks.SelectMany(t => t.Clips).Where(c => c.SyncGroupId is not null).Select(c => c.SyncGroupId!.Value)
            .Distinct().ToDictionary(l => l, _ => Guid.NewGuid());
        // A ParentId survives only when the parent track is in the group too; otherwise it becomes
        // null.
        var additions = group.Tracks.Select(src => new TimelineTrack(src.Kind, CopyName(src.Name, copySuffix),
            src.Clips.Select(c => c with { Row = 0, Id = Guid.NewGuid(),
                SyncGroupId = c.SyncGroupId is { } l ? cueLinks[l] : null }),
            src.Height, src.FadeIn, src.FadeOut, src.IsMuted, src.VolumeDb,
            src.ParentId is { } p && ids.TryGetValue(p, out var parentCopy) ? parentCopy : null, src.EffectOrder, src.LinkId is { } lid ? links[lid] : null, src.Id is { } original ? ids[original] : null)).ToArray();
        // Thrown before Changing, so a rejected paste leaves the timeline untouched.
        if (additions.Any(t => t.Kind == TrackKind.Effect && t.ParentId is null)) throw new InvalidOperationException("Die Zielspur der kopierten FX-Leiste fehlt. Bitte die übergeordnete Spur mitkopieren.");
        if (!CanEditCapture(tracks.Where(t => tracks.IndexOf(t) >= tracks.Count - additions.Length))) return Array.Empty<TimelineTrack>();
        Changing?.Invoke(this, EventArgs.Empty);
        tracks.AddRange(additions);
        NormalizeEffectTracks();
        foreach (var t in additions) trackNumbers[t.Kind]++;
        PublishChange();
        return additions;
    }

    /// <summary>
    /// insertionBoundary is an index into the current list, from 0 to Count; the selection and its
    /// FX children move there as one block in their present order.
    /// </summary>
    public bool MoveTracks(IEnumerable<TimelineTrack> selection, int insertionBoundary)
    {
        if (!CanEditCapture(selection)) return false;
        var chosen = selection.ToHashSet();
        foreach (var child in tracks.Where(t => t.ParentId is { } id && chosen.Any(p => p.Id == id)).ToArray()) chosen.Add(child);
        var ordered = tracks.Where(chosen.Contains).ToArray();
        if (ordered.Length == 0 || insertionBoundary < 0 || insertionBoundary > tracks.Count) return false;
        // Counting unselected tracks before the boundary turns it into an index into the list
        // without the selection; moving B in [A,B,C,D] to boundary 4 gives 3 and so [A,C,D,B].
        var adjusted = tracks.Take(insertionBoundary).Count(t => !chosen.Contains(t));
        var reordered = tracks.Where(t => !chosen.Contains(t)).ToList();
        reordered.InsertRange(adjusted, ordered);
        if (tracks.SequenceEqual(reordered)) return true;
        // NormalizeEffectTracks runs inside the change, so FX tracks moved away from their parent
        // are placed in front of it again.
        ChangeLive(() => { tracks.Clear(); tracks.AddRange(reordered); NormalizeEffectTracks(); }, false);
        return true;
    }

    /// <summary>Keeps every parent immediately after its FX tracks, numbered FX 1/2/... upwards from the parent.</summary>
    private void NormalizeEffectTracks()
    {
        // The rebuilt list holds only the non-effect tracks, in current order, and the tracks
        // whose ParentId names one of them.
        var visual = tracks.Where(t => t.Kind != TrackKind.Effect).ToArray();
        var ordered = new List<TimelineTrack>();
        // Restore each parent and its FX leaves in one pass.
        foreach (var parent in visual)
        {
            var leaves = tracks.Where(t => t.ParentId == parent.Id).ToArray();
            for (var n = 0; n < leaves.Length; n++)
            {
                var leaf = leaves[n];
                // A name counts as generated only if it matches the pattern with the old order
                // number, so renamed leaves keep their names.
                var isGenerated = leaf.Name == parent.Name + " · FX " + leaf.EffectOrder;
                // Leaves are numbered downwards in list order, so the one directly above the
                // parent is FX 1; with two leaves the first becomes FX 2.
                leaf.EffectOrder = leaves.Length - n;
                if (isGenerated) leaf.Name = parent.Name + " · FX " + leaf.EffectOrder;
            }
            ordered.AddRange(leaves);
            ordered.Add(parent);
        }
        tracks.Clear(); tracks.AddRange(ordered);
    }

    /// <summary>
    /// Removing a track also covers its direct FX children, in timeline order.
    /// </summary>
    public TimelineTrack[] TrackRemovalScope(TimelineTrack track) =>
        tracks.Where(t => t == track || t.ParentId == track.Id).ToArray();

    /// <summary>
    /// Ordering by start, then row, then id keeps clips that start together in a fixed order.
    /// </summary>
    public TimelineClip[] TrackRemovalClips(TimelineTrack track) =>
        TrackRemovalScope(track).SelectMany(t => t.Clips)
            .OrderBy(c => c.Start).ThenBy(RowOf).ThenBy(c => c.Id).ToArray();

    private bool IsPlaced(TimelineClip c) => RowOf(c) >= 0;

}
