/*
 * Holds the timeline operations that change tracks and clips, plus the conversion of the whole
 * timeline to and from a StudioProject. Most edits follow one order: validate and either return or
 * throw, raise Changing as the undo checkpoint, change the state, then publish through
 * PublishChange. Interactive setters go through ChangeLive, which scopes the IsLiveChange and
 * IsAudioChange flags around that sequence. Capture edits check ActiveCaptureSession or
 * CanEditCapture, and publish through PublishCaptureChange so IsCapturePublication is set while
 * listeners run. Capture writes sources as an indexed list that Restore reads back by index.
 */
using System.Linq;

namespace DalraTra.Core;

public sealed partial class ProjectTimeline
{
    public TimelineClip AddCaptureSegment(TimelineTrack track, MediaAsset source, double start,
        double offset, double duration)
    {
        // Every check runs before Changing, so rejected input throws without leaving an undo
        // checkpoint. The seven-day cap is 604800 seconds. The source may be overrun by up to 2
        // ms: with a 10 s source, offset 4 and duration 6.001 give 10.001, which passes. Audio
        // sources must go on audio tracks, and non-audio sources on non-audio tracks.
        if (!tracks.Contains(track) || track.CaptureSessionId != ActiveCaptureSession ||
            ActiveCaptureSession is null || source.CaptureSessionId != ActiveCaptureSession ||
            source.CaptureInputId != track.CaptureInputId || source.Capture is null ||
            !double.IsFinite(start + offset + duration) || start < 0 || offset < 0 ||
            duration <= 0 || start + duration > 7 * 24 * 60 * 60 ||
            !source.Duration.HasValue || offset + duration > source.Duration.Value.TotalSeconds + 0.002 ||
            (source.Kind == MediaKind.Audio) != (track.Kind == TrackKind.Audio))
            throw new InvalidDataException("Invalid capture segment.");
        Changing?.Invoke(this, EventArgs.Empty);
        var clip = new TimelineClip(source, TimeSpan.FromSeconds(duration))
        {
            Start = start,
            SourceOffset = offset,
            CaptureTimeOrigin = start - offset,
            CaptureSessionId = ActiveCaptureSession,
            Appearance = CaptureLayout(track)?.Appearance
               ?? track.Clips.OrderBy(c => c.Start).LastOrDefault()?.Appearance
        };
        track.Clips.Add(clip);
        // Published as a capture change, so listeners see IsCapturePublication set while they
        // handle it.
        PublishCaptureChange();
        return clip;
    }

    public void ReplaceCaptureSource(TimelineTrack track, CaptureInput source)
    {
        // Both track and source must belong to the active session and have the same id, and the
        // audio and title natures of track and source must agree.
        if (ActiveCaptureSession is null || track.CaptureSessionId != ActiveCaptureSession ||
            source.Id != track.CaptureInputId || track.Kind == TrackKind.Audio != source.IsAudio ||
            track.Kind == TrackKind.Text != source.IsTitle)
            throw new InvalidOperationException("Invalid capture source replacement.");
        track.Name = source.Name;
        // Title sources clear the role rather than copying it.
        track.CaptureRole = source.IsTitle ? null : source.Role;
        // Raises only ViewChanged, with no Changing or PublishChange, so this rename leaves no
        // undo checkpoint.
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RelocateCapturedSources(
        IReadOnlyDictionary<string, MediaAsset> replacements,
        bool recordingStorageTransfer = false)
    {
        // Clips are matched by their current file path, which is a key in the replacement map.
        var capture = AllClips.Where(c => replacements.ContainsKey(c.Source.FilePath)).ToArray();
        // The recording-storage transfer bypasses the capture edit gate; any other call silently
        // does nothing when the gate refuses.
        if (!recordingStorageTransfer && !CanEditCapture(capture)) return;
        // Every clip is checked before any is changed, so a mismatched capture throws with no clip
        // relocated.
        foreach (var clip in capture)
        {
            var replacement = replacements[clip.Source.FilePath];
            if (clip.Source.Capture is null || clip.Source.Capture != replacement.Capture)
                throw new InvalidDataException("Invalid recording relocation.");
        }
        foreach (var clip in capture)
            clip.Source = clip.Source with { FilePath = replacements[clip.Source.FilePath].FilePath };
        // Publishes once the gate passes, even when no clip matched.
        PublishCaptureChange();
    }

    private void PublishCaptureChange()
    {
        // The flag stays set only while PublishChange runs, and finally clears it even if a
        // listener throws.
        IsCapturePublication = true;
        try { PublishChange(); }
        finally { IsCapturePublication = false; }
    }
    public IReadOnlyList<TimelineTrack> Tracks => tracks.AsReadOnly();
    public VideoAspectRatio AspectRatio { get; private set; } = VideoAspectRatio.Auto;
    public ExportColorMode? ColorMode { get; private set; }
    /// <summary>Starts at 203 nits, the reference white a new project file also carries.</summary>
    public double SdrReferenceWhiteNits { get; private set; } = GeneratedHdr.ReferenceWhite;

    /// <summary>
    /// Keeps the current reference white and changes only the mode.
    /// </summary>
    public void SetColorMode(ExportColorMode? mode)
        => SetColorSettings(mode, SdrReferenceWhiteNits);

    public void SetColorSettings(ExportColorMode? mode, double referenceWhiteNits)
    {
        // A null mode passes; a non-null value outside the enum throws.
        if (mode is not null && !Enum.IsDefined(mode.Value))
            throw new ArgumentOutOfRangeException(nameof(mode));
        if (!ExportColor.ValidReferenceWhite(referenceWhiteNits))
            throw new ArgumentOutOfRangeException(nameof(referenceWhiteNits));
        // Both values change inside one ChangeLive call, so one checkpoint and one publication
        // cover them; an unchanged pair raises nothing.
        if (mode != ColorMode || referenceWhiteNits != SdrReferenceWhiteNits)
            ChangeLive(() =>
            {
                ColorMode = mode;
                SdrReferenceWhiteNits = referenceWhiteNits;
            });
    }

    public void SetAspectRatio(VideoAspectRatio ratio)
    {
        // Undefined values throw; setting the current ratio again raises no event.
        if (!Enum.IsDefined(ratio)) throw new ArgumentOutOfRangeException(nameof(ratio));
        if (ratio == AspectRatio) return;
        ChangeLive(() => AspectRatio = ratio);
    }

    public event EventHandler? Changed;

    /// <summary>Published immediately before accepted changes (undo checkpoint).</summary>
    public event EventHandler? Changing;
    /// <summary>
    /// In this file it is raised only by ReplaceCaptureSource.
    /// </summary>
    public event EventHandler? ViewChanged;

    /// <summary>True while accepted edits are an uninterrupted volume nudge: callers
    /// re-render only the audio mix then (moving "Lautstärke" must not rebuild video).
    /// False at the end of an interactive change and always for structural edits.</summary>
    public bool IsAudioChange { get; private set; }

    /// <summary>True while accepted edits are an uninterrupted drag (slider, color or
    /// spin-box) whose changes are an unbroken burst. Consumers may then rate-limit
    /// their response and MUST force the trailing real state once the burst ends.</summary>
    public bool IsLiveChange { get; private set; }

    /// <summary>
    /// Applies one interactive edit with the live flag set (cleared when <paramref name="coalesce"/>
    /// is false, for a one-off edit no consumer may rate-limit) and restores the previous
    /// flags afterwards. Undo still checkpoints each burst increment.
    /// </summary>
    private void ChangeLive(Action change, bool audioOnly = false, bool coalesce = true)
    {
        // The previous flags are saved so that a nested call restores the outer state instead of
        // clearing it.
        var live = IsLiveChange;
        var audio = IsAudioChange;
        IsLiveChange = coalesce;
        IsAudioChange = audioOnly;
        // Finally restores the flags even when the change or a listener throws.
        try
        {
            Changing?.Invoke(this, EventArgs.Empty);
            change();
            PublishChange();
        }
        finally
        {
            IsLiveChange = live;
            IsAudioChange = audio;
        }
    }

    public int ClipCount => tracks.Sum(t => t.Clips.Count);

    /// <summary>Places media on an empty track of its kind.
    /// Video with sound receives a linked audio-only clip.</summary>
    public TimelineClip AddOnOwnTrack(MediaAsset source)
    {
        // Images get five seconds; other kinds use the source duration, and an unknown duration
        // becomes 0, which the next check rejects.
        var duration = source.Kind == MediaKind.Image ? 5 : source.Duration?.TotalSeconds ?? 0;
        if (!double.IsFinite(duration) || duration <= 0)
            throw new MediaImportException(
                "Die Dauer ist unbekannt. Die Datei bleibt in der Bibliothek, kann aber noch nicht auf die Zeitleiste.");
        var kind = KindFor(source);
        // Text and title assets give one clip per cue, each starting at its cue start and lasting
        // End minus Start; an asset without cues throws before any checkpoint.
        var clips = source.Kind is MediaKind.Text or MediaKind.Title
            ? source.TextDocument?.Cues is { Count: > 0 } cues
                ? cues.Select(c => new TimelineClip(source, TimeSpan.FromSeconds(c.End - c.Start), c)
                    { Start = c.Start }).ToList()
                : throw new MediaImportException("Keine Textzeilen gefunden.")
            : [new TimelineClip(source, TimeSpan.FromSeconds(duration))];
        Changing?.Invoke(this, EventArgs.Empty);
        EmptyTrack(kind).Clips.AddRange(clips);
        // Video with a non-blank audio codec also gets an audio-only clip of the same length on an
        // empty audio track, linked to the first clip by a new shared SyncGroupId.
        if (source.Kind == MediaKind.Video && !string.IsNullOrWhiteSpace(source.AudioCodec))
        {
            var group = Guid.NewGuid();
            clips[0].SyncGroupId = group;
            EmptyTrack(TrackKind.Audio).Clips.Add(new TimelineClip(source,
                TimeSpan.FromSeconds(duration))
            { AudioOnly = true, SyncGroupId = group });
        }
        PublishChange();
        // For text assets this is the clip of the first cue in document order.
        return clips[0];
    }

    private TimelineTrack EmptyTrack(TrackKind kind)
    {
        // Reuses the first clipless track of the kind that capture does not lock.
        var track = tracks.FirstOrDefault(t => t.Kind == kind && t.Clips.Count == 0 && !IsCaptureLocked(t));
        if (track is null)
        {
            track = new TimelineTrack(kind,
                $"{(kind == TrackKind.Subtitle ? "Untertitel" : kind.ToString())} {++trackNumbers[kind]}");
            var last = tracks.FindLastIndex(t => t.Kind == kind);
            // The new track goes after the last track of its kind; with none, before the first
            // track whose kind has a larger enum value, or at the end.
            var index = last >= 0 ? last + 1 : tracks.FindIndex(t => t.Kind > kind);
            tracks.Insert(index < 0 ? tracks.Count : index, track);
        }
        return track;
    }

    /// <summary>
    /// Text assets map to subtitle tracks and title assets to text tracks; video, images and any
    /// unlisted kind go to video tracks.
    /// </summary>
    private static TrackKind KindFor(MediaAsset source) => source.Kind switch
    {
        MediaKind.Audio => TrackKind.Audio,
        MediaKind.Text => TrackKind.Subtitle,
        MediaKind.Title => TrackKind.Text,
        MediaKind.Effect => TrackKind.Effect,
        MediaKind.Graphic => TrackKind.Graphic,
        _ => TrackKind.Video
    };
    public static bool Accepts(TimelineTrack track, TimelineClip clip) =>
        track.Kind == (clip.AudioOnly ? TrackKind.Audio : KindFor(clip.Source));

    public static bool HasAudio(TimelineClip clip) =>
        clip.AudioOnly || clip.Source.Kind == MediaKind.Audio;

    public void SetVttProfile(TimelineTrack track, VttPreviewProfile profile)
    {
        // An unknown track or undefined profile is ignored without an error.
        if (!tracks.Contains(track) || !Enum.IsDefined(profile)) return;
        // Only VTT clips that differ from the profile change; if none differ, no event is raised.
        var cues = track.Clips.Where(SubtitleAppearance.IsVtt).Where(c => c.VttProfile != profile)
            .ToArray();
        if (cues.Length == 0) return;
        ChangeLive(() => { foreach (var c in cues) c.VttProfile = profile; });
    }

    public void SetTrackVolume(TimelineTrack track, double decibels)
    {
        // The capture gate is checked over every linked track before the track itself is
        // validated.
        if (!CanEditCapture(LinkedTracks(track))) return;
        // The accepted range is -60 to +12 dB; when every linked track already has the value,
        // nothing is raised.
        if (!tracks.Contains(track) || track.Kind != TrackKind.Audio ||
            !double.IsFinite(decibels) || decibels is < -60 or > 12 ||
            LinkedTracks(track).All(t => t.VolumeDb == decibels)) return;
        // Linked tracks all get the value, and audioOnly tells consumers to re-render only the
        // mix.
        ChangeLive(() => { foreach (var linked in LinkedTracks(track)) linked.VolumeDb = decibels; },
            audioOnly: true);
    }

    public void SetTrackMuted(TimelineTrack track, bool muted)
    {
        // Linked tracks are muted or unmuted together, and nothing is raised when all already
        // match.
        if (!CanEditCapture(LinkedTracks(track))) return;
        if (!tracks.Contains(track) || track.Kind != TrackKind.Audio ||
            LinkedTracks(track).All(t => t.IsMuted == muted)) return;
        ChangeLive(() => { foreach (var linked in LinkedTracks(track)) linked.IsMuted = muted; },
            audioOnly: true);
    }

    public bool TryMove(TimelineClip clip, TimelineTrack destination, double start, out string reason)
    {
        // Reason stays empty when the move succeeds.
        reason = "";
        var source = tracks.FirstOrDefault(t => t.Clips.Contains(clip));
        if (source is null || !tracks.Contains(destination) || !double.IsFinite(start) || start < 0 ||
             start + clip.Duration > 7 * 24 * 60 * 60)
        {
            reason = "Dieser Clip kann hier nicht abgelegt werden (Zeitleiste: maximal 7 Tage).";
            return false;
        }
        if (!Accepts(destination, clip))
        {
            reason = "Audio gehört auf Audio-, Text auf Text- und Video/Bilder auf Videospuren.";
            return false;
        }
        // A drop on the same track within a microsecond of the current start counts as success and
        // raises nothing.
        if (ReferenceEquals(source, destination) && Math.Abs(clip.Start - start) < 1e-6) return true;
        // MoveGroup receives a time delta and a track-index delta: a clip at 3 s on track 1
        // dropped at 5 s on track 3 gives (2, 2).
        var accepted = MoveGroup([clip], start - clip.Start,
            tracks.IndexOf(destination) - tracks.IndexOf(source));
        if (!accepted)
            reason = "Verankerte Cues würden außerhalb der Zeitleiste liegen / Linked cues would leave the timeline.";
        return accepted;
    }

    public IReadOnlyList<TimelineTransition> Transitions(TimelineTrack track)
    {
        // OrderBy is stable, so clips with equal starts keep their list order and the earlier one
        // is the outgoing clip.
        var clips = track.Clips.OrderBy(c => c.Start).ToArray();
        var result = new List<TimelineTransition>();
        for (var b = 1; b < clips.Length; b++)
        {
            var incoming = clips[b];
            for (var a = 0; a < b; a++)
            {
                var outgoing = clips[a];
                // Every earlier clip that still runs past the incoming start gives a transition
                // over the overlap: A at 0–10 and B at 8–12 give 8–10, and a clip C at 9–11 gives
                // one transition with each of A and B.
                var end = Math.Min(outgoing.End, incoming.End);
                if (end > incoming.Start) result.Add(new(outgoing, incoming, incoming.Start, end));
            }
        }
        return result;
    }

    public bool RemoveEmptyTrack(TimelineTrack track)
    {
        if (!CanEditCapture([track])) return false;
        // Fails when the track or any of its child tracks holds a clip; empty children are removed
        // together with it.
        if (track.Clips.Count > 0 || !tracks.Contains(track) ||
            tracks.Any(t => t.ParentId == track.Id && t.Clips.Count > 0)) return false;
        Changing?.Invoke(this, EventArgs.Empty);
        tracks.RemoveAll(t => ReferenceEquals(t, track) || t.ParentId == track.Id);
        PublishChange();
        return true;
    }

    /// <summary>
    /// Removes the track with its effect tracks and every clip on them, once the user has seen
    /// TrackRemovalClips; false when capture locks any of them or the track is gone.
    /// </summary>
    public bool RemoveTrackReviewed(TimelineTrack track)
    {
        var scope = TrackRemovalScope(track);
        // The scope is computed before the membership check and is gated as a whole by capture.
        if (!tracks.Contains(track) || !CanEditCapture(scope)) return false;
        Changing?.Invoke(this, EventArgs.Empty);
        tracks.RemoveAll(t => scope.Contains(t));
        PublishChange();
        return true;
    }

    public void Remove(TimelineClip clip)
    {
        // The capture gate runs first; a clip found on no track raises nothing.
        if (!CanEditCapture([clip])) return;
        foreach (var track in tracks)
        {
            if (!track.Clips.Contains(clip)) continue;
            Changing?.Invoke(this, EventArgs.Empty);
            track.Clips.Remove(clip);
            PublishChange();
            break;
        }
    }

    /// <summary>
    /// The project state Restore reads back: every track and clip, with each clip pointing at its
    /// source by index. Sources are the given ones in order, then any clip source whose path none
    /// of them has (paths compared without case). The version is 7 unless a kinetic graphic needs
    /// format 12, 13 or 14.
    /// </summary>
    public StudioProject Capture(string name, MediaAsset[] sources)
    {
        // DistinctBy keeps the first occurrence, so a given source wins over a clip source whose
        // path differs only in case.
        var all = sources.Concat(AllClips.Select(c => c.Source))
            .DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToArray();
        var index = all.Select((s, i) => (s.FilePath, i))
            .ToDictionary(s => s.FilePath, s => s.i, StringComparer.OrdinalIgnoreCase);
        // Each clip stores the index of its source, looked up by path without case.
        var projected = tracks.Select(track => new ProjectTrack(track.Kind, track.Name,
            track.Clips.Select(c => new ProjectClip(index[c.Source.FilePath], c.Start, c.Duration,
                c.Cue is { } cue ? CueIndex(c.Source, cue) : null,
                c.Id, c.SourceOffset, c.TextOverride, c.StyleOverride, c.Number, c.FadeIn, c.FadeOut, c.AudioOnly,
                c.VttProfile, c.Appearance, c.SyncGroupId, c.CaptureSessionId, c.CaptureTimeOrigin, c.Still)).ToArray(),
            track.Id, track.Height, track.FadeIn, track.FadeOut, track.IsMuted, track.VolumeDb, track.ParentId,
            track.EffectOrder, track.LinkId)).ToArray();
        var graphics = AllClips.Select(c => c.Appearance?.Graphic).ToArray();
        // The highest format any graphic requires wins.
        var version = graphics.Any(KineticSettings.RequiresVersion14) ? 14
            : graphics.Any(KineticSettings.RequiresVersion13) ? 13
            : graphics.Any(KineticSettings.RequiresVersion12) ? 12 : 7;
        // A cue is found by identity in its own clip's document, the list Restore took it from.
        static int? CueIndex(MediaAsset source, TextCue cue)
        {
            var cues = source.TextDocument?.Cues ?? [];
            for (var i = 0; i < cues.Count; i++) if (ReferenceEquals(cues[i], cue)) return i;
            // Null is stored when the cue is not in its source's document.
            return null;
        }
        return new StudioProject(version, name, all, projected, AspectRatio: AspectRatio, CaptureSessions: [.. captureSessions],
            ColorMode: ColorMode, SdrReferenceWhiteNits: SdrReferenceWhiteNits);
    }

    public void Restore(StudioProject project)
    {
        // Validation and upgrade run before any field is overwritten, so a project that fails
        // validation leaves the timeline as it was.
        ProjectStorage.Validate(project);
        project = ProjectStorage.Upgrade(project);
        AspectRatio = project.AspectRatio;
        ColorMode = project.ColorMode;
        SdrReferenceWhiteNits = project.SdrReferenceWhiteNits;
        // All capture state is cleared, so no capture session is active after a restore.
        ActiveCaptureSession = null;
        captureKinds.Clear();
        captureLayouts.Clear();
        editedCaptureLayouts.Clear();
        captureSessions.Clear();
        captureSessions.AddRange(project.CaptureSessions ?? []);
        tracks.Clear();
        foreach (var projected in project.Tracks)
        {
            var track = new TimelineTrack(projected.Kind, projected.Name)
            {
                Id = projected.Id == Guid.Empty ? Guid.NewGuid() : projected.Id,
                Height = projected.Height,
                FadeIn = projected.FadeIn,
                FadeOut = projected.FadeOut,
                IsMuted = projected.IsMuted,
                VolumeDb = projected.VolumeDb,
                ParentId = projected.ParentId,
                EffectOrder = projected.EffectOrder,
                LinkId = projected.LinkId
            };
            foreach (var cp in projected.Clips)
            {
                // The stored source index reads project.Sources, and a cue index reads that
                // source's text document.
                var source = project.Sources[cp.Source];
                track.Clips.Add(new TimelineClip(source, TimeSpan.FromSeconds(cp.Duration),
                    cp.Cue is int cue ? source.TextDocument!.Cues[cue] : null)
                {
                    Start = cp.Start,
                    Id = cp.Id == Guid.Empty ? Guid.NewGuid() : cp.Id,
                    SourceOffset = cp.SourceOffset,
                    TextOverride = cp.TextOverride,
                    StyleOverride = cp.StyleOverride,
                    Number = cp.Number,
                    FadeIn = cp.FadeIn,
                    FadeOut = cp.FadeOut,
                    AudioOnly = cp.AudioOnly,
                    VttProfile = cp.VttProfile,
                    Appearance = cp.Appearance,
                    SyncGroupId = cp.SyncGroupId,
                    CaptureSessionId = cp.CaptureSessionId,
                    CaptureTimeOrigin = cp.CaptureTimeOrigin,
                    Still = cp.Still
                });
            }
            tracks.Add(track);
        }
        // Counters resume from the trailing number of each name: "Audio 2" and "Audio 5" give 5,
        // so the next new track is "Audio 6"; names without a number count as 0.
        foreach (var kind in Enum.GetValues<TrackKind>())
            trackNumbers[kind] = tracks.Where(t => t.Kind == kind)
                .Select(t => int.TryParse(t.Name.Split(' ').Last(), out var number) ? number : 0)
                .DefaultIfEmpty(0).Max();
        // No Changing is raised, so the restore itself leaves no undo checkpoint.
        PublishChange();
    }

    public double SnapStart(TimelineClip clip, TimelineTrack target, double proposed,
        double tolerance)
    {
        // Candidates are the end of each other clip, the start that makes this clip end where
        // another begins, and zero; only non-negative ones within tolerance count.
        proposed = Math.Max(0, proposed);
        // With a 4 s clip, another clip at 10–15, proposed 5.8 and tolerance 0.5, the candidates
        // are 15, 6 and 0, so 6 is returned; with no candidate, the clamped proposal is returned.
        return target.Clips.Where(c => !ReferenceEquals(c, clip))
            .SelectMany(c => new[] { c.End, c.Start - clip.Duration })
            .Append(0).Where(t => t >= 0 && Math.Abs(t - proposed) <= tolerance)
            .OrderBy(t => Math.Abs(t - proposed)).Cast<double?>().FirstOrDefault()
            ?? proposed;
    }
}
