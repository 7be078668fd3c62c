/*
 * Implements editing operations on the project timeline: trimming clips together with their linked
 * partners, renaming, collapsing and linking tracks, appearance, fade, style and metadata edits,
 * effect and graphic rows with generated cues, and live-capture titles and layouts. Most edits
 * first ask CanEditCapture and refuse or throw while a live capture locks the target. They
 * validate every input before touching state, then either run the mutation inside ChangeLive or
 * raise Changing, mutate, and publish once. The shared state is the ordered tracks list, per-kind
 * row counters and the capture layout caches keyed by track id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalraTra.Core;

public sealed partial class ProjectTimeline
{
    /// <summary>
    /// Layout clips per capture video track id, created lazily by CaptureLayout and reused on later
    /// calls.
    /// </summary>
    private readonly Dictionary<Guid, TimelineClip> captureLayouts = [];
    /// <summary>
    /// Track ids whose layout was edited; CaptureLayout leaves their Appearance alone and
    /// recomputes the default for all others on every call.
    /// </summary>
    private readonly HashSet<Guid> editedCaptureLayouts = [];
    // Store valid captured session metadata in the suite-owned project instead of MediaAsset: live title cues
    // carry the session id even after the temporary facade asset has been disposed.
    private readonly List<ProjectCaptureSession> captureSessions = [];
    private readonly Dictionary<Guid, CaptureInputKind> captureKinds = [];
    /// <summary>
    /// Thrown by AddEffectTrack and AddGenerated when CanEditCapture refuses; other edits just
    /// return.
    /// </summary>
    public const string CaptureLockMessage =
        "Dieser Capture-Cue ist während der laufenden Live-Capture-Session gesperrt. / This capture cue is locked until the live session ends.";
    /// <summary>
    /// Order is the display order; AddEffectTrack inserts into the middle, while AddGraphicTrack
    /// appends.
    /// </summary>
    private readonly List<TimelineTrack> tracks = [];
    // Every kind starts at 0, so a fresh timeline can add its first track before any Restore.
    private readonly Dictionary<TrackKind, int> trackNumbers = Enum.GetValues<TrackKind>().ToDictionary(kind => kind, _ => 0);
    // Only video and audio media carry a source range to trim.
    public static bool HasSourceBounds(TimelineClip clip)
    {
        var kind = clip.Source.Kind;
        return kind is MediaKind.Video or MediaKind.Audio;
    }

    /// <summary>
    /// A non-finite delta is rejected before any anchor is evaluated, and ToArray computes every
    /// result eagerly so callers can inspect them before applying any.
    /// </summary>
    public static TrimResult[] CalculateTrim(IEnumerable<TrimAnchor> anchors, double delta, bool left)
    {
        if (!double.IsFinite(delta)) throw new ArgumentOutOfRangeException(nameof(delta));
        return anchors.Select(anchor => CalculateTrim(anchor, delta, left)).ToArray();
    }

    /// <summary>
    /// Returns false when a capture lock refuses, or when the trim would move nothing; otherwise
    /// all clips change under one Changing/PublishChange pair.
    /// </summary>
    public bool TrimGroup(IEnumerable<TrimAnchor> anchors, double delta, bool left)
    {
        if (!CanEditCapture(LinkedClips(anchors.Select(a => a.Clip)))) return false;
        // Linked clips join the trim alongside the selected anchors.
        var original = anchors.ToArray();
        // Anchors come first, then each linked clip not already selected, wrapped with
        // TrimAnchor.Of so it trims by the same delta.
        IEnumerable<TrimAnchor> group = [.. original,
            .. LinkedClips(original.Select(a => a.Clip)).Where(c => !original.Any(a => a.Clip == c)).Select(TrimAnchor.Of)];
        // Dragging the right edge of a single still on its own video track resizes the still
        // itself through ResizeStill, and linked clips are not trimmed along.
        if (!left && original.Length == 1 && original[0].Clip.Still is { } still
            && RowOf(original[0].Clip) >= 0 && tracks[RowOf(original[0].Clip)].Id == still.VideoTrackId)
        {
            var edit = CalculateTrim(original, delta, false)[0];
            return ResizeStill(original[0].Clip, edit.Duration);
        }
        // Clips that are no longer on any row are dropped from the edit.
        var results = CalculateTrim(group, delta, left).Where(e => RowOf(e.Clip) >= 0).ToArray();
        // Differences of 1e-7 s or less count as no change, so float noise from a zero-effect drag
        // publishes nothing.
        if (!results.Any(e => Math.Abs(e.Clip.Start - e.Start) > 0.0000001
            || Math.Abs(e.Clip.Duration - e.Duration) > 0.0000001
            || Math.Abs(e.Clip.SourceOffset - e.SourceOffset) > 0.0000001)) return false;
        // Every result is computed before Changing fires, so a throwing trim leaves no clip
        // half-moved.
        Changing?.Invoke(this, EventArgs.Empty);
        foreach (var edit in results)
        {
            edit.Clip.Start = edit.Start;
            edit.Clip.Duration = edit.Duration;
            edit.Clip.SourceOffset = edit.SourceOffset;
        }
        PublishChange();
        return true;
    }

    /// <summary>
    /// Returns false for an unknown track, an unchanged name, or a trimmed name that is empty or
    /// longer than 200 characters.
    /// </summary>
    public bool RenameTrack(TimelineTrack track, string name)
    {
        if (!CanEditCapture([track])) return false;
        name = name.Trim();
        if (!tracks.Contains(track) || name.Length is <= 0 or > 200 || name == track.Name) return false;
        ChangeLive(() =>
        {
            // Example: renaming "Video 1" to "Intro" turns child "Video 1 · FX 2" into "Intro · FX
            // 2", while a child renamed "Glow" keeps its name.
            string oldName = track.Name;
            track.Name = name;
            // Only effect children still at the inherited default follow, keeping custom names.
            foreach (var fx in EffectTracks(track))
                if (fx.Name == oldName + " · FX " + fx.EffectOrder) fx.Name = name + " · FX " + fx.EffectOrder;
        }, coalesce: false);
        return true;
    }
    /// <summary>
    /// Collapsing is view state: it raises ViewChanged rather than Changing, so no edit is
    /// published.
    /// </summary>
    public void SetTrackCollapsed(TimelineTrack track, bool collapsed)
    {
        if (!tracks.Contains(track) || track.IsCollapsed == collapsed) return;
        track.IsCollapsed = collapsed;
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Replaces the collapse state of every track at once; ids not matching a track are ignored,
    /// and ViewChanged fires even when nothing changed.
    /// </summary>
    public void RestoreCollapsedTracks(IEnumerable<Guid> ids)
    {
        var set = ids.ToHashSet();
        foreach (var track in tracks) track.IsCollapsed = set.Contains(track.Id);
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Only the direct parent counts: a track is hidden when its parent track is collapsed.
    /// </summary>
    public bool IsTrackHidden(TimelineTrack track)
        => track.ParentId is { } id && tracks.Any(t => t.Id == id && t.IsCollapsed);
    /// <summary>
    /// Example: a hidden track is 0, a collapsed one 32, and an open unlocked track of height 40
    /// shows at 64 (96 if capture-locked).
    /// </summary>
    public double DisplayHeight(TimelineTrack track)
        => IsTrackHidden(track) ? 0
            : track.IsCollapsed ? 32 : Math.Max(IsCaptureLocked(track) ? 96 : 64, track.Height);

    // Link or unlink the affected selected tracks. Unlocked tracks keep their identity (Audio/Video
    // after capture split), and effect tracks never join a link.
    public void ToggleTrackLinks(IEnumerable<TimelineTrack> selection)
    {
        // The lock check covers every same-kind track already linked to a selected one, not only
        // the selection.
        if (!CanEditCapture(selection.SelectMany(LinkedTracks))) return;
        var chosen = selection.Where(tracks.Contains).Distinct()
            .Where(t => t.Kind is TrackKind.Video or TrackKind.Audio).ToArray();
        if (chosen.Length == 0) return;
        // The first chosen track's link decides the mode: unlink only when it has a link shared by
        // every chosen track, otherwise link them all.
        Guid? group = chosen[0].LinkId;
        bool unlink = group is not null && chosen.All(t => t.LinkId == group);
        // Linking needs at least two tracks; a single track can only be unlinked.
        if (!unlink && chosen.Length < 2) return;
        ChangeLive(() =>
        {
            // Example: A linked to X plus unlinked B gives both X; with no existing link, ??=
            // creates one new id on the first pass and reuses it.
            foreach (var track in chosen)
                if (unlink) track.LinkId = null;
                else track.LinkId = group ??= Guid.NewGuid();
        }, coalesce: false);
    }
    /// <summary>
    /// The track itself plus every track sharing its link id and kind.
    /// </summary>
    private IEnumerable<TimelineTrack> LinkedTracks(TimelineTrack track) => tracks
        .Where(t => t == track || (track.LinkId is not null && t.LinkId == track.LinkId && t.Kind == track.Kind));

    // Optional constraint applied after the canvas bounds to cues kept inside the frame.
    public Func<TimelineClip, CueAppearance, VideoFrameSize, CueAppearance>? OverlayConstraint { get; set; }
    /// <summary>
    /// Validates, rejects light areas on unsupported clips and HDR curves on non-generated cues,
    /// then clamps to canvas bounds of the 1080-line export frame; the extra OverlayConstraint runs
    /// only when the result keeps inside the frame.
    /// </summary>
    private CueAppearance? ConstrainAppearance(TimelineClip clip, CueAppearance? appearance)
    {
        AppearanceRules.Validate(appearance);
        if (appearance?.LocalLight is not null && !LocalHdrLight.Supported(clip)) throw new InvalidDataException(
            "Lichtbereiche benötigen einen Bild- oder Video-Cue / Light areas require an image or video cue.");
        if (appearance?.HdrLight is not null && !GeneratedHdr.IsGenerated(clip)) throw new InvalidDataException(
            "HDR-Lichtkurven benötigen einen Text- oder Grafik-Cue / HDR light curves require a text or graphic cue.");
        KineticSettings.ValidateText(appearance?.Graphic, clip.TextOverride);
        var frame = VideoExport.FrameSize(this, VideoAspectRatio.Auto, 1080);
        var constrained = CanvasBounds.Constrain(clip, appearance, frame);
        return constrained is { KeepInsideFrame: true } && OverlayConstraint is not null ? OverlayConstraint(clip, constrained, frame) : constrained;
    }
    /// <summary>
    /// change runs once per distinct clip on a row, and all results are constrained before any is
    /// assigned, so a throwing clip aborts the whole edit.
    /// </summary>
    public void SetAppearance(IEnumerable<TimelineClip> selection, Func<TimelineClip, CueAppearance?> change)
    {
        if (!CanEditCapture(selection)) return;
        var edits = selection.Distinct().Where(c => RowOf(c) >= 0)
            .Select(c => (Clip: c, Appearance: ConstrainAppearance(c, change(c)))).ToArray();
        foreach (var e in edits) AppearanceRules.Validate(e.Appearance);
        // Null and the default appearance compare as equal, so setting the default on a clip
        // without appearance is not an edit.
        edits = [.. edits.Where(e => (e.Clip.Appearance ?? AppearanceRules.Default) != (e.Appearance ?? AppearanceRules.Default))];
        if (edits.Length == 0) return;
        ChangeLive(() => { foreach (var e in edits) e.Clip.Appearance = e.Appearance; }, coalesce: false);
    }
    public void SetEffectFade(IEnumerable<TimelineClip> selection, bool incoming, double seconds)
    {
        // Negative or non-finite durations are ignored without an error.
        if (!double.IsFinite(seconds) || seconds < 0) return;
        SetAppearance(selection.Where(c => c.Kind == MediaKind.Effect || GeneratedHdr.IsGenerated(c)), c =>
        {
            var appearance = c.Appearance ?? AppearanceRules.Default;
            // Example: incoming with seconds 2 on a cue without an effect yields a FadeIn effect
            // with FadeIn 2 and FadeOut 0.5.
            var effect = (appearance.Effect is { } settings
                // A cue without an effect gets a fade whose other side is a visible 0.5 s.
                ? settings
                : new EffectSettings(EffectKind.FadeIn))
                with { FadeIn = incoming ? seconds : appearance.Effect?.FadeIn ?? 0.5,
                    FadeOut = incoming ? appearance.Effect?.FadeOut ?? 0.5 : seconds };
            return appearance with { Effect = effect };
        });
    }
    /// <summary>
    /// Subtitle cues copy their resolved style with the preview profile applied; other clips copy
    /// their raw StyleOverride.
    /// </summary>
    public static CueMetadata CopyMetadata(TimelineClip clip)
        => new(AppearanceRules.TypeKey(clip), clip.Appearance,
            clip.Cue is null ? clip.StyleOverride : SubtitleAppearance.Read(clip, applyPreviewProfile: true),
            clip.FadeIn, clip.FadeOut, clip.VttProfile);
    /// <summary>
    /// Returns (matching type count, non-matching count) over distinct clips on a row; matching
    /// clips count as edited even when already equal, and off-row clips count in neither.
    /// </summary>
    public (int Edited, int Skipped) PasteMetadata(CueMetadata metadata, IEnumerable<TimelineClip> selection)
    {
        if (!CanEditCapture(selection)) return (0, selection.Count());
        var valid = selection.Distinct().Where(c => RowOf(c) >= 0).ToArray();
        var typed = valid.Where(c => AppearanceRules.TypeKey(c) == metadata.Type).ToArray();
        var edits = typed.Where(c => c.Appearance != metadata.Appearance || c.StyleOverride != metadata.Style
            || c.FadeIn != metadata.FadeIn || c.FadeOut != metadata.FadeOut || c.VttProfile != metadata.VttProfile).ToArray();
        // Text is checked for every clip before ChangeLive so a failing clip stops the paste
        // before any clip changes.
        foreach (TimelineClip clip in edits) KineticSettings.ValidateText(metadata.Appearance?.Graphic, clip.TextOverride);
        if (edits.Length > 0) ChangeLive(() =>
        {
            // Each cue keeps its own playback speed in the pasted appearance.
            foreach (TimelineClip clip in edits)
            {
                double rate = clip.PlaybackRate;
                clip.Appearance = metadata.Appearance;
                // Example: a clip playing at 1.5 with pasted metadata lacking Playback gets the
                // default playback settings with Rate 1.5.
                if (rate != 1 || metadata.Appearance?.Playback is not null)
                {
                    clip.Appearance = (metadata.Appearance ?? AppearanceRules.Default) with
                        { Playback = (metadata.Appearance?.Playback ?? PlaybackSettings.Default) with { Rate = rate } };
                }
                clip.StyleOverride = metadata.Style; clip.FadeIn = metadata.FadeIn; clip.FadeOut = metadata.FadeOut; clip.VttProfile = metadata.VttProfile;
                // Re-constrained after the style and text are set, since bounds depend on the clip
                // as now configured.
                clip.Appearance = ConstrainAppearance(clip, clip.Appearance);
            }
        }, coalesce: false);
        return (typed.Length, valid.Length - typed.Length);
    }
    public IReadOnlyList<TimelineTrack> EffectTracks(TimelineTrack parent)
        => tracks.Where(t => t.ParentId == parent.Id).OrderBy(t => t.EffectOrder).ToArray();
    public TimelineTrack AddEffectTrack(TimelineTrack parent)
    {
        if (!CanEditCapture([parent])) throw new InvalidOperationException(CaptureLockMessage);
        if (!tracks.Contains(parent) || parent.Kind is TrackKind.Audio or TrackKind.Subtitle or TrackKind.Effect)
            throw new InvalidOperationException("Diese Spur unterstützt keine visuellen Effekte.");
        // Next order is one above the highest existing child, so the first effect row is FX 1 and
        // gaps are not refilled.
        int order = EffectTracks(parent).Select(t => t.EffectOrder).DefaultIfEmpty().Max() + 1;
        var track = new TimelineTrack(TrackKind.Effect, $"{parent.Name} · FX {order}")
            { ParentId = parent.Id, EffectOrder = order };
        Changing?.Invoke(this, EventArgs.Empty);
        // Inserted at the first index held by the parent or any of its effect rows, keeping the
        // family together.
        int at = tracks.FindIndex(t => t.Id == parent.Id || t.ParentId == parent.Id);
        tracks.Insert(at, track);
        PublishChange();
        return track;
    }

    // Places a generated cue (text/effect) on a caller-identified effect/graphic row.
    public TimelineClip AddGenerated(TimelineTrack track, double start, double duration, CueAppearance appearance, string? text = null)
    {
        if (!CanEditCapture([track])) throw new InvalidOperationException(CaptureLockMessage);
        AppearanceRules.Validate(appearance); KineticSettings.ValidateText(appearance.Graphic, text);
        if (appearance.LocalLight is not null) throw new InvalidDataException("Light areas require an image or video cue.");
        if (appearance.HdrLight is not null && track.Kind != TrackKind.Graphic) throw new InvalidDataException(
            "HDR-Lichtkurven benötigen einen Text- oder Grafik-Cue / HDR light curves require a text or graphic cue.");
        // A cue must start at 0 or later, last longer than zero, end by 604800 s (seven days), and
        // sit on an Effect row with an effect or a Graphic row with a graphic.
        if (!tracks.Contains(track) || !double.IsFinite(start) || !double.IsFinite(duration) || start < 0
            || duration <= 0 || start + duration > 604800 || track.Kind is not (TrackKind.Effect or TrackKind.Graphic)
            || (track.Kind == TrackKind.Effect && appearance.Effect is null)
            || (track.Kind == TrackKind.Graphic && appearance.Graphic is null)) throw new InvalidOperationException("Ungültiger erzeugter Cue.");
        var kind = track.Kind == TrackKind.Effect ? MediaKind.Effect : MediaKind.Graphic;
        // Each generated cue gets a fresh unique temp path as its source identity.
        var clip = new TimelineClip(new MediaAsset(Path.Combine(Path.GetTempPath(), "AlbeniaGenerated", Guid.NewGuid().ToString("N")), kind),
            TimeSpan.FromSeconds(duration), null) { Start = start, Appearance = appearance, TextOverride = text };
        Changing?.Invoke(this, EventArgs.Empty);
        track.Clips.Add(clip);
        PublishChange();
        return clip;
    }

    /// <summary>
    /// No capture lock applies here; the counter starts at 0, so the first row is "Grafik 1".
    /// </summary>
    public TimelineTrack AddGraphicTrack()
    {
        Changing?.Invoke(this, EventArgs.Empty);
        // The row number is counted up before use.
        var track = new TimelineTrack(TrackKind.Graphic, "Grafik " + ++trackNumbers[TrackKind.Graphic]);
        tracks.Add(track);
        PublishChange();
        return track;
    }

    public void EditGraphicText(TimelineClip clip, string text)
    {
        if (!CanEditCapture([clip])) return;
        // Only bubble, handwrite and kinetic-text graphics carry editable text; identical text is
        // not an edit.
        if (RowOf(clip) < 0 || clip.Appearance?.Graphic?.Kind is not (GraphicKind.SpeechBubble or GraphicKind.ThoughtBubble or GraphicKind.Handwrite or GraphicKind.KineticText) || clip.TextOverride == text) return;
        KineticSettings.ValidateText(clip.Appearance.Graphic, text);
        ChangeLive(() => { clip.TextOverride = text; clip.Appearance = ConstrainAppearance(clip, clip.Appearance); }, coalesce: false);
    }
    public void SetTextStyles(IEnumerable<TimelineClip> selection, Func<CueStyle, CueStyle> change)
    {
        if (!CanEditCapture(selection)) return;
        // Only subtitle cues take styles, and the style is read without the preview profile so the
        // preview look is not stored as an override.
        var edits = selection.Distinct().Where(c => RowOf(c) >= 0 && c.Cue is not null)
            .Select(c => (Clip: c, Style: change(SubtitleAppearance.Read(c, applyPreviewProfile: false)))).ToArray();
        edits = [.. edits.Where(e => e.Style != SubtitleAppearance.Read(e.Clip, applyPreviewProfile: false))];
        // Validate every edit fully before any mutation so a bad field cannot leave the edit half-applied.
        foreach (var e in edits) AppearanceRules.ValidateStyle(e.Style);
        if (edits.Length == 0) return;
        ChangeLive(() => { foreach (var e in edits) { e.Clip.StyleOverride = e.Style; e.Clip.Appearance = ConstrainAppearance(e.Clip, e.Clip.Appearance); } }, coalesce: false);
    }

    public void AddCapturedTitles(TimelineTrack track, IReadOnlyList<CapturedTitle> titles, CueStyle style, CueAppearance? appearance = null)
    {
        // Titles go only onto a text track belonging to the currently active capture session.
        if (ActiveCaptureSession is not { } sessionId || track.CaptureSessionId != sessionId
            || track.Kind != TrackKind.Text || !tracks.Contains(track)) throw new InvalidOperationException("No active title capture.");
        AppearanceRules.ValidateStyle(style);
        AppearanceRules.Validate(appearance);
        // A non-finite sum catches a NaN or infinite start or end in one check; every title is
        // validated before any is added.
        if (titles.Any(t => !double.IsFinite(t.Start + t.End) || t.Start < 0 || t.End <= t.Start || t.End > 604800
            || string.IsNullOrWhiteSpace(t.Text) || t.Text.Length > 2000)) throw new InvalidDataException("Invalid captured title.");
        // An empty list returns after validation, so Changing never fires for it.
        if (titles.Count == 0) return;
        Changing?.Invoke(this, EventArgs.Empty);
        foreach (var title in titles)
        {
            double duration = title.End - title.Start;
            // The cue runs from 0 for the title's length inside its own clip; the clip's Start
            // places it on the timeline.
            var cue = new TextCue(0, duration, title.Text, null, null, null, style);
            var asset = new MediaAsset(Path.Combine(Path.GetTempPath(), "albenia-title-" + Guid.NewGuid().ToString("N") + ".txt"), MediaKind.Title, 0,
                TimeSpan.FromSeconds(duration), null, null, null, null, null, null, null, new TextDocument([cue], title.Text))
                {
                    // Only our temporary preview file may be disposed.
                    IsCaptureInput = false, CaptureSessionId = ActiveCaptureSession, CaptureInputId = track.CaptureInputId
                };
            track.Clips.Add(new TimelineClip(asset, TimeSpan.FromSeconds(duration), cue)
                { Start = title.Start, CaptureSessionId = ActiveCaptureSession, StyleOverride = style, Appearance = appearance });
        }
        // Published through the capture path rather than PublishChange.
        PublishCaptureChange();
    }

    public TimelineClip? CaptureLayout(TimelineTrack track)
    {
        // Only a video track of the active capture session has a layout; anything else yields
        // null.
        if (ActiveCaptureSession is not { } sessionId || track.CaptureSessionId != sessionId || track.Kind != TrackKind.Video) return null;
        if (!captureLayouts.TryGetValue(track.Id, out var clip))
        {
            // Created once per track with a 1920×1080 source lasting seven days.
            clip = new TimelineClip(new MediaAsset(track.Name, MediaKind.Video, 0, null, 1920, 1080), TimeSpan.FromDays(7), null);
            captureLayouts[track.Id] = clip;
        }
        // The layout follows a renamed capture track.
        if (clip.Source.FilePath != track.Name) clip.Source = clip.Source with { FilePath = track.Name };
        if (!editedCaptureLayouts.Contains(track.Id))
        {
            // A camera beside a screen capture starts as a scaled inset; neutral full frame otherwise.
            var frame = VideoExport.FrameSize(this, VideoAspectRatio.Auto, 1080);
            // Example: with a 1920×1080 frame the camera inset gets offsets of 633.6 and 356.4 and
            // 0.25 for the last two values.
            clip.Appearance = track.CaptureRole == CaptureSource.Camera && tracks.Any(t => t.CaptureSessionId == ActiveCaptureSession && t.CaptureRole == CaptureSource.Screen)
                ? new CueAppearance(1, 1, frame.Width * 0.33, frame.Height * 0.33, .25, .25)
                : new CueAppearance(1, 1, 0, 0, 1, 1);
        }
        return clip;
    }
}
