/*
 * Handles the playback and live-capture side of timeline editing: linking capture clips into sync
 * groups, setting reverse, playback rate and audio settings, adding recorded segments, and
 * managing the recording session. While a session is active, its tracks and clips are locked, and
 * every public edit checks CanEditCapture first; that check raises CaptureEditBlocked so the UI
 * can react. Each edit runs its changes inside ChangeLive or between Changing and a publish call.
 * BeginCaptureSession must be called before AddCaptureSourceTrack, and EndCaptureSession clears
 * the active session together with the per-session layout caches.
 */
namespace DalraTra.Core;

public sealed partial class ProjectTimeline {
    /// <summary>
    /// Decides whether capture clip b belongs with a. It returns false when b is the same input in
    /// the same audio/video mode as a. Otherwise both must map timeline time to capture time the
    /// same way, within 1 ms. Example: a has Start 10, rate 1, offset 2 and b has Start 12, offset
    /// 4; both give 2 - 10 = 4 - 12 = -8, so they match.
    /// </summary>
    private static bool MatchingCaptureSegment(TimelineClip a, TimelineClip b) {
        if (b.Source.Capture == null) return false;
        var sameInput = a.Source.CaptureInputId is Guid first ? first == b.Source.CaptureInputId :
            a.Source.FilePath.Equals(b.Source.FilePath, StringComparison.OrdinalIgnoreCase);
        if (sameInput && a.AudioOnly == b.AudioOnly) return false;
        // With a session id, the origins are compared only when both clips carry one; otherwise
        // sharing the session is enough. Without a session id, b must have no session either and
        // the same Capture.
        return a.Source.CaptureSessionId is Guid sessionId
            ? b.Source.CaptureSessionId == sessionId
                && (a.CaptureTimeOrigin is double aOrigin && b.CaptureTimeOrigin is double bOrigin
                    ? Math.Abs(aOrigin + a.SourceOffset - a.Start * a.PlaybackRate
                        - (bOrigin + b.SourceOffset - b.Start * b.PlaybackRate)) < 0.001
                    : true)
            : b.Source.CaptureSessionId == null
                && a.Source.Capture == b.Source.Capture
                && Math.Abs(a.SourceOffset - a.Start * a.PlaybackRate
                    - (b.SourceOffset - b.Start * b.PlaybackRate)) < 0.001;
    }

    /// <summary>
    /// Breadth-first walk over companions and matching partners, so the result is the full
    /// transitive group and always includes the starting clip; the visited set stops cycles.
    /// </summary>
    private TimelineClip[] CaptureLinkMembers(TimelineClip clip) {
        var result = new HashSet<TimelineClip>();
        var pending = new Queue<TimelineClip>();
        pending.Enqueue(clip);
        while (pending.TryDequeue(out var current)) {
            if (!result.Add(current)) continue;
            foreach (var next in MediaCompanions(current).Concat(MatchingMediaPartners(current)))
                if (!result.Contains(next)) pending.Enqueue(next);
        }
        return [.. result];
    }

    public bool SetMediaLinked(TimelineClip clip, bool linked) {
        // The lock check comes first, so a blocked edit raises CaptureEditBlocked even when the
        // call would fail for another reason.
        if (!CanEditCapture(MediaCompanions(clip))) return false;
        if (RowOf(clip) < 0 || clip.Source.Kind != MediaKind.Video && clip.Source.Capture == null) return false;
        if (!linked) {
            var group = MediaCompanions(clip);
            // Unlinking clears the id on every companion, but only when the clip itself has a
            // group.
            if (clip.SyncGroupId == null) return false;
            ChangeLive(() => { foreach (var member in group) member.SyncGroupId = null; }, false);
            return true;
        }
        if (IsMediaLinked(clip)) return false;
        TimelineClip[] members;
        // Clips without a capture link to one matching partner and that partner's linked clips.
        // Capture clips gather their whole partner closure.
        if (clip.Source.Capture == null) {
            var partner = MatchingMediaPartner(clip);
            members = partner == null ? [clip]
                : LinkedClips([partner]).Append(clip).Distinct().ToArray();
        }
        else members = CaptureLinkMembers(clip);
        // A group needs at least two members. Each new link gets a fresh id, so it never merges
        // with an existing group.
        if (members.Length < 2 || !CanEditCapture(members)) return false;
        ChangeLive(() => {
            var id = Guid.NewGuid();
            foreach (var member in members) member.SyncGroupId = id;
        }, false);
        return true;
    }

    public void SetReverse(IEnumerable<TimelineClip> selection, bool reverse) {
        var targets = selection.Where(c => RowOf(c) >= 0 && HasSourceBounds(c)
            && c.IsReversed != reverse).Distinct().ToArray();
        // CanEditCapture on an empty list returns true without raising the event, so the empty
        // check can follow it.
        if (!CanEditCapture(targets) || targets.Length == 0) return;
        ChangeLive(() => {
            foreach (var c in targets) {
                // Missing Appearance or Playback values start from their defaults, so a
                // reverse-only change keeps every other setting.
                c.Appearance = (c.Appearance ?? AppearanceRules.Default) with {
                    Playback = (c.Appearance?.Playback ?? PlaybackSettings.Default) with { Reverse = reverse },
                };
            }
        }, false);
    }

    /// <summary>
    /// Works out how far later clips must move so that slowed-down clips do not overlap the next
    /// clip on their row. Groups are handled in ascending End order, and each group's shift is
    /// added to every clip starting at or after that End, so later groups see the earlier shifts.
    /// Example: a clip at 0 with length 10 goes from rate 1 to 0.5, giving expansion 10*(2-1)=10.
    /// With the next clip at 12, the shift is 10+10-12=8 for every clip starting at 10 or later.
    /// </summary>
    public Dictionary<TimelineClip, double> PlaybackRateShifts(IEnumerable<TimelineClip> selection, double rate) {
        PlaybackSettings.Validate(new PlaybackSettings(rate));
        var targets = LinkedClips(selection.Where(HasSourceBounds)).Where(HasSourceBounds).ToArray();
        var shifts = AllClips.ToDictionary(c => c, _ => 0.0);
        foreach (var group in targets.GroupBy(c => c.End).OrderBy(g => g.Key)) {
            var translation = 0.0;
            foreach (var clip in group) {
                var expansion = clip.Duration * (clip.PlaybackRate / rate - 1);
                // Speeding up shortens a clip, which never needs room, so only a positive
                // expansion can push neighbours.
                if (expansion <= 0) continue;
                var next = tracks[RowOf(clip)].Clips.Where(c => c != clip && c.Start >= clip.End - 1e-6)
                    .OrderBy(c => c.Start).FirstOrDefault();
                if (next != null) translation = Math.Max(translation,
                    clip.End + shifts[clip] + expansion - next.Start - shifts[next]);
            }
            if (translation <= 0.000001) continue;
            foreach (var clip in AllClips.Where(clip => clip.Start >= group.Key - 1e-6))
                shifts[clip] += translation;
        }
        // Only clips that actually move are returned; an empty result means no ripple is needed.
        return shifts.Where(p => p.Value > 0.000001).ToDictionary();
    }

    public void SetPlaybackRate(IEnumerable<TimelineClip> selection, double rate,
        bool rippleConfirmed = false) {
        if (!CanEditCapture(LinkedClips(selection))) return;
        PlaybackSettings.Validate(new PlaybackSettings(rate));
        // Companions are expanded here so that linked audio and video change rate together; clips
        // already at the target rate are skipped.
        var targets = selection.Where(c => RowOf(c) >= 0 && HasSourceBounds(c))
            .SelectMany(MediaCompanions).Distinct().Where(c => c.PlaybackRate != rate).ToArray();
        if (targets.Length == 0) return;
        var shifts = PlaybackRateShifts(targets, rate);
        if (!CanEditCapture(shifts.Keys)) return;
        // A needed ripple throws until the caller repeats the call with rippleConfirmed set, so
        // nothing is moved without confirmation.
        if (shifts.Count > 0 && !rippleConfirmed)
            throw new InvalidDataException("Nachfolgende Cues benötigen Platz. Verschiebung bestätigen / Confirm moving following cues.");
        // The limit is one week (604800 s): each clip's shifted start plus its new length must
        // stay within it.
        if (AllClips.Any(c => c.Start + shifts.GetValueOrDefault(c) +
            (targets.Contains(c) ? c.Duration * c.PlaybackRate / rate : c.Duration) > 7 * 24 * 3600))
            throw new InvalidDataException("Die neue Cue-Länge überschreitet die Zeitleiste / New cue length exceeds the timeline.");
        ChangeLive(() => {
            foreach (var (c, shift) in shifts) c.Start += shift;
            foreach (var c in targets) {
                // The ratio is old rate over new rate, so going from rate 1 to 2 gives 0.5 and a
                // 10 s clip becomes 5 s; the fades scale with it.
                var ratio = c.PlaybackRate / rate;
                c.Duration *= ratio;
                if (c.FadeIn is { } fadeIn) c.FadeIn = fadeIn * ratio;
                if (c.FadeOut is { } fadeOut) c.FadeOut = fadeOut * ratio;
                var appearance = c.Appearance ?? AppearanceRules.Default;
                c.Appearance = appearance with {
                    Playback = (appearance.Playback ?? PlaybackSettings.Default) with { Rate = rate },
                };
            }
        }, false);
    }

    public void SetAudioProcessing(IEnumerable<TimelineClip> selection,
        Func<PlaybackSettings,PlaybackSettings> change) {
        var targets = selection.Where(c => RowOf(c) >= 0 && HasAudio(c)).Distinct().ToArray();
        if (!CanEditCapture(targets)) return;
        // The change cannot alter Rate, which stays at the clip's current rate. Edits that leave
        // the settings unchanged are dropped, and every edit is validated before any clip is
        // touched.
        var edits = targets.Select(c => (c, change(c.Appearance?.Playback ?? PlaybackSettings.Default) with { Rate = c.PlaybackRate }))
            .Where(e => e.Item2 != (e.c.Appearance?.Playback ?? PlaybackSettings.Default)).ToArray();
        foreach (var (_, p) in edits) PlaybackSettings.Validate(p);
        if (edits.Length == 0) return;
        ChangeLive(() => { foreach (var (c, p) in edits) c.Appearance = (c.Appearance ?? AppearanceRules.Default) with { Playback = p }; }, false);
    }

    public TimelineClip[] AddCapture(IReadOnlyList<MediaAsset> sources, double start, double offset, double duration) {
        // A segment takes 1 to 4 sources, all from one capture, each with a distinct role. A
        // source without a role counts as Camera for video and Microphone for audio. The segment
        // must fit within a week and inside every source's length, with a 1 ms tolerance.
        if (sources.Count is < 1 or > 4 || sources.Any(s => s.Capture == null
            || s.Kind is not (MediaKind.Audio or MediaKind.Video)) ||
            sources.Select(s => s.CaptureSource ?? (s.Kind == MediaKind.Video ? CaptureSource.Camera : CaptureSource.Microphone))
                .Distinct().Count() != sources.Count ||
            sources.Select(s => s.Capture).Distinct().Count() != 1 ||
            !double.IsFinite(start + offset + duration) || start < 0 || offset < 0 || duration <= 0 ||
            start + duration > 7 * 24 * 3600 || sources.Any(s => !s.Duration.HasValue ||
            offset + duration > s.Duration.Value.TotalSeconds + 0.001))
            throw new InvalidDataException("Invalid capture segment.");
        var result = new List<TimelineClip>();
        Changing?.Invoke(this, EventArgs.Empty);
        // Screen sources are placed first, so any screen track exists before the camera clip is
        // added.
        foreach (var source in sources.OrderBy(s => s.CaptureSource == CaptureSource.Screen ? 0 : 1)) {
            var kind = source.Kind == MediaKind.Video ? TrackKind.Video : TrackKind.Audio;
            var name = source.CaptureSource switch {
                CaptureSource.Screen => "Live Screen",
                CaptureSource.SystemAudio => "Live PC Audio",
                _ => kind == TrackKind.Video ? "Live Camera" : "Live Microphone",
            };
            // A track is reused when it has the same kind and one of the fixed live names, so
            // later segments land on the same tracks.
            var track = tracks.FirstOrDefault(t => t.Kind == kind && t.Name == name);
            if (track == null) {
                track = EmptyTrack(kind);
                track.Name = name;
                if (source.CaptureSource == CaptureSource.Screen) {
                    var camera = tracks.FirstOrDefault(t => t.Name == "Live Camera" && t.Kind == TrackKind.Video);
                if (camera != null) {
                        // A new screen track is moved before the camera track, or before its first
                        // child track if that comes earlier in the list.
                        tracks.Remove(track);
                        var before = tracks.FindIndex(t => t == camera
                            || t.ParentId == camera.Id);
                        tracks.Insert(before, track);
                    }
                }
            }
            var clip = new TimelineClip(source, TimeSpan.FromSeconds(duration)) {
                Start = start, SourceOffset = offset,
            };
            // When a screen is captured in the same segment, the camera clip gets an appearance
            // built from 33% of the automatic export frame size.
            if (source.CaptureSource == CaptureSource.Camera
                && sources.Any(s => s.CaptureSource == CaptureSource.Screen)) {
                var frame = VideoExport.FrameSize(this, VideoAspectRatio.Auto);
                clip.Appearance = new CueAppearance(1, 1, frame.Width*0.33, frame.Height*0.33, 0.25, 0.25);
            }
            track.Clips.Add(clip);
            result.Add(clip);
        }
        PublishChange();
        return [.. result];
    }


    /// <summary>
    /// Gives an order rank used when placing session video tracks: camera 3, region 2, window 1,
    /// and every other kind 0.
    /// </summary>
    private static int CaptureLayer(CaptureInputKind kind) =>
        kind == CaptureInputKind.Camera ? 3 : kind == CaptureInputKind.Region ? 2
            : kind == CaptureInputKind.Window ? 1 : 0;

    public Guid? ActiveCaptureSession { get; private set; }
    public bool IsCapturePublication { get; private set; }
    public event EventHandler? CaptureEditBlocked;

    /// <summary>
    /// A track is locked only during an active session, when it, any of its clips, or its parent
    /// track belongs to that session.
    /// </summary>
    public bool IsCaptureLocked(TimelineTrack track) => ActiveCaptureSession is Guid id
        && (track.CaptureSessionId == id
        || track.Clips.Any(c => c.CaptureSessionId == id)
        || (track.ParentId is Guid parent
            ? tracks.Any(t => t.Id == parent && t.CaptureSessionId == id) : false));

    public bool IsCaptureLocked(TimelineClip clip) => tracks.Any(t =>
        t.Clips.Contains(clip) && IsCaptureLocked(t));

    public bool CanEditCapture(IEnumerable<TimelineClip> clips) =>
        CanEditCapture(tracks.Where(t => t.Clips.Intersect(clips).Any()));

    /// <summary>
    /// A single locked track blocks the whole selection and raises the event once.
    /// </summary>
    public bool CanEditCapture(IEnumerable<TimelineTrack> selected) {
        if (!selected.Any(IsCaptureLocked)) return true;
        CaptureEditBlocked?.Invoke(this, EventArgs.Empty);
        return false;
    }

    /// <summary>
    /// Finds the latest End among the clips of the session with the highest Sequence; it gives 0
    /// when there are no sessions or that session has no clips.
    /// </summary>
    public double LastCaptureSessionEnd => captureSessions
        .OrderByDescending(s => s.Sequence).FirstOrDefault() is { } last
        ? AllClips.Where(c => c.CaptureSessionId == last.Id).Select(c => c.End).DefaultIfEmpty(0).Max()
        : 0;

    public Guid BeginCaptureSession() {
        if (ActiveCaptureSession is not null) throw new InvalidOperationException(
            "A recording session is already active.");
        Changing?.Invoke(this, EventArgs.Empty);
        // Sequence numbers start at 1 and always exceed every existing one.
        var session = new ProjectCaptureSession(Guid.NewGuid(),
            captureSessions.Select(s => s.Sequence).DefaultIfEmpty(0).Max() + 1);
        captureSessions.Add(session);
        ActiveCaptureSession = session.Id;
        PublishChange();
        return session.Id;
    }

    public void EndCaptureSession() {
        // The layout caches belong to the session being ended, so they are cleared along with it.
        // Only ViewChanged is raised here, not Changing.
        ActiveCaptureSession = null;
        captureLayouts.Clear();
        editedCaptureLayouts.Clear();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public TimelineTrack AddCaptureSourceTrack(CaptureInput source) {
        if (ActiveCaptureSession is not Guid session) throw new InvalidOperationException("No recording session.");
        var track = new TimelineTrack(source.IsTitle ? TrackKind.Text
            : source.IsAudio ? TrackKind.Audio : TrackKind.Video,
            source.Name) {
            CaptureSessionId = session, CaptureInputId = source.Id,
            CaptureRole = source.IsTitle ? null : source.Role,
        };
        Changing?.Invoke(this, EventArgs.Empty);
        // By default the track goes after the last track of its kind; FindLastIndex gives -1 when
        // there is none, so it goes at index 0.
        var before = tracks.FindLastIndex(t => t.Kind == track.Kind) + 1;
        if (source.Role == CaptureSource.Screen) {
            var companion = tracks.FindIndex(t => t.CaptureSessionId == session
                && t.CaptureRole == CaptureSource.Camera);
            if (companion >= 0) before = companion;
        }
        // This rule runs after the screen rule and overrides it. A video track goes before the
        // first session video track of a higher layer. Example: with window (1) and camera (3)
        // tracks present, a region (2) track is inserted before the camera track.
        if (track.Kind == TrackKind.Video) {
            var front = tracks.FindIndex(t => t.Kind == TrackKind.Video
                && t.CaptureSessionId == session
                && captureKinds.TryGetValue(t.Id,out var existing)
                && CaptureLayer(existing)
                    > CaptureLayer(source.Kind));
            if (front >= 0) before = front;
        }
        // The kind is stored by track id so that later inserts can compare layers.
        captureKinds[track.Id] = source.Kind;
        tracks.Insert(before, track);
        // The layout size comes from the screen size, then the format size, then 1920x1080.
        UpdateCaptureLayoutSize(track,source.Screen?.Width
            ?? source.Format?.Width ?? 1920,source.Screen?.Height
            ?? source.Format?.Height ?? 1080);
        if (source.Layout is { }layout
            && CaptureLayout(track) is { }videoClip)
            SetCaptureLayout(videoClip,layout);
        PublishCaptureChange();
        return track;
    }
}
