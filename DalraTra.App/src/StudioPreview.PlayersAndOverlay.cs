/*
 * Keeps media players ready ahead of the playhead, opens WPF media players, weighs clips for
 * picture and sound, tears playback down, and runs in-preview overlay editing (selection, handle
 * drawing, hit testing). Warm-up runs in the background and holds frameGate for its whole loop,
 * and ClosePlaybackAsync takes the same gate before disposing, so players are never created during
 * teardown. Each warm-up captures the current generation, and its results are dropped once that
 * generation has moved on. Players live in a dictionary keyed by clip id, which weights, warm-up
 * and Dispose all share. Overlay drawing and hit testing use the same letterboxed mapping from
 * frame space to control pixels.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Core = DalraTra.Core;

namespace DalraTra.App;



public sealed partial class StudioPreview : FrameworkElement, IDisposable
{
    /// <summary>
    /// Starts at most one background warm-up at a time, and only while playback is actually
    /// running, not preparing and not in capture transport.
    /// </summary>
    private void WarmUpcoming()
    {
        if (warming || disposed || preparing || !IsPlaying || !clock.Running || CaptureTransport)
            return;

        // Picks audio or video clips that have not ended and start within five seconds of the
        // playhead, skipping clips that already have a player, failed before, or can continue at
        // the cut. For example, at position 10 a clip starting at 14.5 qualifies but one at 15.2
        // does not. The four earliest are taken.
        var upcoming = clips.Where(c => c.Source.Kind is Core.MediaKind.Video or Core.MediaKind.Audio && c.End > Position && c.Start <= Position + 5
            && !players.ContainsKey(c.Id) && !failedWarmups.Contains(c.Id) && !CanContinueAtCut(c)).OrderBy(c => c.Start).Take(4).ToArray();
        if (upcoming.Length == 0)
            return;
        warming = true;
        // The task is not awaited; warming stays true until its finally block resets it, which
        // blocks overlapping runs.
        _ = WarmPlayers(upcoming, generation, preparation!.Token);
    }

    private async Task WarmPlayers(Core.TimelineClip[] upcoming, long request, CancellationToken token)
    {
        var entered = false;
        try
        {
            await frameGate.WaitAsync(token);
            // Recorded so that the finally block releases the gate only if it was acquired; a
            // cancellation inside WaitAsync must not release a slot it never held.
            entered = true;
            foreach (var clip in upcoming)
            {
                token.ThrowIfCancellationRequested();
                // A changed generation means a seek or a new preparation happened, so the
                // remaining clips are no longer relevant.
                if (request != generation || disposed)
                    return;
                // A clip already covered by another player's audio chain needs no player of its
                // own.
                if (players.ContainsKey(clip.Id) || players.Values.Any(p => p.AudioChain?.Contains(clip.Id) ?? false))
                    continue;
                try
                {
                    var player = await CreatePlayer(clip, request, token);
                    // Seeks to the clip-local time: PreviewOffset plus how far the playhead is
                    // past the start, clamped at zero. With offset 2 and start 12, position 10
                    // gives 2 s and position 13 gives 3 s.
                    player.Position = TimeSpan.FromSeconds(clip.PreviewOffset + Math.Max(0, Position - clip.Start));
                    // TryAdd fails if a player for this id was installed during the await, so the
                    // new one is closed instead of leaking.
                    if (!players.TryAdd(clip.Id, player))
                    {
                        player.Close();
                        continue;
                    }
                    PlayerInstalled();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
                {
                    // Recording the id keeps WarmUpcoming from retrying this clip; the loop then
                    // moves on to the next clip.
                    failedWarmups.Add(clip.Id);
                    Notice?.Invoke(UiStrings.T("Nächster Clip konnte nicht vorbereitet werden: ", "Could not prepare next clip: ") + ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (entered)
                frameGate.Release();
            // Reset on every exit path so a later tick can start a new warm-up; the notification
            // fires only for the still-current generation.
            warming = false;
            if (request == generation)
                PreparationChanged?.Invoke(null, null);
        }
    }

    /// <summary>
    /// Lets tests drive one Tick without the render clock.
    /// </summary>
    internal void AdvanceFrameForTest() => Tick();

    /// <summary>A newly installed player changes the scene and requests a fresh frame.</summary>
    private void PlayerInstalled()
    {
        // Bumping the revision marks the scene as changed for code that compares it.
        sceneRevision++;
        InvalidateVisual();
    }

    /// <summary>The render interval stays at the preview cadence; only actually changed content requests a WPF frame.</summary>
    private void InvalidateFrameIfNeeded(Core.TimelineClip[] active)
    {
        // Example: active clips 3 and subtitle 7 with 12 visible characters give the key "3,7:12".
        var key = FrameContentKey(active, Position);
        var animated = active.Any(NeedsLiveFrame);
        // Redraws when the key changed, when any clip animates, or when the previous frame
        // animated, so that one more frame settles the end of an animation. During capture
        // transport this happens only if the capture preview is visible.
        if (presentationActive && (!CaptureTransport || CapturePreviewVisible) &&
            (key != lastFrameKey || animated || lastAnimated)) InvalidateVisual();
        lastFrameKey = key;
        lastAnimated = animated;
    }

    /// <summary>The current frame's visual state; subtitle cues include their visible text length.</summary>
    internal static string FrameContentKey(IEnumerable<Core.TimelineClip> active, double time)
        => string.Join(",", active.Select(c => c.Cue is null
            ? c.Id.ToString()
            : $"{c.Id}:{Core.SubtitleTiming.VisibleLength(c, time)}"));

    /// <summary>At the very start, a capture cue placed just after zero is shown at its own start.</summary>
    private double PresentationTime(Core.TimelineClip clip)
    {
        // With the playhead at 0 and such a cue starting at 0.0005, the cue is evaluated at
        // 0.0005, so it counts as active instead of lying just before the playhead.
        if (Position == 0 && clip.IsCaptureCue && clip.Source.Kind is Core.MediaKind.Video && !clip.AudioOnly && clip.Start is > 0 and < 0.001)
            return clip.Start;
        return Position;
    }

    /// <summary>Clips that are active at their presentation time.</summary>
    private Core.TimelineClip[] Active() => clips.Where(c => Core.EffectEnvelope.Active(c, PresentationTime(c))).ToArray();

    /// <summary>Opens a muted, paused player and waits until the media is open; a failure or timeout closes it again.</summary>
    private static async Task<MediaPlayer?> OpenPlayer(string path, bool hasVideo, CancellationToken token)
    {
        // Scrubbing is enabled only for video, so that seeks while paused render a frame; sound is
        // silenced at the player.
        var player = new MediaPlayer
        {
            ScrubbingEnabled = hasVideo, IsMuted = true, Volume = 0

        };
        // Asynchronous continuations keep the awaiting code from running inline inside the
        // MediaOpened or MediaFailed handler.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler opened = (_, _) => ready.TrySetResult();
        // The failure becomes an IOException, one of the types WarmPlayers catches per clip.
        EventHandler<ExceptionEventArgs> failed = (_, e) => ready.TrySetException(new IOException(e.ErrorException.Message));
        player.MediaOpened += opened;
        player.MediaFailed += failed;
        try
        {
            player.Open(new Uri(path));
            player.Pause();
            // Waits up to 12 seconds. A cancellation passes through the general catch, which
            // closes the player before rethrowing.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(12), token);
            player.Pause();
            return player;
        }
        catch (TimeoutException e)
        {
            player.Close();
            throw new IOException("Media opening timed out.", e);

        }
        catch
        {
            player.Close();
            throw;

        }
        finally
        {
            // Handlers are detached on every path so the player keeps no reference to the
            // completion source.
            player.MediaOpened -= opened;
            player.MediaFailed -= failed;
        }
    }

    /// <summary>Preview alpha of a clip at its presentation time; zero without an envelope.</summary>
    private double Weight(Core.TimelineClip? clip)
    {
        if (clip is null || !envelopes.TryGetValue(clip.Id, out var envelope))
            return 0;
        return Core.ClipEnvelope.Weight(clip, envelope.Track, envelope.Transitions, PresentationTime(clip));
    }

    private double AudioWeight(Core.TimelineClip? clip)
    {
        if (clip is null || !Core.ProjectTimeline.HasAudio(clip) || !envelopes.TryGetValue(clip.Id, out var envelope) || envelope.Track.IsMuted)
            return 0;
        // A player that carries an audio chain plays at full level instead of following the fade
        // envelope; the track gain scales either case. With gain 0.8 and weight 0.5 the result is
        // 0.4 without a chain and 0.8 with one.
        return (players.TryGetValue(clip.Id, out var player) && player.AudioChain is not null ? 1 : Weight(clip)) * envelope.Track.Gain;
    }

    /// <summary>The project teardown waits until warming stops holding the frame lock.</summary>
    internal async Task ClosePlaybackAsync()
    {
        if (disposed)
            return;
        Pause();
        preloadWork?.Cancel();
        StopPausedFrames();
        // Blocks until any warm-up loop has left the gate. The gate is released in finally even if
        // Dispose throws.
        await frameGate.WaitAsync();
        try { Dispose(); }
        finally { frameGate.Release(); }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed)
            return;
        CancelOverlayEdit();
        Pause();
        // Set after the edit is cancelled and playback paused; from here on the disposed check in
        // WarmPlayers ends any loop still running.
        disposed = true;
        preloadWork?.Cancel();
        memoryPressureTimer.Stop();
        StopPausedFrames();
        pausedCache.Clear();
        preparation.Cancel();
        preparation.Dispose();
        CloseSeekReaders();
        ClearImagePreviews();
        // Every player is closed before the dictionary is cleared.
        foreach (var player in players.Values) player.Close();
        players.Clear();
        playerSources.Clear();
        pausedFrames.Clear();
    }

    /// <summary>Optional constraint applied to an edited overlay appearance before it is stored.</summary>
    internal Func<Core.TimelineClip, Core.CueAppearance, Core.CueAppearance>? ConstrainOverlayEdit { get; set; }

    /// <summary>Picture layers and position-based effects can be edited in the preview.</summary>
    public static bool SupportsPreviewEditing(Core.TimelineClip clip)
        => !clip.AudioOnly
            && (clip.Source.Kind is Core.MediaKind.Video or Core.MediaKind.Image or Core.MediaKind.Graphic or Core.MediaKind.Title
                || clip.Appearance?.Effect?.Kind is Core.EffectKind.Blur or Core.EffectKind.ZoomIn or Core.EffectKind.ZoomOut or Core.EffectKind.Pan or Core.EffectKind.PunchZoom
                    or Core.EffectKind.Vignette or Core.EffectKind.Pulse or Core.EffectKind.Twirl or Core.EffectKind.Bulge
                    or Core.EffectKind.Pinch or Core.EffectKind.RadialBlur or Core.EffectKind.Rotate or Core.EffectKind.Shake
                    or Core.EffectKind.Ripple or Core.EffectKind.LensDistortion or Core.EffectKind.ChromaticAberration);

    /// <summary>
    /// Capture-locked clips are never editable. A stored per-clip toggle wins; otherwise editing
    /// defaults to on for non-video clips and for videos with a capture layout track.
    /// </summary>
    public bool IsPreviewEditingEnabled(Core.TimelineClip clip)
        => timeline?.IsCaptureLocked(clip) != true && SupportsPreviewEditing(clip)
        && previewEditing.GetValueOrDefault(clip.Id, clip.Source.Kind is not Core.MediaKind.Video || timeline?.CaptureLayoutTrack(clip) is not null);

    /// <summary>Active clips plus the layout clips of tracks that show a live capture.</summary>
    private Core.TimelineClip[] EditableActive()
    {
        var active = Active();
        // Capture layout clips are added only during capture transport and only for tracks with a
        // live capture image.
        IEnumerable<Core.TimelineClip> captures = !CaptureTransport || timeline is null
            ? []
            : timeline.Tracks.Where(t => liveCaptureImages.ContainsKey(t.Id)).Select(t => timeline.CaptureLayout(t)).OfType<Core.TimelineClip>();
        return active.Concat(captures).ToArray();
    }

    /// <summary>Stores an edited appearance, on the capture layout when the clip has one.</summary>
    internal void ApplyOverlayAppearance(Core.TimelineClip clip, Core.CueAppearance appearance)
    {
        // The constraint runs before either storage path, so capture layouts and plain appearances
        // are constrained alike.
        if (ConstrainOverlayEdit is not null)
            appearance = ConstrainOverlayEdit(clip, appearance);
        if (timeline!.CaptureLayoutTrack(clip) is not null)
            timeline.SetCaptureLayout(clip, appearance);
        else
            timeline.SetAppearance([clip], _ => appearance);
    }

    public void SetPreviewEditing(Core.TimelineClip clip, bool enabled)
    {
        // A running edit is finished first, so it is not applied after the toggle changes.
        if (IsEditing)
            FinishOverlayEdit(true);
        previewEditing[clip.Id] = enabled;
        SelectOverlay(clip);
    }

    public bool IsEditing => editingClip is not null;
    public event Action<Core.TimelineClip>? OverlaySelected;
    public event Action<Core.TimelineClip>? OverlayEditRequested;
    public event Action? EditStarted, EditCompleted;

    public void SelectOverlay(Core.TimelineClip? clip)
    {
        if (clip?.Id != lightRegionSelection)
            lightRegionSelection = null;
        // Stays null unless at least one edit mode applies, so unsupported clips show no handles.
        editSelection = clip is not null && (CanManipulate(clip) || CanEditAnchor(clip) || CanEditBlur(clip)) ? clip.Id : null;
        InvalidateVisual();
    }

    private bool CanManipulate(Core.TimelineClip clip)
        => IsPreviewEditingEnabled(clip) && clip.Source.Kind is Core.MediaKind.Video or Core.MediaKind.Image or Core.MediaKind.Graphic or Core.MediaKind.Title;

    private bool CanEditBlur(Core.TimelineClip clip)
        => IsPreviewEditingEnabled(clip) && clip.Appearance?.Effect?.Kind is Core.EffectKind.Blur;

    private bool CanEditAnchor(Core.TimelineClip clip)
        => IsPreviewEditingEnabled(clip)
            && clip.Appearance?.Effect?.Kind is Core.EffectKind.ZoomIn or Core.EffectKind.ZoomOut or Core.EffectKind.Pan or Core.EffectKind.PunchZoom
                or Core.EffectKind.Vignette or Core.EffectKind.Pulse or Core.EffectKind.Twirl or Core.EffectKind.Bulge
                or Core.EffectKind.Pinch or Core.EffectKind.RadialBlur or Core.EffectKind.Rotate or Core.EffectKind.Shake
                or Core.EffectKind.Ripple or Core.EffectKind.LensDistortion or Core.EffectKind.ChromaticAberration;

    private Size FrameSize()
    {
        var size = Core.VideoExport.FrameSize(timeline, Core.VideoAspectRatio.Auto, 1080);
        return new Size(size.Width, size.Height);
    }

    /// <summary>
    /// Uniform fit of the frame into the control. For example, a 960×540 control and a 1920×1080
    /// frame give 0.5. The floor avoids division by zero while the element has no size.
    /// </summary>
    private double FrameScale(Size frame)
        => Math.Max(0.0001, Math.Min(ActualWidth / frame.Width, ActualHeight / frame.Height));

    private Point ToFrame(Point p, Size frame)
    {
        var scale = FrameScale(frame);
        // Removes the centred letterbox margin, then undoes the scale. With a 1000×540 control,
        // scale 0.5 and margin 20, the pointer (500, 270) maps to (960, 540).
        return new Point((p.X - (ActualWidth - frame.Width * scale) / 2) / scale, (p.Y - (ActualHeight - frame.Height * scale) / 2) / scale);
    }

    private static Rect OverlayBounds(Core.TimelineClip clip, Size frame)
    {
        if (clip.Appearance?.Graphic is not null)
            return GraphicOverlay.Measure(clip, (int)frame.Width, (int)frame.Height, null);
        if (clip.Cue is not null)
        {
            return new TextOverlay(clip.TextOverride ?? clip.Cue.Text, Core.SubtitleAppearance.Read(clip, true), (int)frame.Width, (int)frame.Height, int.MaxValue).Bounds;
        }

        // Media without known dimensions is measured as full HD, fitted and centred in the frame.
        var sourceWidth = clip.Source.Width ?? 1920;
        var sourceHeight = clip.Source.Height ?? 1080;
        // A 1280×720 source in a 1920×1080 frame scales by 1.5 and fills it; a 1080×1080 source
        // stays at 1 and sits at x = 420.
        var scale = Math.Min(frame.Width / Math.Max(1, sourceWidth), frame.Height / Math.Max(1, sourceHeight));
        var w = sourceWidth * scale;
        var h = sourceHeight * scale;
        return new Rect((frame.Width - w) / 2, (frame.Height - h) / 2, w, h);
    }

    private Point[] HandlePoints(Core.TimelineClip clip, Size frame)
    {
        var b = OverlayBounds(clip, frame);
        var matrix = PreviewTransform.MatrixFor(clip.Appearance ?? Core.AppearanceRules.Default, frame);
        var corners = PreviewTransform.Corners(b).Select(matrix.Transform).ToArray();

        // The rotate handle sits past the midpoint between corners 0 and 1, pushed away from
        // corner 3 by 28 screen pixels; dividing by the frame scale keeps that distance constant
        // on screen. The result holds four corners followed by this handle.
        var rotate = new Point((corners[0].X + corners[1].X) / 2, (corners[0].Y + corners[1].Y) / 2);
        var raisedRight = corners[0] - corners[3];
        raisedRight.Normalize();
        return [.. corners, rotate + raisedRight * 28 / FrameScale(frame)];
    }

    private void DrawEditOverlay()
    {
        // Opening the drawing context discards the previous overlay, so every early return leaves
        // it empty.
        using var ctx = editOverlay.RenderOpen();
        if (!presentationActive || timeline is null || SuppressedClipId is { } suppressed && suppressed == editSelection)
            return;
        DrawCaptureLabels(ctx);
        var clip = EditableActive()
            .Where(c => c.Id == editSelection && (CanManipulate(c) || CanEditAnchor(c) || CanEditBlur(c)))
            .DefaultIfEmpty().First();
        if (clip is null) return;
        var frame = FrameSize();
        var scale = FrameScale(frame);
        // Scale, then translate by the centred margin: the forward form of the mapping ToFrame
        // undoes.
        var matrix = Matrix.Identity;
        matrix.Scale(scale, scale);
        matrix.Translate((ActualWidth - frame.Width * scale) / 2, (ActualHeight - frame.Height * scale) / 2);
        // Light regions take precedence over blur, blur over anchor, and anchor over transform
        // handles.
        if (CanEditLight(clip))
        {
            DrawLightRegion(ctx, clip, frame, matrix);
            return;
        }
        if (CanEditBlur(clip))
        {
            // The region is in fractions of the frame; a missing region means the whole frame.
            var region = clip.Appearance!.Effect!.Region ?? new(0, 0, 1, 1);
            var p1 = matrix.Transform(new Point(region.X * frame.Width, region.Y * frame.Height));
            var p2 = matrix.Transform(new Point((region.X + region.Width) * frame.Width, (region.Y + region.Height) * frame.Height));
            ctx.DrawRectangle(null, new(StudioAccent.Brush, 2), new Rect(p1, p2));
            return;
        }
        if (CanEditAnchor(clip))
        {
            var effect = clip.Appearance!.Effect!;
            var p = matrix.Transform(new Point(effect.CenterX * frame.Width, effect.CenterY * frame.Height));
            ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, 10, 17, 32)), new Pen(Brushes.White, 2), p, 13, 13);
            var pen = new Pen(StudioAccent.Brush, 2);
            ctx.DrawLine(pen, p - new Vector(22, 0), p + new Vector(22, 0));
            ctx.DrawLine(pen, p - new Vector(0, 22), p + new Vector(0, 22));
            ctx.DrawEllipse(StudioAccent.Brush, null, p, 3, 3);
            return;
        }
        var p2d = HandlePoints(clip, frame).Select(matrix.Transform).ToArray();
        var stroke = new Pen(StudioAccent.Brush, 1.5);
        // Edges join consecutive corners, wrapping from the fourth back to the first.
        for (var b = 0; b < 4; b++) ctx.DrawLine(stroke, p2d[b], p2d[(b + 1) % 4]);
        ctx.DrawLine(stroke, new Point((p2d[0].X + p2d[1].X) / 2, (p2d[0].Y + p2d[1].Y) / 2), p2d[4]);
        foreach (var point in p2d.Take(4)) ctx.DrawRectangle(Brushes.White, stroke, new Rect(point.X - 5, point.Y - 5, 10, 10));

        ctx.DrawEllipse(Brushes.White, stroke, p2d[4], 6, 6);
    }

    private Core.TimelineClip? HitOverlay(Point pointer, Size frame)
    {
        // After reversal, text and graphic tracks are tested before video tracks, and later tracks
        // before earlier ones within each group.
        foreach (var track in timeline!.Tracks.Where(t => t.Kind == Core.TrackKind.Video).Concat(timeline.Tracks.Where(t => t.Kind is Core.TrackKind.Text or Core.TrackKind.Graphic)).Reverse())
        {
            Core.TimelineClip[] candidates = CaptureTransport && liveCaptureImages.ContainsKey(track.Id) && timeline.CaptureLayout(track) is { } layout
                ? [layout]
                : track.Clips.ToArray();
            // Within a track, later-starting clips are tested first.
            foreach (var clip in candidates.Where(c => CanManipulate(c) && Core.EffectEnvelope.Active(c, PresentationTime(c))).OrderByDescending(c => c.Start))
            {
                var matrix = PreviewTransform.MatrixFor(clip.Appearance ?? Core.AppearanceRules.Default, frame);
                // The pointer is mapped back through the inverted appearance transform, so the
                // test runs against the untransformed bounds.
                matrix.Invert();
                var bounds = OverlayBounds(clip, frame);
                // The bounds grow by 4 screen pixels so that edges are easier to grab.
                bounds.Inflate(4 / FrameScale(frame), 4 / FrameScale(frame));
                if (bounds.Contains(matrix.Transform(pointer))) return clip;
            }
        }
        return null;
    }
}
