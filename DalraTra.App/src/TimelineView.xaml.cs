/*
 * Builds and drives the interactive timeline editor surface. RenderTracks discards and rebuilds
 * every lane, track header, clip thumb, fade, trim and brightness handle, transition overlay and
 * the playhead line from the attached ProjectTimeline. It converts seconds to canvas pixels
 * through pixelsPerSecond and rows to vertical offsets through RowTop and RowSize. Pointer
 * gestures (clip drags, trims, fade and brightness drags, marquee, playhead scrubbing, track
 * reordering) keep their in-flight state in fields and write to the timeline through its methods.
 * The timeline's Changed event triggers a full rebuild unless one of those live edits is running.
 * Clip and track selection survive each rebuild by being re-resolved through their Ids.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Threading;
using DalraTra.Core;
using System.Collections;

namespace DalraTra.App;

public partial class TimelineView
{
    /// <summary>
    /// Data format key for track reordering; DragOver and Drop on a track label ignore any payload
    /// that is not this same view instance.
    /// </summary>
    const string TrackDragFormat = "DalraTra.Tracks";
    /// <summary>
    /// Fallback height for out-of-range rows, and the height of the extra empty band that
    /// RenderTracks adds below the last track.
    /// </summary>
    const double RowHeight = 48;
    /// <summary>
    /// Upper bound in seconds for the playhead and for group drags; SetPlayhead, the read-only
    /// canvas click and UpdateDrag all clamp against it.
    /// </summary>
    const double MaxTimelineSeconds = 604800;

    /// <summary>
    /// Non-null while a fade handle is being dragged; together with trimDragging,
    /// appearanceDragging, activeLevel and applyingTrim it stops the Changed handler from
    /// rebuilding the canvas mid-gesture.
    /// </summary>
    Thumb? fadeDragging;
    bool scrubbingPlayhead;
    bool playheadMoved;
    /// <summary>
    /// Playhead time when the scrub began, restored by CancelInteraction.
    /// </summary>
    double playheadBeforeDrag;
    double playheadPressX;
    /// <summary>
    /// Anchor for Shift range selection of tracks; moved by plain and Ctrl clicks, and by
    /// SelectTracks.
    /// </summary>
    TimelineTrack? trackAnchor;
    Point? trackPress;
    bool trackDragging;
    /// <summary>
    /// Set when a plain press lands on a track that is already part of a multi-selection; a release
    /// without dragging then narrows the selection to that track.
    /// </summary>
    bool collapseTrackOnClick;
    /// <summary>
    /// Insertion index for dropped tracks, computed in DragOver as the hovered track's index, plus
    /// one when the pointer is in its lower half.
    /// </summary>
    int dropBoundary;
    DateTime lastTrackScroll;
    Thumb? trimDragging;
    Thumb? appearanceDragging;
    /// <summary>
    /// True while TrimGroup is applying a trim, so the Changed handler skips its rebuild and the
    /// trim's finally block rebuilds once instead.
    /// </summary>
    bool applyingTrim;
    ProjectTimeline? timeline;
    TimelineClip? selectedClip;
    /// <summary>
    /// Anchor for Range selection of clips.
    /// </summary>
    TimelineClip? anchorClip;
    Border? newLaneHint;
    /// <summary>
    /// Proposed shift in seconds of the dragged group; dragRowDelta is the matching shift in rows.
    /// </summary>
    double dragDelta;
    int dragRowDelta;
    /// <summary>
    /// Clip counterpart of collapseTrackOnClick: a press without modifiers on a clip inside a
    /// multi-selection narrows the selection to it when released without moving.
    /// </summary>
    bool collapseOnClick;
    Line? snapGuide;
    /// <summary>
    /// Canvas point where a marquee started; non-null means a marquee gesture is active.
    /// </summary>
    Point? marqueeStart;
    Rectangle? marquee;
    bool marqueeAdd;
    bool marqueeMoved;
    Line? playheadLine;
    Thumb? dragging;
    /// <summary>
    /// Pointer offset inside the dragged thumb at drag start, so the thumb keeps its grip point
    /// under the pointer.
    /// </summary>
    Point dragAnchor;
    Point pressPoint;
    double dragLeft;
    double dragTop;
    bool moved;
    /// <summary>
    /// Set by ResetView and consumed by the next RenderTracks, which then scrolls to the top-left
    /// corner.
    /// </summary>
    bool resetViewport;
    bool playbackRunning;
    readonly DispatcherTimer scrollTimer;
    TrackLevelControl? activeLevel;
    /// <summary>
    /// Incremented by each RenderTracks; its deferred scroll and focus callback compares against it
    /// and does nothing if a newer render has started.
    /// </summary>
    long renderRevision;
    /// <summary>
    /// True during a track height change, so that rebuild does not move keyboard focus onto a clip.
    /// </summary>
    bool resizingTrack;

    /// <summary>
    /// Each recording region with its capture start time, kept so UpdateCaptureBars can widen the
    /// recorded part as the playhead advances; cleared on every rebuild.
    /// </summary>
    readonly List<(CaptureBar Bar, double Start)> captureBars = [];
    /// <summary>
    /// Audio capture tracks paired with their level meters, refreshed by UpdateCaptureBars.
    /// </summary>
    readonly List<(TimelineTrack Track, ProgressBar Meter)> captureLevels = [];

    /// <summary>
    /// Host-supplied lookup; a null result means the track gets no capture controls and no
    /// recording region.
    /// </summary>
    internal Func<TimelineTrack, CaptureTrackStatus?>? CaptureStatus;
    internal event Action<TimelineTrack>? CapturePauseRequested;
    internal event Action<TimelineTrack>? CaptureStopRequested;
    internal event Action<TimelineTrack>? CaptureMuteRequested;

    /// <summary>
    /// Adds a third header row with per-source capture buttons, and for audio sources a mute button
    /// and a level meter. When a capture start is known it also puts a recording region on the
    /// canvas. Button clicks are only forwarded through the Capture…Requested events; the view does
    /// not change the capture state itself.
    /// </summary>
    void AddCaptureControls(Grid layout, TimelineTrack track, int row)
    {
        var status = CaptureStatus?.Invoke(track);
        if (status is null) return;
        // Row index 2 follows the header and tools rows created in RenderTracks; a collapsed track
        // gets a zero-height row and a collapsed panel.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(track.IsCollapsed ? 0 : 32) });
        var controls = new DockPanel
        {
            Visibility = track.IsCollapsed ? Visibility.Collapsed : Visibility.Visible
        };
        Grid.SetRow(controls, 2);
        layout.Children.Add(controls);

        // Stop and pause are disabled in the Ready, Stopped and Finishing states; mute stays
        // enabled everywhere except Finishing.
        var active = status.State is CaptureInputState.Ready or CaptureInputState.Stopped;
        var finishing = status.State == CaptureInputState.Finishing;
        var stopSource = new Button
        {
            Content = "■", Width = 30, Height = 30,
            MinHeight = 30, Padding = new Thickness(0),
            ToolTip = UiStrings.T("Nur diese Quelle beenden. Material bleibt erhalten.", "Stop only this source. Recorded material is retained."),
            IsEnabled = !active && !finishing
        };
        DockPanel.SetDock(stopSource, Dock.Right);
        controls.Children.Add(stopSource);
        stopSource.Click += (_, __) => CaptureStopRequested?.Invoke(track);

        // Only the Live state shows the pause glyph; every other state offers resume or arm.
        var running = status.State == CaptureInputState.Live;
        var pause = new Button
        {
            Content = running ? "Ⅱ" : "▶", Width = 32, Height = 30,
            MinHeight = 30, Padding = new Thickness(0),
            ToolTip = running
                ? UiStrings.T("Diese Quelle pausieren", "Pause this source")
                : UiStrings.T("Diese Quelle fortsetzen / bereitstellen", "Resume / arm this source"),
            IsEnabled = !active && !finishing
        };
        DockPanel.SetDock(pause, Dock.Left);
        controls.Children.Add(pause);
        pause.Click += (_, __) => CapturePauseRequested?.Invoke(track);

        // Audio sources also get a meter, registered in captureLevels so each playhead update
        // refreshes it.
        if (status.Audio)
        {
            var mute = new Button
            {
                Content = status.Muted ? "🔇" : "🔊", Width = 30,
                Height = 30, MinHeight = 30,
                Padding = new Thickness(0), Margin = new Thickness(5, 0, 0, 0),
                ToolTip = UiStrings.T(
                    "Aufnahmeton stummschalten · schreibt Stille in dieselbe Datei",
                    "Mute recording · writes silence into the same file"),
                IsEnabled = !finishing
            };
            DockPanel.SetDock(mute, Dock.Left);
            controls.Children.Add(mute);
            mute.Click += (_, __) => CaptureMuteRequested?.Invoke(track);

            var meter = new ProgressBar
            {
                Width = 30, Height = 6, Minimum = 0, Maximum = 100,
                Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(meter, Dock.Left);
            controls.Children.Add(meter);
            captureLevels.Add((track, meter));
        }

        var state = new TextBlock
        {
            Text = status.State switch
            {
                CaptureInputState.Live => "LIVE",
                CaptureInputState.Paused => "Ⅱ",
                CaptureInputState.Unavailable => "!",
                CaptureInputState.Finishing => "■",
                _ => "…"
            },
            FontSize = 10,
            Margin = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#FFB475"),
            ToolTip = status.Error
        };
        controls.Children.Add(state);

        // The region's element spans from the capture start to the right edge of the canvas, but
        // CaptureBar paints only RecordedWidth of it. Example at 48 px/s with start 10 s and
        // playhead 25 s: left 480 px, painted width (25 − 10) × 48 = 720 px, with a minimum of 2
        // px.
        if (status.Start is { } capturedStart)
        {
            var region = new CaptureBar
            {
                Tag = track,
                Height = Math.Max(18, RowSize(row) - 14),
                Width = Math.Max(2, ClipCanvas.Width - capturedStart * pixelsPerSecond),
                RecordedWidth = Math.Max(2, (Playhead - capturedStart) * pixelsPerSecond),
                ToolTip = UiStrings.T(
                    "Quelle auswählen · Bild in den Eigenschaften anordnen",
                    "Select source · arrange picture in Properties")
            };
            // Clicking the region selects its track and marks the event handled; Canvas_MouseDown
            // also ignores CaptureBar sources, so no marquee starts here.
            region.MouseLeftButtonDown += (_, e) =>
            {
                SelectTracks([track]);
                e.Handled = true;
            };
            // Same vertical inset of 7 px as clip thumbs; Z-index 15 is above unselected clips (1)
            // and below selected ones (20).
            Canvas.SetTop(region, RowTop(row) + 7);
            Canvas.SetLeft(region, capturedStart * pixelsPerSecond);
            Panel.SetZIndex(region, 15);
            ClipCanvas.Children.Add(region);
            captureBars.Add((region, capturedStart));
        }
    }

    /// <summary>
    /// Called from every SetPlayhead. It stretches each recording region to the current playhead
    /// and re-reads each audio source's peak for its meter.
    /// </summary>
    void UpdateCaptureBars()
    {
        foreach (var (bar, start) in captureBars)
        {
            // RecordedWidth is a plain field, so the explicit InvalidateVisual is what makes the
            // new width appear.
            bar.RecordedWidth = Math.Max(2, (Playhead - start) * pixelsPerSecond);
            bar.InvalidateVisual();
        }
        foreach (var (track, meter) in captureLevels)
        {
            var status = CaptureStatus?.Invoke(track);
            var peak = status?.Peak ?? 0;
            // Converts the linear peak to dBFS and maps −60…0 dB onto the meter's 0…100. Example:
            // peak 0.1 gives −20 dB, and (−20 + 60) / 60 × 100 ≈ 66.7; anything below −60 dB
            // clamps to 0. A peak of zero or less shows 0 without taking a logarithm.
            meter.Value = peak <= 0 ? 0
                : Math.Clamp((20 * Math.Log10(peak) + 60) / 60 * 100, 0, 100);
            // A signal warning from the status takes precedence; otherwise the tooltip shows the
            // level in dB when the peak exceeds 0.0001 (−80 dB), and a no-signal text below that.
            meter.ToolTip = status?.SignalWarning ?? (peak > 0.0001
                ? $"{20 * Math.Log10(peak):0} dBFS"
                : UiStrings.T("Kein Pegel", "No signal"));
        }
    }

    /// <summary>
    /// Paints the recorded part of a capture region as a rounded rectangle of RecordedWidth (at
    /// least 2 px) at full height; the element's own Width is not used for painting.
    /// </summary>
    sealed class CaptureBar : FrameworkElement
    {
        public double RecordedWidth;

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRoundedRectangle(Brush("#654829"), new Pen(Brush("#FFB475"), 1),
                new Rect(0, 0, Math.Max(2, RecordedWidth), ActualHeight), 4, 4);
        }
    }

    /// <summary>
    /// Returns the horizontal pointer position relative to the given element and is read by fade
    /// drags; it is a settable property, so the source of that position can be replaced.
    /// </summary>
    internal Func<UIElement, double> FadePointerPosition { get; set; } =
        element => Mouse.GetPosition(element).X;

    /// <summary>
    /// Fade overlay canvas for each drawn clip, so trim drags can hide all of them and clip drags
    /// can move them along with their thumbs; emptied on every rebuild.
    /// </summary>
    readonly Dictionary<TimelineClip, Canvas> fadeLayers = [];

    /// <summary>
    /// Draws the fade overlay for one clip in two modes. A clip with an Appearance effect shows the
    /// effect's in, hold and out envelope and writes fade changes live through SetEffectFade. A
    /// plain clip shows fade-in and fade-out ramps from ClipEnvelope and commits both values
    /// through SetClipFades when the drag ends. Subtitle tracks and MetadataSwap effects get no
    /// overlay.
    /// </summary>
    void DrawFadeHandles(TimelineClip clip, TimelineTrack track, int row)
    {
        var noFades = track.Kind == TrackKind.Subtitle || clip.Appearance?.Effect?.Kind is EffectKind.MetadataSwap;
        if (noFades) return;
        var effect = clip.Appearance?.Effect is not null;
        var width = Math.Max(18, clip.Duration * pixelsPerSecond);
        var height = RowSize(row) - 14;
        var handleGeometry = new FadeHandleGeometry(width, clip.Duration);
        var layer = new Canvas { Width = width, Height = height, ClipToBounds = true };
        fadeLayers[clip] = layer;
        Canvas.SetLeft(layer, clip.Start * pixelsPerSecond);
        Canvas.SetTop(layer, RowTop(row) + 7);
        Panel.SetZIndex(layer, 35);
        ClipCanvas.Children.Add(layer);
        var transitions = timeline!.Transitions(track);
        // A side that a crossfade with a neighbouring clip already covers is "automatic": its
        // handle is disabled and the ramp is drawn pinned to the clip edge. Effect clips never
        // count as automatic.
        var automaticIn = !effect && transitions.Any(f => ReferenceEquals(f.Incoming, clip));
        var automaticOut = !effect && transitions.Any(f => ReferenceEquals(f.Outgoing, clip));
        var fadeIn = effect ? 0.0 : ClipEnvelope.In(clip, track);
        var fadeOut = effect ? 0.0 : ClipEnvelope.Out(clip, track);
        var (effectIn, holdDuration, effectOut) = effect
            ? EffectEnvelope.Timing(clip.Appearance!.Effect!, clip.Duration)
            : (0.0, 0.0, 0.0);
        // Live fade lengths in seconds, captured by both handles and by Redraw; the drag handlers
        // write them and Redraw reads them.
        var input = effect ? effectIn : fadeIn;
        var output = effect ? effectOut : fadeOut;
        var area = new Polygon
        {
            Fill = Brush("#30F87ABE"), IsHitTestVisible = false
        };
        // The filled area and the hold label are added only for effect clips; plain clips show
        // just the ramp polyline.
        if (effect) layer.Children.Add(area);
        var curve = new Polyline
        {
            Stroke = Brush("#FFCE91"), StrokeThickness = 1.4, IsHitTestVisible = false, Opacity = 0.85
        };
        layer.Children.Add(curve);
        var holdLabel = new TextBlock
            { FontSize = 10, Foreground = Brush("#FFCE91"), Background = Brush("#D9101729"), Padding = new Thickness(3, 0, 3, 0), IsHitTestVisible = false };
        if (effect) layer.Children.Add(holdLabel);
        // Both handles are declared before Side so the Redraw closure can reference them; they are
        // assigned straight after.
        Thumb left = null!, right = null!;

        // Builds one handle: the fade-in handle at the top of the layer, the fade-out handle at
        // its bottom, each with its own drag state kept in local closures.
        Thumb Side(bool incoming)
        {
            var handle = new Thumb
            {
                Width = 11, Height = 12, Cursor = Cursors.SizeWE, Focusable = false,
                Template = (ControlTemplate)Resources["FadeHandleTemplate"]
            };
            Canvas.SetTop(handle, incoming ? 0 : height - 12);
            var unavailable = incoming ? automaticIn : automaticOut;
            // An effect that stays active has no fade-out, so its right handle is hidden and
            // treated as unavailable.
            if (!incoming && clip.Appearance?.Effect?.KeepActive == true)
            {
                handle.Visibility = Visibility.Collapsed;
                unavailable = true;
            }
            handle.IsEnabled = !unavailable;
            handle.Opacity = unavailable ? 0.35 : 1;
            handle.ToolTip = unavailable
                ? UiStrings.T("Automatische Überblendung: Länge über die Überlappung ändern.", "Automatic crossfade: change the overlap to adjust its length.")
                : UiStrings.T(incoming ? "Fade-In ziehen" : "Fade-Out ziehen", incoming ? "Drag fade-in" : "Drag fade-out");
            ToolTipService.SetShowOnDisabled(handle, true);
            handle.PreviewMouseLeftButtonDown += (_, __) => SelectClips([clip]);
            // edge is the clip boundary the fade is measured from, and direction points into the
            // clip, so edge + direction × raw is the timeline time of the fade's inner end.
            // Example: a fade-out of 2 s on a clip ending at 20 s reaches inward to 18 s.
            double raw = 0, start = 0, startValue = 0, maximum = 0,
                edge = incoming ? clip.Start : clip.End, direction = incoming ? 1 : -1;
            // A drag shorter than the system minimum drag distance never becomes active, so a
            // plain click only selects the clip.
            var dragIntent = new FadeDragIntent(SystemParameters.MinimumHorizontalDragDistance);
            CueAppearance? original = null;
            var magnet = new PlayheadSnap();
            var targets = Array.Empty<(TimelineClip, double)>();
            var highlights = new List<UIElement>();

            void ClearHighlights()
            {
                foreach (var highlight in highlights)
                    ClipCanvas.Children.Remove(highlight);
                highlights.Clear();
            }

            handle.DragStarted += (_, e) =>
            {
                fadeDragging = handle;
                // Every drag starts from the current live value and the current pointer position;
                // the appearance is remembered so a cancelled effect drag can restore it.
                raw = startValue = incoming ? input : output;
                start = FadePointerPosition(ClipCanvas);
                original = clip.Appearance;
                dragIntent = new FadeDragIntent(SystemParameters.MinimumHorizontalDragDistance);
                // For effects the fade-in and fade-out may not overlap. Example: duration 10 s
                // with fade-out 3 s allows a fade-in of up to 7 s. Plain fades may each reach the
                // full duration.
                maximum = effect ? Math.Max(0, clip.Duration - (incoming ? output : input)) : clip.Duration;
                // The magnet starts at the fade's current inner end time, with boundary targets
                // limited to the reachable range.
                magnet.Reset(FadeAlignment.BoundaryTargets(timeline!, clip, incoming, maximum), edge + direction * raw, DragSeconds);
                HideSnapGuide();
                targets = FadeAlignment.Targets(timeline!, clip, incoming);
                e.Handled = true;
            };
            handle.DragDelta += (_, e) =>
            {
                // Until the drag intent activates, deltas are swallowed. The first active delta
                // raises VolumeEditStarted once for effect clips.
                var delta = FadePointerPosition(ClipCanvas) - start;
                if (!dragIntent.Active)
                {
                    if (!dragIntent.Update(delta))
                    {
                        e.Handled = true;
                        return;
                    }
                    if (effect) VolumeEditStarted?.Invoke();
                }
                // handleGeometry turns the pixel delta into a fade length in seconds, limited to
                // maximum.
                raw = handleGeometry.DragValue(startValue, delta, incoming, maximum);
                // Snapping works on the timeline time of the inner end and is switched off while
                // Alt is held or while the fade length is zero.
                var snap = magnet.Update(edge + direction * raw, handleGeometry.PixelsPerSecond, DragSeconds, raw > 0 && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
                // Converts the snapped time back into a fade length; the clamp keeps a snap target
                // outside the clip from producing a negative length or one longer than maximum.
                var value = Math.Clamp((snap.Time - edge) * direction, 0, maximum);
                if (incoming) input = value; else output = value;
                // Effect fades are written live. Because fadeDragging is set, the resulting
                // Changed event does not rebuild, so Redraw updates only this layer.
                if (effect) timeline!.SetEffectFade([clip], incoming, value);
                ClearHighlights();
                if (snap.GuideTime is { } guide) ShowSnapGuide(guide); else HideSnapGuide();
                // On a snap, every other clip whose fade of the same side equals the new value
                // (within 1e-6 s) gets an outline ghost over that fade. Ghosts on fade-in targets
                // start at the clip start, and ghosts on fade-out targets start at the clip end
                // minus the value.
                if (snap.IsSnapped)
                {
                    foreach (var (target, _) in targets.Where(t => Math.Abs(t.Item2 - value) < 1e-6))
                    {
                        var targetRow = timeline!.RowOf(target);
                        var targetEdge = incoming ? target.Start : target.End - value;
                        var ghost = new Rectangle
                        {
                            Width = Math.Max(2, value * pixelsPerSecond), Height = RowSize(targetRow) - 14,
                            Stroke = StudioAccent.Brush, StrokeThickness = 2, IsHitTestVisible = false
                        };
                        Canvas.SetLeft(ghost, targetEdge * pixelsPerSecond);
                        Canvas.SetTop(ghost, RowTop(targetRow) + 7);
                        Panel.SetZIndex(ghost, 85);
                        ClipCanvas.Children.Add(ghost);
                        highlights.Add(ghost);
                    }
                }
                Redraw();
                Notice?.Invoke((incoming ? "Fade-In: " : "Fade-Out: ") + value.ToString("0.00") + " s" + (snap.IsSnapped ? UiStrings.T(" · an Hilfslinie ausgerichtet", " · aligned to guide") : ""));
                e.Handled = true;
            };
            handle.DragCompleted += (_, e) =>
            {
                ClearHighlights();
                HideSnapGuide();
                // A drag that never passed the threshold changes nothing; it only clears the drag
                // state and rebuilds.
                if (!dragIntent.Active)
                {
                    fadeDragging = null;
                    RenderTracks();
                    e.Handled = true;
                    return;
                }
                // Effect values are already stored, so a cancel restores the remembered
                // appearance. Plain fades are stored only here: a cancel just rebuilds from the
                // unchanged timeline, and otherwise both lengths are committed in a single
                // SetClipFades call.
                if (effect)
                {
                    if (e.Canceled) timeline!.SetAppearance([clip], _ => original);
                    fadeDragging = null;
                    VolumeEditCompleted?.Invoke();
                    RenderTracks();
                }
                else
                {
                    fadeDragging = null;
                    if (e.Canceled) RenderTracks();
                    else { timeline!.SetClipFades(clip, input, output); RenderTracks(); }
                }
                e.Handled = true;
            };
            layer.Children.Add(handle);
            return handle;
        }
        left = Side(true);
        right = Side(false);
        // Lays out both handles and the curve from the live input and output values. A plain clip
        // gets a four-point ramp: from the bottom-left corner up to the top at the fade-in length,
        // across, and down to the bottom-right corner at the fade-out length.
        void Redraw()
        {
            Canvas.SetLeft(left, handleGeometry.Position(input, true));
            Canvas.SetLeft(right, handleGeometry.Position(output, false));
            curve.Points = new PointCollection {
                new(0, height - 2), new(automaticIn ? 0 : input * pixelsPerSecond, 2),
                new(width - (automaticOut ? 0 : output * pixelsPerSecond), 2), new(width, height - 2) };
            if (effect)
            {
                var points = new PointCollection();
                var settings = clip.Appearance!.Effect!;
                // Effect curves sample EffectEnvelope.Weight at 41 evenly spaced points, with
                // weight 1 drawn at y = 2 and weight 0 at height − 2. The last sample's time is
                // held just below the duration so it is taken inside the clip.
                for (var i = 0; i <= 40; i++)
                {
                    var time = clip.Duration * i / 40;
                    var weight = EffectEnvelope.Weight(settings, Math.Min(time, Math.Max(0, clip.Duration - 1e-9)), clip.Duration);
                    points.Add(new(width * i / 40, height - 2 - weight * (height - 4)));
                }
                curve.Points = points;
                area.Points = new PointCollection(points) { new(width, height), new(0, height) };
                // The hold label appears only when the hold span is at least 8 px wider than the
                // label. Example at 48 px/s: duration 6 s with 1 s in and 1 s out gives a hold of
                // 4 s, which is 192 px.
                var hold = Math.Max(0, clip.Duration - input - output);
                var holdWidth = hold * pixelsPerSecond;
                holdLabel.Text = (settings.KeepActive
                    ? UiStrings.T("Bleibt aktiv →", "Stays active →")
                    : UiStrings.T($"Halten {hold:0.##} s", $"Hold {hold:0.##} s"))
                    + (settings.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut ? $" · {settings.EndScale * 100:0.#} %" : "");
                holdLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                holdLabel.Visibility = holdWidth >= holdLabel.DesiredSize.Width + 8 ? Visibility.Visible : Visibility.Collapsed;
                Canvas.SetLeft(holdLabel, input * pixelsPerSecond + (holdWidth - holdLabel.DesiredSize.Width) / 2);
                Canvas.SetTop(holdLabel, Math.Max(16, height - 22));
            }
            // Automatic sides keep the crossfade explanation set in Side; the other sides show
            // their current length.
            left.ToolTip = automaticIn
                ? left.ToolTip
                : UiStrings.T("Fade-In ziehen: ", "Drag fade-in: ") + input.ToString("0.00") + " s";
            right.ToolTip = automaticOut
                ? right.ToolTip
                : UiStrings.T("Fade-Out ziehen: ", "Drag fade-out: ") + output.ToString("0.00") + " s";
        }
        Redraw();
    }

    /// <summary>
    /// Asks the timeline for snap times when moving the given clips, passing the playhead only when
    /// playhead snapping is on; returns an empty array before a timeline is attached.
    /// </summary>
    internal double[] CueSnapTargets(IReadOnlyCollection<TimelineClip> clips) =>
        timeline?.SnapTargets(clips, SnapToPlayheadEnabled ? Playhead : null) ?? [];

    /// <summary>
    /// Shows a draggable base-brightness line on video and image clips that are not audio-only,
    /// when ShowBrightnessHandles is on. Brightness 0…4 maps linearly onto the band height, with 4
    /// at the top. Example: height 34 and brightness 1 puts the 6 px handle at 34 × 0.75 − 3 =
    /// 22.5.
    /// </summary>
    void DrawBrightness(TimelineClip clip, int row)
    {
        // Base Brightness is a visual cue setting, not audio automation.
        if (!ShowBrightnessHandles || clip.Source.Kind is not (MediaKind.Video or MediaKind.Image) || clip.AudioOnly) return;
        var width = Math.Max(18, clip.Duration * pixelsPerSecond);
        var height = RowSize(row) - 14;
        // The band is inset 10 px on each side, clear of the 8 px trim handle bands at the clip
        // edges.
        var band = new Canvas { Width = Math.Max(4, width - 20), Height = height };
        Canvas.SetLeft(band, clip.Start * pixelsPerSecond + 10);
        Canvas.SetTop(band, RowTop(row) + 7);
        Panel.SetZIndex(band, 50);
        ClipCanvas.Children.Add(band);
        // Registered in cueHandles so UpdateDrag hides it while clips are being moved.
        cueHandles.Add(band);
        var handle = new Thumb
        {
            Width = band.Width, Height = 6, Cursor = Cursors.SizeNS,
            Template = LineHandleTemplate("#FCEDA6", true)
        };
        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!selected.Contains(clip)) SelectClips([clip]);
            // A double-click resets the brightness to 1, that is 100 %.
            if (e.ClickCount == 2)
            {
                timeline!.SetAppearance([clip], c => (c.Appearance ?? AppearanceRules.Default) with { Brightness = 1 });
                e.Handled = true;
            }
        };
        band.Children.Add(handle);

        var current = (clip.Appearance ?? AppearanceRules.Default).Brightness;
        const double maximumBrightness = 4;
        void PositionHandle()
        {
            Canvas.SetTop(handle, Math.Clamp(height * (1 - current / maximumBrightness) - 3, 0, height - 6));
            handle.ToolTip = UiStrings.T($"Grundhelligkeit: {current:P0} · vertikal ziehen · Doppelklick: 100 %", $"Base brightness: {current:P0} · drag vertically · double-click: 100%");
        }
        var readout = new TextBlock
            { Foreground = Brush("#FFCE91"), Background = Brush("#F0101729"), Padding = new Thickness(8, 4, 8, 4) };
        var popup = new Popup
        {
            Child = readout, PlacementTarget = ClipCanvas, Placement = PlacementMode.Relative,
            AllowsTransparency = true, IsHitTestVisible = false
        };
        // Shows the current percentage in a popup next to the pointer while dragging.
        void PositionReadout()
        {
            var pointer = Mouse.GetPosition(ClipCanvas);
            readout.Text = current.ToString("P0");
            popup.HorizontalOffset = pointer.X + 18;
            popup.VerticalOffset = pointer.Y + 18;
        }
        PositionHandle();

        CueAppearance? original = null;
        var startBrightness = current;
        var startY = 0.0;
        // Remembers the starting brightness, pointer Y and appearance, so a drag is relative to
        // the press and a cancel can restore the previous state.
        handle.DragStarted += (_, e) =>
        {
            appearanceDragging = handle;
            original = clip.Appearance;
            startBrightness = current;
            startY = Mouse.GetPosition(ClipCanvas).Y;
            VolumeEditStarted?.Invoke();
            PositionReadout();
            popup.IsOpen = true;
            e.Handled = true;
        };
        handle.DragDelta += (_, e) =>
        {
            var pointer = Mouse.GetPosition(ClipCanvas).Y;
            // Moving up raises brightness, and the full band height equals the whole 0…4 range.
            // Example: height 34, pointer 8.5 px higher gives +1.0.
            current = Math.Clamp(startBrightness - (pointer - startY) * maximumBrightness / height,
                0, maximumBrightness);
            // Written live; appearanceDragging keeps the Changed handler from rebuilding while the
            // drag is in progress.
            timeline!.SetAppearance([clip], c => (c.Appearance ?? AppearanceRules.Default) with { Brightness = current });
            PositionHandle();
            PositionReadout();
            e.Handled = true;
        };
        handle.DragCompleted += (_, e) =>
        {
            if (e.Canceled) timeline!.SetAppearance([clip], _ => original);
            popup.IsOpen = false;
            appearanceDragging = null;
            VolumeEditCompleted?.Invoke();
            RenderTracks();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Sum of display heights of all rows above row. Negative rows give 0, and rows past the end
    /// give the total height, so RowTop(Tracks.Count) is the bottom edge used by UpdateDrag.
    /// </summary>
    double RowTop(int row) => timeline is null ? 0 : timeline.Tracks.Take(Math.Max(0, row)).Sum(t => timeline.DisplayHeight(t));

    /// <summary>
    /// Rows outside the track list, or a missing timeline, fall back to RowHeight.
    /// </summary>
    double RowSize(int row) => timeline is null || row < 0 || row >= timeline.Tracks.Count ? RowHeight : timeline.DisplayHeight(timeline.Tracks[row]);
    /// <summary>
    /// Returns the first row whose bottom edge lies below y. A y past all rows gives the last row,
    /// and an empty or missing timeline gives 0. Example: heights 48 and 64 make y = 50 row 1.
    /// </summary>
    int RowAt(double y)
    {
        if (timeline is null) return 0;
        var top = 0.0;
        for (var index = 0; index < timeline.Tracks.Count; index++)
        {
            top += timeline.DisplayHeight(timeline.Tracks[index]);
            if (y < top) return index;
        }
        return Math.Max(0, timeline.Tracks.Count - 1);
    }

    /// <summary>
    /// Scroll position as a 0…1 fraction of the scrollable width; 0 when nothing can scroll.
    /// </summary>
    public double HorizontalFraction =>
        TimelineScroll.ScrollableWidth > 0 ? TimelineScroll.HorizontalOffset / TimelineScroll.ScrollableWidth : 0;

    public void ScrollHorizontal(double fraction) =>
        TimelineScroll.ScrollToHorizontalOffset(Math.Clamp(fraction, 0, 1) * TimelineScroll.ScrollableWidth);

    /// <summary>
    /// Called when the ruler starts a scrub. With no timeline or a locked playhead it ends the
    /// ruler's scrub instead. Otherwise it records the pre-drag playhead for CancelInteraction,
    /// seeks to the pressed time and starts the 30 ms tick that auto-scrolls and detects a lost
    /// capture.
    /// </summary>
    void BeginPlayheadDrag(double time)
    {
        if (timeline is null || PlayheadLocked)
        {
            Ruler.EndScrub();
            return;
        }
        Focus();
        HideSnapGuide();
        scrubbingPlayhead = true;
        playheadMoved = false;
        playheadBeforeDrag = Playhead;
        playheadPressX = Mouse.GetPosition(Ruler).X;
        // Snap targets are requested for an empty clip set and without the playhead, since the
        // playhead is what moves.
        playheadSnap.Reset(timeline.SnapTargets(Array.Empty<TimelineClip>(), null), time, DragSeconds);
        SetPlayhead(time, true);
        // Removing the handler before adding it keeps repeated scrubs from attaching it twice.
        playheadTimer.Tick -= PlayheadTimer_Tick;
        playheadTimer.Tick += PlayheadTimer_Tick;
        playheadTimer.Start();
    }

    void UpdatePlayheadDrag(double time)
    {
        if (!scrubbingPlayhead) return;
        // Until the pointer has moved 3 px from the press, updates are ignored and the pressed
        // time stays; once moved, the flag stays set for the rest of the scrub.
        if (Math.Abs(Mouse.GetPosition(Ruler).X - playheadPressX) >= 3) playheadMoved = true;
        if (!playheadMoved) return;
        var snap = playheadSnap.Update(time, pixelsPerSecond, DragSeconds, !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
        if (snap.GuideTime is { } guide) ShowSnapGuide(guide); else HideSnapGuide();
        // Skips the seek and its notifications when the snapped time equals the current playhead.
        if (Math.Abs(snap.Time - Playhead) > 1e-8) SetPlayhead(snap.Time, true);
    }

    /// <summary>
    /// Ends the scrub if it was stopped or the ruler lost mouse capture. While the pointer is
    /// outside the ruler's viewport it scrolls 0.45 px per pixel of overshoot, clamped to 2…28 px
    /// per tick. Example: 40 px past the right edge scrolls 18 px per tick. The extent is grown
    /// first, so scrolling right never hits the canvas end.
    /// </summary>
    void PlayheadTimer_Tick(object? sender, EventArgs e)
    {
        if (!scrubbingPlayhead || !Ruler.IsMouseCaptured)
        {
            EndPlayheadDrag();
            return;
        }
        if (!playheadMoved) return;
        var x = Mouse.GetPosition(Ruler).X;
        var viewport = TimelineScroll.ViewportWidth;
        var speed = x < 0 ? -Math.Clamp(-x * 0.45, 2, 28) : x > viewport ? Math.Clamp((x - viewport) * 0.45, 2, 28) : 0;
        if (speed != 0 && viewport > 0)
        {
            if (speed > 0) EnsureExtent((TimelineScroll.HorizontalOffset + viewport + speed + 100) / pixelsPerSecond);
            TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset + speed);
        }
        UpdatePlayheadDrag(Ruler.PointerTime);
    }

    void EndPlayheadDrag()
    {
        scrubbingPlayhead = false;
        playheadTimer.Stop();
        HideSnapGuide();
    }

    public IReadOnlyCollection<TimelineTrack> TrackSelection => selectedTracks;

    /// <summary>
    /// Replaces the track selection and then derives the clip selection from it; the anchor is the
    /// first element the set yields.
    /// </summary>
    public void SelectTracks(IEnumerable<TimelineTrack> tracks)
    {
        selectedTracks.Clear();
        selectedTracks.UnionWith(tracks);
        trackAnchor = selectedTracks.FirstOrDefault();
        SyncTrackSelection();
    }

    /// <summary>
    /// The clip selection becomes every clip on the selected tracks, and the active row becomes the
    /// index of the first track the set yields.
    /// </summary>
    void SyncTrackSelection()
    {
        selected.Clear();
        selected.UnionWith(selectedTracks.SelectMany(t => t.Clips));
        selectedClip = selected.FirstOrDefault();
        anchorClip = selectedClip;
        if (selectedTracks.Count > 0)
            ActiveRow = timeline!.Tracks.ToList().IndexOf(selectedTracks.First());
        UpdateSelectionVisuals();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Wires a track header for selection, reordering and context commands. Plain, Ctrl and Shift
    /// clicks follow the same rules as clip selection. A press on a selected track can start a
    /// drag-and-drop that moves every selected track to the boundary shown during DragOver.
    /// </summary>
    void WireTrackLabel(Border label, TimelineTrack track)
    {
        label.Tag = track;
        label.AllowDrop = true;
        label.Cursor = Cursors.SizeNS;
        label.ToolTip = UiStrings.T("Klick: Spur auswählen · Strg/Shift: mehrere Spuren\nZiehen: Spuren sortieren · Tastaturbefehle: Spuren kopieren/einfügen",
            "Click: select track · Ctrl/Shift: select multiple tracks\nDrag: reorder tracks · Keyboard commands: copy/paste tracks");
        label.MouseLeftButtonDown += (_, e) =>
        {
            // Presses that start on one of the header's buttons are left to that button.
            if (FromButton(e.OriginalSource as DependencyObject)) return;
            Focus();
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            collapseTrackOnClick = !ctrl && !shift && selectedTracks.Contains(track) && selectedTracks.Count > 1;
            // Shift selects the inclusive range from the anchor to the clicked track, replacing
            // the selection unless Ctrl is also held. Example: anchor at index 1 and click at
            // index 4 selects tracks 1 to 4.
            if (shift && trackAnchor is not null && timeline!.Tracks.Contains(trackAnchor))
            {
                if (!ctrl) selectedTracks.Clear();
                var tracks = timeline.Tracks.ToList();
                var from = tracks.IndexOf(trackAnchor);
                var to = tracks.IndexOf(track);
                selectedTracks.UnionWith(tracks.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1));
            }
            else if (ctrl)
            {
                // Ctrl toggles the clicked track and moves the anchor to it.
                if (!selectedTracks.Add(track)) selectedTracks.Remove(track);
                trackAnchor = track;
            }
            else if (!selectedTracks.Contains(track))
            {
                selectedTracks.Clear();
                selectedTracks.Add(track);
                trackAnchor = track;
            }
            SyncTrackSelection();
            // A drag can only start from a press that left the track selected.
            trackPress = selectedTracks.Contains(track) ? e.GetPosition(this) : null;
            e.Handled = true;
        };
        label.MouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                trackPress = null;
                return;
            }
            // The drag starts once the pointer passes the system vertical drag distance, and only
            // if at least one track is selected.
            if (trackPress is not { } press
                || (e.GetPosition(this) - press).Length < SystemParameters.MinimumVerticalDragDistance
                || selectedTracks.Count == 0) return;
            // When the timeline refuses capture edits for the selection, the press is discarded
            // and no drag starts.
            if (!timeline!.CanEditCapture(selectedTracks))
            {
                trackPress = null;
                return;
            }
            trackPress = null;
            trackDragging = true;
            collapseTrackOnClick = false;
            try
            {
                // DoDragDrop returns only after the drop or cancel; the finally block clears the
                // drag flag and repaints borders whatever the outcome.
                DragDrop.DoDragDrop(label, new DataObject(TrackDragFormat, this), DragDropEffects.Move);
            }
            finally
            {
                trackDragging = false;
                UpdateSelectionVisuals();
            }
        };
        label.MouseLeftButtonUp += (_, e) =>
        {
            // Releasing without a drag narrows a multi-selection to this track, as prepared by
            // collapseTrackOnClick.
            if (trackPress.HasValue && collapseTrackOnClick) SelectTracks([track]);
            trackPress = null;
            e.Handled = true;
        };
        label.MouseRightButtonUp += (_, e) =>
        {
            if (!selectedTracks.Contains(track)) SelectTracks([track]);
            Focus();
            if (timeline!.CanEditCapture(new[] { track }))
                ContextRequested?.Invoke(label, null);
            e.Handled = true;
        };
        // Marks the drop boundary with a thick top or bottom border on the hovered header. Near
        // the top or bottom 24 px of the viewport it scrolls 24 px, at most once every 70 ms.
        label.DragOver += (_, e) =>
        {
            if (!ReferenceEquals(e.Data.GetData(TrackDragFormat), this)) return;
            var index = timeline!.Tracks.ToList().IndexOf(track);
            var below = e.GetPosition(label).Y >= timeline.DisplayHeight(track) / 2;
            dropBoundary = index + (below ? 1 : 0);
            UpdateSelectionVisuals();
            label.BorderBrush = Brush("#FFB475");
            label.BorderThickness = below ? new Thickness(0, 0, 0, 3) : new Thickness(0, 3, 0, 0);
            var pointer = e.GetPosition(TimelineScroll);
            if ((DateTime.UtcNow - lastTrackScroll).TotalMilliseconds > 70)
            {
                if (pointer.Y < 24)
                    TimelineScroll.ScrollToVerticalOffset(TimelineScroll.VerticalOffset - 24);
                else if (pointer.Y > TimelineScroll.ViewportHeight - 24)
                    TimelineScroll.ScrollToVerticalOffset(TimelineScroll.VerticalOffset + 24);
                lastTrackScroll = DateTime.UtcNow;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        };
        label.DragLeave += (_, __) => UpdateSelectionVisuals();
        // Moves every selected track to the recorded boundary and then reselects the same tracks,
        // which also rebuilds the clip selection from them.
        label.Drop += (_, e) =>
        {
            if (!ReferenceEquals(e.Data.GetData(TrackDragFormat), this)) return;
            var tracks = selectedTracks.ToArray();
            timeline!.MoveTracks(tracks, dropBoundary);
            SelectTracks(tracks);
            Notice?.Invoke(UiStrings.T("Spurreihenfolge geändert. Alle Cuezeiten bleiben erhalten.", "Track order changed. All cue timings are preserved."));
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        };
    }

    /// <summary>
    /// Walks up through visual parents, using logical parents for elements that are not Visuals,
    /// and reports whether any ancestor is a button.
    /// </summary>
    static bool FromButton(DependencyObject? element)
    {
        for (; element is not null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            if (element is ButtonBase) return true;
        return false;
    }

    public event Action<TimelineTrack>? RenameRequested;
    public event Action<TimelineTrack>? RemoveTrackRequested;

    public bool ShowBrightnessHandles { get; set; }

    /// <summary>
    /// Builds a Thumb template: a transparent Border that makes the whole thumb hittable, holding a
    /// 2 px line in the given color. The line is horizontal (fixed height) or vertical (fixed
    /// width).
    /// </summary>
    ControlTemplate LineHandleTemplate(string color, bool horizontal)
    {
        var hitArea = new FrameworkElementFactory(typeof(Border));
        hitArea.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var line = new FrameworkElementFactory(typeof(Border));
        line.SetValue(Border.BackgroundProperty, Brush(color));
        line.SetValue(horizontal ? FrameworkElement.HeightProperty : FrameworkElement.WidthProperty, 2.0);
        hitArea.AppendChild(line);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = hitArea };
    }

    /// <summary>
    /// Adds start and end trim handles for one clip. The 8 px bands start 12 px below the clip top
    /// and end 12 px above its bottom, leaving the corners free for the 12 px fade handles. A trim
    /// moves the matching edge of every clip linked with the selection through CalculateTrim and
    /// commits with TrimGroup on release.
    /// </summary>
    void DrawTrimHandles(TimelineClip clip, int row)
    {
        var width = Math.Max(18, clip.Duration * pixelsPerSecond);
        var height = RowSize(row) - 14;
        foreach (var left in new[] { true, false })
        {
            var band = new Canvas { Width = 8, Height = Math.Max(12, height - 24) };
            Canvas.SetLeft(band, left ? clip.Start * pixelsPerSecond : clip.Start * pixelsPerSecond + width - 8);
            Canvas.SetTop(band, RowTop(row) + 19);
            Panel.SetZIndex(band, 55);
            ClipCanvas.Children.Add(band);
            cueHandles.Add(band);
            var handle = new Thumb
            {
                Width = 8, Height = band.Height, Cursor = Cursors.SizeWE,
                Template = LineHandleTemplate("#D2E5ED", false),
                ToolTip = UiStrings.T(
                    left ? "Cue-Anfang ziehen · Auswahl gemeinsam trimmen" : "Cue-Ende ziehen · Auswahl gemeinsam trimmen",
                    left ? "Drag cue start · trim selection together" : "Drag cue end · trim selection together")
            };
            band.Children.Add(handle);
            // Per-handle drag state: the anchors are the linked selection at drag start, and delta
            // is the snapped edge shift in seconds.
            var anchors = Array.Empty<TrimAnchor>();
            var delta = 0.0;
            var startX = 0.0;
            var edge = 0.0;
            var magnet = new PlayheadSnap();

            // Removes the previous readouts, then for each edit from CalculateTrim moves that
            // clip's thumb to its preview position and labels its start and end times. Start
            // labels are left-aligned at the start, and end labels are right-aligned at the end
            // and kept at x ≥ 0. Edits on missing or collapsed rows are skipped.
            void ShowReadouts()
            {
                foreach (var old in trimReadouts)
                    ClipCanvas.Children.Remove(old);
                trimReadouts.Clear();
                foreach (var edit in ProjectTimeline.CalculateTrim(anchors, delta, left))
                {
                    var editRow = timeline!.RowOf(edit.Clip);
                    if (editRow < 0 || timeline.Tracks[editRow].IsCollapsed) continue;
                    var thumb = ClipCanvas.Children.OfType<Thumb>().FirstOrDefault(t => ReferenceEquals(t.Tag, edit.Clip));
                    if (thumb is not null)
                    {
                        Canvas.SetLeft(thumb, edit.Start * pixelsPerSecond);
                        thumb.Width = Math.Max(18, edit.Duration * pixelsPerSecond);
                    }
                    foreach (var atStart in new[] { true, false })
                    {
                        var time = atStart ? edit.Start : edit.Start + edit.Duration;
                        var readout = new TextBlock
                        {
                            Text = MediaItem.FormatTime(TimeSpan.FromSeconds(time)),
                            Background = Brush("#F0101729"), Foreground = Brush("#FFCE91"),
                            Padding = new Thickness(4, 2, 4, 2), FontSize = 11, IsHitTestVisible = false
                        };
                        readout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        var x = time * pixelsPerSecond;
                        Canvas.SetLeft(readout, Math.Max(0, atStart ? x : x - readout.DesiredSize.Width));
                        Canvas.SetTop(readout, RowTop(editRow) + 1);
                        Panel.SetZIndex(readout, 95);
                        ClipCanvas.Children.Add(readout);
                        trimReadouts.Add(readout);
                    }
                }
            }

            handle.PreviewMouseLeftButtonDown += (_, __) =>
            {
                if (!selected.Contains(clip)) SelectClips([clip]);
            };
            handle.DragStarted += (_, e) =>
            {
                trimDragging = handle;
                delta = 0;
                startX = Mouse.GetPosition(ClipCanvas).X;
                // The whole linked selection is trimmed together, not just the clip under the
                // handle.
                anchors = timeline!.LinkedClips(selected).Select(c => TrimAnchor.Of(c)).ToArray();
                edge = left ? clip.Start : clip.End;
                HideSnapGuide();
                magnet.Reset(CueSnapTargets(anchors.Select(a => a.Clip).ToArray()), edge, DragSeconds);
                // Fade overlays would show stale widths while the thumbs resize, so all are
                // hidden; the rebuild after the drag recreates them.
                foreach (var layer in fadeLayers.Values)
                    layer.Visibility = Visibility.Hidden;
                ShowReadouts();
                e.Handled = true;
            };
            handle.DragDelta += (_, e) =>
            {
                var offset = (Mouse.GetPosition(ClipCanvas).X - startX) / pixelsPerSecond;
                var snap = magnet.Update(edge + offset, pixelsPerSecond, DragSeconds, !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
                delta = snap.Time - edge;
                // CalculateTrim may limit the edit, so the snap guide is shown only when this
                // clip's resulting edge really lands on the snapped time (within 1e-7 s).
                var result = ProjectTimeline.CalculateTrim(anchors, delta, left).Single(r => ReferenceEquals(r.Clip, clip));
                var resultEdge = left ? result.Start : result.Start + result.Duration;
                if (snap.GuideTime is { } guide && Math.Abs(resultEdge - snap.Time) < 1e-7) ShowSnapGuide(guide);
                else HideSnapGuide();
                ShowReadouts();
                EnsureExtent(result.Start + result.Duration + 10);
                e.Handled = true;
            };
            handle.DragCompleted += (_, e) =>
            {
                trimDragging = null;
                // applyingTrim blocks the Changed rebuild while TrimGroup runs, and the finally
                // block rebuilds once. The still-image notice appears only when TrimGroup returns
                // false for a clip with a still and a real delta.
                applyingTrim = true;
                HideSnapGuide();
                try
                {
                    if (!e.Canceled && !timeline!.TrimGroup(anchors, delta, left) && clip.Still is not null && Math.Abs(delta) > 1e-7)
                        Notice?.Invoke(UiStrings.T("Standbild konnte nicht verlängert oder gekürzt werden. Bitte überlappende Cues am Ende prüfen.",
                            "Could not resize the still. Check for cues overlapping its end."));
                }
                finally
                {
                    applyingTrim = false;
                    // The readouts are only forgotten here; the following RenderTracks clears them
                    // from the canvas together with everything else.
                    trimReadouts.Clear();
                    RenderTracks();
                }
                e.Handled = true;
            };
        }
    }

    /// <summary>
    /// Monotonic time in seconds taken from Stopwatch; passed to the snap helpers.
    /// </summary>
    static double DragSeconds => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    public event Action<MediaAsset>? SelectedMedia;
    public event Action<IReadOnlyCollection<TimelineClip>>? DeleteRequested;
    public bool CaptureReadOnly { get; set; }
    public event Action<FrameworkElement, TimelineClip?>? ContextRequested;
    public event Action<string>? Notice;
    public event Action<object, double, int>? AssetDropped;
    public event Action<TimelineClip>? CueDoubleClicked;
    public event Action<TimelineTrack>? VolumeRequested;
    public event Action? VolumeEditStarted;
    public event Action? VolumeEditCompleted;
    public bool EditingAppearance { get; set; }
    public bool SnapToPlayheadEnabled { get; set; } = true;

    readonly PlayheadSnap playheadSnap = new();
    readonly DispatcherTimer playheadTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };
    readonly HashSet<TimelineTrack> selectedTracks = [];
    readonly List<FrameworkElement> trimReadouts = [];
    readonly List<FrameworkElement> cueHandles = [];
    /// <summary>
    /// Canvas scale; Zoom keeps it between 4 and 192 px per second.
    /// </summary>
    double pixelsPerSecond = 48;
    /// <summary>
    /// Scrollable span in seconds; EnsureExtent only grows it, and ResetView sets it back to 30.
    /// </summary>
    double extentSeconds = 30;
    readonly HashSet<TimelineClip> selected = [];
    /// <summary>
    /// Left position in pixels and row of each dragged clip at drag start; UpdateDrag offsets
    /// thumbs from these values.
    /// </summary>
    Dictionary<TimelineClip, (double Left, int Row)> dragOrigins = [];
    /// <summary>
    /// The selection as it was before linked clips were added; this set, not the expanded one, is
    /// passed to PlanCueDrop and DropCues.
    /// </summary>
    TimelineClip[] explicitDragSelection = [];
    readonly CueSnapHold snapHold = new();
    double[] snapTargets = [];
    /// <summary>
    /// Selection before the marquee started; restored on cancel and kept underneath in add mode.
    /// </summary>
    HashSet<TimelineClip> marqueeBefore = [];

    /// <summary>
    /// Wires canvas, ruler and scroll timers. Tooltips are suppressed during playback. In capture
    /// read-only mode every press outside the ruler is swallowed, and a left press on the canvas
    /// only moves the playhead to the clicked time.
    /// </summary>
    public TimelineView()
    {
        InitializeComponent();
        Focusable = true;
        ToolTipOpening += (_, e) =>
        {
            if (playbackRunning) e.Handled = true;
        };
        PreviewMouseDown += (_, e) =>
        {
            if (!CaptureReadOnly || Ruler.IsMouseOver) return;
            if (e.ChangedButton == MouseButton.Left && ClipCanvas.IsMouseOver)
                SetPlayhead(Math.Clamp(e.GetPosition(ClipCanvas).X / pixelsPerSecond, 0, MaxTimelineSeconds), true);
            e.Handled = true;
        };
        ClipCanvas.AllowDrop = true;
        // Only library asset drags are accepted, as copies. A drop reports the asset, its time in
        // seconds (at least 0) and the row under the pointer to the host.
        ClipCanvas.DragOver += (_, e) =>
        {
            if (e.Data.GetDataPresent("DalraTra.Asset"))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        };
        ClipCanvas.Drop += (_, e) =>
        {
            if (CaptureReadOnly || e.Data.GetData("DalraTra.Asset") is not { } asset) return;
            var point = e.GetPosition(ClipCanvas);
            AssetDropped?.Invoke(asset, Math.Max(0, point.X / pixelsPerSecond), RowAt(point.Y));
            e.Handled = true;
        };
        Ruler.SizeChanged += (_, __) => Ruler.InvalidateVisual();
        ClipCanvas.PreviewMouseDown += Canvas_MouseDown;
        // A right click on empty canvas sets the active row and the playhead from the click
        // position before asking for the context menu with no clip.
        ClipCanvas.MouseRightButtonUp += (_, e) =>
        {
            if (IsThumb(e.OriginalSource as DependencyObject)) return;
            var point = Mouse.GetPosition(ClipCanvas);
            ActiveRow = Math.Clamp(RowAt(point.Y), 0, Math.Max(0, (timeline?.Tracks.Count ?? 1) - 1));
            SetPlayhead(point.X / pixelsPerSecond, true);
            ContextRequested?.Invoke(ClipCanvas, null);
            e.Handled = true;
        };
        ClipCanvas.MouseMove += Canvas_MouseMove;
        ClipCanvas.MouseUp += Canvas_MouseUp;
        Ruler.ScrubStarted += BeginPlayheadDrag;
        Ruler.SeekRequested += time => UpdatePlayheadDrag(time);
        Ruler.ScrubEnded += EndPlayheadDrag;
        scrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        scrollTimer.Tick += (_, __) => ScrollDuringDrag();
        // Stops both timers when unloaded, so no tick runs against a detached view.
        Unloaded += (_, __) =>
        {
            scrollTimer.Stop();
            EndPlayheadDrag();
        };
    }

    /// <summary>
    /// Changed rebuilds unless a live edit is in progress; each of those edits rebuilds itself when
    /// it finishes. ViewChanged always rebuilds.
    /// </summary>
    public void Attach(ProjectTimeline project)
    {
        timeline = project;
        project.Changed += (_, __) =>
        {
            if (!EditingAppearance && activeLevel is null && fadeDragging is null && trimDragging is null
                && appearanceDragging is null && !applyingTrim)
                RenderTracks();
        };
        project.ViewChanged += (_, __) => RenderTracks();
        RenderTracks();
    }

    /// <summary>
    /// Keeps the time at the left edge in place. Example: offset 960 px at 48 px/s is 20 s; zooming
    /// ×2 gives 96 px/s and a new offset of 1920 px. Ignored during clip drags and scrubs.
    /// </summary>
    public void Zoom(double multiplier)
    {
        if (dragging is not null || scrubbingPlayhead) return;
        var seconds = TimelineScroll.HorizontalOffset / pixelsPerSecond;
        pixelsPerSecond = Math.Clamp(pixelsPerSecond * multiplier, 4, 192);
        RenderTracks(seconds * pixelsPerSecond);
    }

    public void RefreshLabels() => RenderTracks();

    /// <summary>
    /// Closes open clip tooltips and disables them while playing, re-enabling them when playback
    /// stops; repeated calls with the same state do nothing.
    /// </summary>
    public void SetPlaybackRunning(bool playing)
    {
        if (playbackRunning == playing) return;
        playbackRunning = playing;
        foreach (var thumb in ClipCanvas.Children.OfType<Thumb>().Where(t => t.Tag is TimelineClip))
        {
            if (playing && thumb.ToolTip is System.Windows.Controls.ToolTip tip) tip.IsOpen = false;
            ToolTipService.SetIsEnabled(thumb, !playing);
        }
    }

    /// <summary>
    /// Clears interaction and selection state but does not render; the next RenderTracks scrolls to
    /// the origin because of resetViewport.
    /// </summary>
    public void ResetView()
    {
        Ruler.EndScrub();
        EndPlayheadDrag();
        scrollTimer.Stop();
        selectedClip = null;
        selected.Clear();
        selectedTracks.Clear();
        extentSeconds = 30;
        resetViewport = true;
    }

    /// <summary>
    /// Grows extentSeconds to the largest of its current value, the timeline end plus a margin (at
    /// least 30 s or one viewport width), and needed. The canvas is at least as wide as the
    /// viewport, and every lane border is stretched to match.
    /// </summary>
    void EnsureExtent(double needed = 0)
    {
        if (timeline is null) return;
        var margin = Math.Max(30, TimelineScroll.ViewportWidth / pixelsPerSecond);
        extentSeconds = Math.Max(extentSeconds, Math.Max(timeline.End + margin, needed));
        ClipCanvas.Width = Math.Max(TimelineScroll.ViewportWidth, extentSeconds * pixelsPerSecond);
        foreach (var lane in ClipCanvas.Children.OfType<Border>().Where(b => b.Tag is TimelineTrack))
            lane.Width = ClipCanvas.Width;
    }

    /// <summary>
    /// Rebuilds the whole canvas and header column from the timeline. The scroll offsets and
    /// keyboard focus are reapplied after layout.
    /// </summary>
    void RenderTracks(double? horizontalOffset = null)
    {
        if (timeline is null) return;
        var horizontal = horizontalOffset ?? TimelineScroll.HorizontalOffset;
        var vertical = TimelineScroll.VerticalOffset;
        if (resetViewport)
        {
            horizontal = 0;
            vertical = 0;
            resetViewport = false;
        }
        var revision = ++renderRevision;
        // Focus is restored only if it was inside this view beforehand and the rebuild is not
        // caused by a track height change.
        var restoreFocus = IsKeyboardFocusWithin && !resizingTrack;
        // Selected tracks and clips are looked up again by Id in the current timeline, so
        // selection carries over by identity and anything that no longer exists drops out.
        if (!timeline.Tracks.Any(t => t.Clips.Contains(selectedClip!))) selectedClip = null;
        var trackIds = selectedTracks.Select(t => t.Id).ToHashSet();
        selectedTracks.Clear();
        selectedTracks.UnionWith(timeline.Tracks.Where(t => trackIds.Contains(t.Id)));
        var selectedIds = selected.Select(c => c.Id).ToHashSet();
        selected.Clear();
        selected.UnionWith(timeline.AllClips.Where(c => selectedIds.Contains(c.Id)));
        selectedClip = selected.FirstOrDefault();
        // Open tooltips are closed before their thumbs are removed from the canvas.
        foreach (var thumb in ClipCanvas.Children.OfType<Thumb>())
            if (thumb.ToolTip is System.Windows.Controls.ToolTip tip) tip.IsOpen = false;
        HideSnapGuide();
        captureBars.Clear();
        captureLevels.Clear();
        ClipCanvas.Children.Clear();
        fadeLayers.Clear();
        cueHandles.Clear();
        Labels.Children.Clear();
        EnsureExtent();
        // One extra RowHeight below the last track gives room for dropping onto a new lane.
        ClipCanvas.Height = Math.Max(RowHeight, timeline.Tracks.Sum(t => timeline.DisplayHeight(t)) + RowHeight);
        Labels.Height = ClipCanvas.Height;

        for (var row = 0; row < timeline.Tracks.Count; row++)
        {
            var track = timeline.Tracks[row];
            // Hidden tracks get no lane, header or clips.
            if (timeline.IsTrackHidden(track)) continue;
            var height = timeline.DisplayHeight(track);
            var accent = Accent(track.Kind);
            var background = track.Kind switch
            {
                TrackKind.Video => "#101C30",
                TrackKind.Audio => "#171A32",
                _ => "#21182C"
            };
            var lane = new Border
            {
                Tag = track, Width = ClipCanvas.Width, Height = height, Background = Brush(background),
                BorderBrush = Brush("#29334A"), BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Canvas.SetTop(lane, RowTop(row));
            ClipCanvas.Children.Add(lane);

            var label = new Border
            {
                Width = 176, Height = height, Background = Brush(background), Padding = new Thickness(12, 0, 5, 0),
                BorderBrush = Brush("#29334A"), BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Focus or bring-into-view requests from headers and thumbs are handled here, so they
            // do not make the scroll viewer jump.
            label.RequestBringIntoView += (_, e) => e.Handled = true;
            var header = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            var remove = new Button
            {
                Content = "×", Width = 26, Height = 26, MinHeight = 20, Padding = new Thickness(0),
                IsEnabled = !timeline.IsCaptureLocked(track),
                ToolTip = UiStrings.T("Spur entfernen · enthaltene Cues vorher prüfen", "Remove track · review its cues first")
            };
            AutomationProperties.SetName(remove, UiStrings.T(track.Name + " entfernen", "Remove " + track.Name));
            ToolTipService.SetShowOnDisabled(remove, true);
            // A host handler takes over track removal; without one, only a track the timeline
            // accepts as empty is removed.
            remove.Click += (_, __) =>
            {
                if (RemoveTrackRequested is not null)
                {
                    RemoveTrackRequested(track);
                    return;
                }
                if (timeline!.RemoveEmptyTrack(track))
                    Notice?.Invoke(UiStrings.T(track.Name + " entfernt.", track.Name + " removed."));
            };
            DockPanel.SetDock(remove, Dock.Right);
            header.Children.Add(remove);
            var collapse = new Button
            {
                Content = track.IsCollapsed ? "▸" : "▾", Width = 30, Height = 30, MinHeight = 30, FontSize = 16,
                Padding = new Thickness(0),
                ToolTip = UiStrings.T("Spur ein-/ausklappen · nur Ansicht", "Collapse/expand track · view only")
            };
            collapse.Click += (_, __) => timeline!.SetTrackCollapsed(track, !track.IsCollapsed);
            DockPanel.SetDock(collapse, Dock.Left);
            header.Children.Add(collapse);
            header.Children.Add(new Border
            {
                Width = 3, Height = 21, CornerRadius = new CornerRadius(1.5), Background = Brush(accent),
                Margin = new Thickness(0, 0, 10, 0)
            });
            // Capture-locked tracks get a lock prefix, and linked tracks an anchor prefix.
            var name = new TextBlock
            {
                Text = (timeline.IsCaptureLocked(track) ? "🔒 " : track.LinkId is null ? "" : "⚓ ") + track.Name,
                FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                ToolTip = UiStrings.T("Doppelklick auf den Namen: Spur umbenennen", "Double-click the name: rename track")
            };
            name.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ClickCount != 2) return;
                if (!timeline!.CanEditCapture(new[] { track }))
                {
                    e.Handled = true;
                    return;
                }
                trackPress = null;
                RenameRequested?.Invoke(track);
                e.Handled = true;
            };
            header.Children.Add(name);

            // Header row, tools row (zero height when collapsed) and, for capture tracks, the
            // capture controls row.
            var layout = new Grid { VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(track.IsCollapsed ? 0 : 32) });
            layout.Children.Add(header);
            var tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };

            void Tool(string text, string help, Action action)
            {
                var button = new Button
                {
                    Content = text, ToolTip = help, MinHeight = 30, Height = 30, Width = 30,
                    Padding = new Thickness(0), FontSize = 16, Margin = new Thickness(2, 0, 0, 0)
                };
                button.Click += (_, __) => action();
                tools.Children.Add(button);
            }

            // Steps the height by ±24 px within 64…240 px; resizingTrack is reset in finally even
            // if the timeline throws.
            void ResizeTrack(double change)
            {
                resizingTrack = true;
                try
                {
                    timeline!.SetTrackHeight(track, Math.Clamp(timeline.DisplayHeight(track) + change, 64, 240));
                }
                finally
                {
                    resizingTrack = false;
                }
            }

            Tool("−", UiStrings.T("Spur verkleinern · nur Ansicht", "Reduce track height · view only"), () => ResizeTrack(-24));
            Tool("+", UiStrings.T("Spur vergrößern · nur Ansicht", "Increase track height · view only"), () => ResizeTrack(24));
            if (track.Kind == TrackKind.Audio && !timeline.IsCaptureLocked(track))
            {
                // Audio volume is edited live. activeLevel suppresses rebuilds until
                // EditCompleted, which then rebuilds once.
                var level = new TrackLevelControl
                {
                    Value = track.VolumeDb, MinHeight = 30, Height = 30, Padding = new Thickness(3, 0, 3, 0), FontSize = 10
                };
                level.EditStarted += () =>
                {
                    activeLevel = level;
                    VolumeEditStarted?.Invoke();
                };
                level.ValueEdited += value => timeline!.SetTrackVolume(track, value);
                level.EditCompleted += () =>
                {
                    activeLevel = null;
                    VolumeEditCompleted?.Invoke();
                    RenderTracks();
                };
                level.Click += (_, __) => VolumeRequested?.Invoke(track);
                tools.Children.Add(level);
            }
            if (track.Kind == TrackKind.Audio && !timeline.IsCaptureLocked(track))
                Tool(track.IsMuted ? "🔇" : "🔊",
                    UiStrings.T(track.IsMuted ? "Ton einschalten · Vorschau und Export" : "Spur stummschalten · Vorschau und Export",
                        track.IsMuted ? "Unmute track · preview and export" : "Mute track · preview and export"),
                    () => timeline!.SetTrackMuted(track, !track.IsMuted));
            if (track.IsCollapsed) tools.Visibility = Visibility.Collapsed;
            Grid.SetRow(tools, 1);
            layout.Children.Add(tools);
            AddCaptureControls(layout, track, row);
            label.Child = layout;
            WireTrackLabel(label, track);
            Canvas.SetTop(label, RowTop(row));
            Labels.Children.Add(label);

            // Collapsed tracks show only their header, without clips, handles or transitions.
            if (track.IsCollapsed) continue;
            foreach (var clip in track.Clips)
            {
                // Thumbs are at least 18 px wide; the marquee hit test and the fade and trim
                // handles use the same minimum, so they line up with the visible thumb.
                var thumb = new Thumb
                {
                    DataContext = clip, Tag = clip,
                    Width = Math.Max(18, clip.Duration * pixelsPerSecond), Height = height - 14,
                    Cursor = Cursors.SizeAll, Focusable = true, Opacity = track.IsMuted ? 0.45 : 1,
                    Background = Brush(track.Kind == TrackKind.Effect ? "#49304B" : track.Kind == TrackKind.Audio ? "#302B58" : "#20455B"),
                    BorderBrush = Brush(selected.Contains(clip) ? "#FFFFFF" : accent),
                    Template = (ControlTemplate)Resources["ClipTemplate"],
                    ToolTip = UiStrings.T(
                        $"{clip.Name}\nStart: {MediaItem.FormatTime(TimeSpan.FromSeconds(clip.Start))}\nDauer: {MediaItem.FormatTime(TimeSpan.FromSeconds(clip.Duration))}\nKlick: auswählen, Zeitkopf bleibt · Shift+Klick: Zeitkopf setzen\nStrg+Klick: Auswahl ändern · Strg+Shift+Klick: Bereich auswählen\nZiehen: verschieben · {StudioShortcuts.Gesture("Delete")}: entfernen · Alt: ohne Einrasten",
                        $"{clip.Name}\nStart: {MediaItem.FormatTime(TimeSpan.FromSeconds(clip.Start))}\nDuration: {MediaItem.FormatTime(TimeSpan.FromSeconds(clip.Duration))}\nClick: select, keep playhead · Shift+click: set playhead\nCtrl+click: toggle selection · Ctrl+Shift+click: select range\nDrag: move · {StudioShortcuts.Gesture("Delete")}: remove · Alt: no snapping")
                };
                // The text is wrapped in a ToolTip object so rebuilds and playback can close it
                // through IsOpen.
                if (clip.SupportsMediaLink)
                    thumb.ToolTip = MediaLinkDescription(clip) + "\n\n" + thumb.ToolTip?.ToString();
                thumb.ToolTip = new System.Windows.Controls.ToolTip { Content = thumb.ToolTip };
                ToolTipService.SetIsEnabled(thumb, !playbackRunning);
                AutomationProperties.SetName(thumb, clip.Name + ", " + track.Name);
                Canvas.SetLeft(thumb, clip.Start * pixelsPerSecond);
                Canvas.SetTop(thumb, RowTop(row) + 7);
                Panel.SetZIndex(thumb, selected.Contains(clip) ? 20 : 1);
                thumb.RequestBringIntoView += (_, e) => e.Handled = true;
                thumb.PreviewMouseDown += Clip_PreviewMouseDown;
                thumb.MouseRightButtonUp += (_, e) =>
                {
                    if (!selected.Contains(clip)) SelectClips([clip]);
                    if (timeline!.CanEditCapture(new[] { clip }))
                        ContextRequested?.Invoke(thumb, clip);
                    e.Handled = true;
                };
                thumb.GotKeyboardFocus += (_, __) =>
                {
                    if (Mouse.LeftButton != MouseButtonState.Pressed && !selected.Contains(clip)) SelectClips([clip]);
                };
                thumb.DragStarted += Clip_DragStarted;
                thumb.DragDelta += Clip_DragDelta;
                thumb.DragCompleted += Clip_DragCompleted;
                ClipCanvas.Children.Add(thumb);
                // Capture-locked clips get no fade, trim or brightness handles.
                if (!timeline.IsCaptureLocked(clip))
                {
                    DrawFadeHandles(clip, track, row);
                    DrawTrimHandles(clip, row);
                    DrawBrightness(clip, row);
                }
            }
            foreach (var fade in timeline.Transitions(track))
                DrawTransition(fade, row);
        }

        // The playhead is moved through its TranslateTransform, so SetPlayhead does not need to
        // touch canvas positions.
        playheadLine = new Line
        {
            Stroke = Brush("#FFB475"), StrokeThickness = 1.5, IsHitTestVisible = false,
            Y2 = ClipCanvas.Height, RenderTransform = new TranslateTransform()
        };
        Panel.SetZIndex(playheadLine, 80);
        ClipCanvas.Children.Add(playheadLine);
        SetPlayhead(Playhead);
        UpdateSelectionVisuals();
        Ruler.PixelsPerSecond = pixelsPerSecond;
        Ruler.InvalidateVisual();
        // Deferred to Loaded priority so the offsets apply after the new canvas size is laid out;
        // a newer render makes this callback do nothing.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (revision != renderRevision) return;
            if (restoreFocus)
            {
                var focus = ClipCanvas.Children.OfType<Thumb>().FirstOrDefault(t => ReferenceEquals(t.Tag, selectedClip));
                if (focus is not null) focus.Focus();
                else Focus();
            }
            TimelineScroll.ScrollToHorizontalOffset(horizontal);
            TimelineScroll.ScrollToVerticalOffset(vertical);
        }));
    }

    /// <summary>
    /// Shades the crossfade span and draws two crossing diagonals over it. The text label appears
    /// only when the span is wider than 100 px.
    /// </summary>
    void DrawTransition(TimelineTransition fade, int row)
    {
        var width = Math.Max(1, fade.Duration * pixelsPerSecond);
        var overlay = new Grid
        {
            Width = width, Height = RowSize(row) - 14, IsHitTestVisible = false, ClipToBounds = true,
            Background = Brush("#704E3A65")
        };
        overlay.Children.Add(new Line
        {
            X1 = 0, Y1 = 2, X2 = width, Y2 = RowSize(row) - 16, Stroke = Brush("#F87ABE"), StrokeThickness = 1.5
        });
        overlay.Children.Add(new Line
        {
            X1 = 0, Y1 = RowSize(row) - 16, X2 = width, Y2 = 2, Stroke = StudioAccent.Brush, StrokeThickness = 1.5
        });
        if (width > 100)
            overlay.Children.Add(new TextBlock
            {
                Text = UiStrings.T($"Überblendung · {fade.Duration:0.##} s", $"Crossfade · {fade.Duration:0.##} s"),
                FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Background = Brush("#DB101729"), Padding = new Thickness(4, 1, 4, 1)
            });
        Canvas.SetLeft(overlay, fade.Start * pixelsPerSecond);
        Canvas.SetTop(overlay, RowTop(row) + 7);
        Panel.SetZIndex(overlay, 30);
        ClipCanvas.Children.Add(overlay);
    }

    public IReadOnlyCollection<TimelineClip> Selection => selected;
    /// <summary>Every clip of the attached timeline; empty before one is attached.</summary>
    public IReadOnlyList<TimelineClip> Clips => timeline?.AllClips ?? [];

    /// <summary>
    /// Expands the clip's track and selects the clip. After layout it scrolls vertically just far
    /// enough to show the row, then centers the playhead horizontally.
    /// </summary>
    public void RevealClip(TimelineClip clip)
    {
        if (timeline is null || timeline.RowOf(clip) < 0) return;
        var track = timeline.Tracks[timeline.RowOf(clip)];
        timeline.SetTrackCollapsed(track, false);
        SelectClips([clip]);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            var row = timeline!.RowOf(clip);
            if (row < 0) return;
            var top = RowTop(row);
            var bottom = top + RowSize(row);
            if (top < TimelineScroll.VerticalOffset)
                TimelineScroll.ScrollToVerticalOffset(top);
            else if (bottom > TimelineScroll.VerticalOffset + TimelineScroll.ViewportHeight)
                TimelineScroll.ScrollToVerticalOffset(Math.Max(0, bottom - TimelineScroll.ViewportHeight));
            CenterPlayhead();
        }));
    }

    /// <summary>
    /// Builds the link summary placed in front of a clip's tooltip. Linked clips list their
    /// companion names, excluding the clip itself.
    /// </summary>
    internal string MediaLinkDescription(TimelineClip clip)
    {
        if (timeline?.IsMediaLinked(clip) == true)
            return (clip.Source.Capture is not null
                    ? UiStrings.T("Aufnahme · Verankert mit: ", "Recording · Linked with: ")
                    : UiStrings.T("V+A · Verankert mit: ", "V+A · Linked with: "))
                + string.Join(", ", timeline.MediaCompanions(clip).Where(c => !ReferenceEquals(c, clip)).Select(c => c.Name));
        return clip.Source.Capture is null
            ? UiStrings.T("V | A · Video und Ton sind nicht verankert.", "V | A · Video and audio are not linked.")
            : UiStrings.T("Aufnahmespuren sind nicht verankert.", "Recording tracks are not linked.");
    }

    /// <summary>
    /// True while any pointer gesture or level edit is in progress; DeleteSelection refuses to act
    /// then.
    /// </summary>
    public bool IsInteracting =>
        scrubbingPlayhead || activeLevel is not null || trimDragging is not null || appearanceDragging is not null
        || dragging is not null || fadeDragging is not null || marqueeStart.HasValue || trackDragging;

    public double Playhead { get; private set; }
    public int ActiveRow { get; private set; }
    /// <summary>The track of the active row, where new material from the libraries goes.</summary>
    public TimelineTrack? TargetTrack => timeline is { } project && ActiveRow >= 0 && ActiveRow < project.Tracks.Count ? project.Tracks[ActiveRow] : null;
    public event Action<double>? SeekRequested;
    public event Action? ViewChanged;

    public ProjectView CaptureView() => new(
        Playhead, pixelsPerSecond, TimelineScroll.HorizontalOffset, TimelineScroll.VerticalOffset,
        selected.Select(c => c.Id).ToArray(), ActiveRow, 240, 260, 252,
        selectedTracks.Select(t => t.Id).ToArray(),
        timeline?.Tracks.Where(t => t.IsCollapsed).Select(t => t.Id).ToArray());

    /// <summary>
    /// Collapsed tracks are restored first, so row heights are right before rendering. A null view
    /// resets everything to the origin. Otherwise zoom, selection and playhead are applied before
    /// rendering at the saved horizontal offset, and the vertical offset is applied after layout.
    /// </summary>
    public void RestoreView(ProjectView? view)
    {
        timeline?.RestoreCollapsedTracks(view?.CollapsedTracks ?? Array.Empty<Guid>());
        if (view is null)
        {
            ResetView();
            RenderTracks();
            SetPlayhead(0);
            return;
        }
        selectedTracks.Clear();
        selectedTracks.UnionWith(timeline!.Tracks.Where(t => (view.TrackSelection ?? Array.Empty<Guid>()).Contains(t.Id)));
        pixelsPerSecond = view.Zoom;
        ActiveRow = Math.Clamp(view.ActiveRow, 0, Math.Max(0, timeline.Tracks.Count - 1));
        selected.Clear();
        foreach (var clip in timeline.AllClips.Where(c => (view.Selection ?? Array.Empty<Guid>()).Contains(c.Id)))
            selected.Add(clip);
        selectedClip = selected.FirstOrDefault();
        anchorClip = selectedClip;
        SetPlayhead(view.Playhead);
        RenderTracks(view.Horizontal);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => TimelineScroll.ScrollToVerticalOffset(view.Vertical)));
    }

    /// <summary>
    /// Grows the extent so the playhead can be centered, then scrolls only if the offset changes by
    /// at least half a pixel. Near the start the offset stays at 0.
    /// </summary>
    public void CenterPlayhead()
    {
        var needed = Playhead + TimelineScroll.ViewportWidth / pixelsPerSecond / 2;
        if (needed > extentSeconds) EnsureExtent(needed);
        var offset = Math.Max(0, Playhead * pixelsPerSecond - TimelineScroll.ViewportWidth / 2);
        if (Math.Abs(offset - TimelineScroll.HorizontalOffset) >= 0.5)
            TimelineScroll.ScrollToHorizontalOffset(offset);
    }

    public bool PlayheadLocked { get; set; }

    /// <summary>
    /// Non-finite times become 0 and all times clamp to 0…MaxTimelineSeconds. Requests that would
    /// notify are dropped while the playhead is locked, but silent updates still apply.
    /// </summary>
    public void SetPlayhead(double time, bool notify = false)
    {
        if (notify && PlayheadLocked) return;
        Playhead = Math.Clamp(double.IsFinite(time) ? time : 0, 0, MaxTimelineSeconds);
        Ruler.Playhead = Playhead;
        UpdateCaptureBars();
        if (playheadLine?.RenderTransform is TranslateTransform transform)
            transform.X = Playhead * pixelsPerSecond;
        if (notify)
        {
            SeekRequested?.Invoke(Playhead);
            ViewChanged?.Invoke();
        }
    }

    /// <summary>
    /// Replaces the clip selection and clears the track selection. The first clip the set yields
    /// becomes the selected clip and the range anchor, and sets the active row and the media shown
    /// elsewhere.
    /// </summary>
    public void SelectClips(IEnumerable<TimelineClip> clips)
    {
        selectedTracks.Clear();
        selected.Clear();
        foreach (var clip in clips) selected.Add(clip);
        selectedClip = selected.FirstOrDefault();
        anchorClip = selectedClip;
        if (selectedClip is not null)
        {
            ActiveRow = timeline!.RowOf(selectedClip);
            SelectedMedia?.Invoke(selectedClip.Source);
        }
        UpdateSelectionVisuals();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Repaints track header borders and clip thumb borders and Z-order from the current selection
    /// sets without rebuilding anything.
    /// </summary>
    void UpdateSelectionVisuals()
    {
        foreach (var label in Labels.Children.OfType<Border>())
        {
            var isSelected = label.Tag is TimelineTrack track && selectedTracks.Contains(track);
            label.BorderBrush = isSelected ? StudioAccent.Brush : Brush("#29334A");
            label.BorderThickness = isSelected ? new Thickness(2) : new Thickness(0, 0, 0, 1);
        }
        foreach (var thumb in ClipCanvas.Children.OfType<Thumb>())
        {
            var clip = (TimelineClip)thumb.Tag;
            var track = timeline!.Tracks.FirstOrDefault(t => t.Clips.Contains(clip));
            thumb.BorderBrush = Brush(selected.Contains(clip) ? "#FFFFFF" : Accent(track?.Kind ?? TrackKind.Video));
            thumb.BorderThickness = new Thickness(selected.Contains(clip) ? 2 : 1);
            Panel.SetZIndex(thumb, selected.Contains(clip) ? 20 : 1);
        }
    }

    /// <summary>
    /// Runs before the Thumb starts a drag. The playhead seek happens only on the first click of a
    /// sequence. Capture-locked clips are marked handled so they never drag; on a double-click
    /// CanEditCapture is called and its result is not used.
    /// </summary>
    void Clip_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || timeline is null) return;
        var clip = (TimelineClip)((Thumb)sender).Tag;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        SelectCueAt(clip, ctrl, shift, Mouse.GetPosition(ClipCanvas).X / pixelsPerSecond, e.ClickCount == 1);
        if (timeline.IsCaptureLocked(clip))
        {
            e.Handled = true;
            if (e.ClickCount == 2) timeline.CanEditCapture(new[] { clip });
            return;
        }
        if (e.ClickCount == 2)
        {
            CueDoubleClicked?.Invoke(clip);
            e.Handled = true;
            return;
        }
        // Ctrl and Shift presses are handled so the thumb does not start a drag, and cancel any
        // pending narrowing click.
        if (ctrl || shift)
        {
            Focus();
            collapseOnClick = false;
            e.Handled = true;
            if (ctrl)
                Notice?.Invoke(UiStrings.T($"{selected.Count} Cues ausgewählt. Zum Verschieben die Auswahl ohne Strg/Shift ziehen.",
                    $"{selected.Count} cues selected. Drag the selection without Ctrl/Shift to move it."));
        }
    }

    /// <summary>
    /// Applies pointer selection rules and, when seek is set and the binding for these modifiers is
    /// Seek, moves the playhead to the clicked time.
    /// </summary>
    internal void SelectCueAt(TimelineClip clip, bool ctrl, bool shift, double clickedTime, bool seek = true)
    {
        SelectCueForPointer(clip, ctrl, shift);
        if (seek && StudioPointerBindings.CueAction(ctrl, shift) == CuePointerAction.Seek)
            SetPlayhead(clickedTime, true);
        SelectedMedia?.Invoke(clip.Source);
        UpdateSelectionVisuals();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// The modifier combination chooses the action through StudioPointerBindings. Range selects the
    /// timeline range from the anchor, and Toggle flips one clip. Seek, or a click on an unselected
    /// clip, selects only that clip. A plain Select on an already-selected clip keeps the
    /// multi-selection so it can be dragged.
    /// </summary>
    internal void SelectCueForPointer(TimelineClip clip, bool ctrl, bool shift)
    {
        if (timeline is null) return;
        selectedTracks.Clear();
        collapseOnClick = !ctrl && !shift && selected.Contains(clip) && selected.Count > 1;
        var action = StudioPointerBindings.CueAction(ctrl, shift);
        if (action == CuePointerAction.Range && anchorClip is not null)
        {
            selected.Clear();
            foreach (var cue in timeline.Range(anchorClip, clip)) selected.Add(cue);
        }
        else if (action == CuePointerAction.Toggle)
        {
            if (!selected.Add(clip)) selected.Remove(clip);
            anchorClip = clip;
        }
        else if (action == CuePointerAction.Seek || !selected.Contains(clip))
        {
            selected.Clear();
            selected.Add(clip);
            anchorClip = clip;
        }
        if (action is CuePointerAction.Select or CuePointerAction.Seek) anchorClip = clip;
        // The clicked clip becomes the selected clip unless a toggle just removed it.
        selectedClip = selected.Contains(clip) ? clip : selected.FirstOrDefault();
        ActiveRow = timeline.RowOf(clip);
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// A drag on an unselected clip replaces the selection with it. The selection is copied into
    /// explicitDragSelection, and each clip's starting left position and row are recorded.
    /// </summary>
    void Clip_DragStarted(object sender, DragStartedEventArgs e)
    {
        dragging = (Thumb)sender;
        selectedClip = (TimelineClip)dragging.Tag;
        if (!selected.Contains(selectedClip))
        {
            selected.Clear();
            selected.Add(selectedClip);
        }
        dragging.Focus();
        moved = false;
        explicitDragSelection = selected.ToArray();
        dragOrigins = selected.ToDictionary(c => c, c => (c.Start * pixelsPerSecond, timeline!.RowOf(c)));
        dragLeft = Canvas.GetLeft(dragging);
        dragTop = Canvas.GetTop(dragging);
        var pointer = Mouse.GetPosition(ClipCanvas);
        dragAnchor = new Point(pointer.X - dragLeft, pointer.Y - dragTop);
        pressPoint = Mouse.GetPosition(TimelineScroll);
        dragDelta = 0;
        dragRowDelta = 0;
        snapTargets = CueSnapTargets(selected);
        // Resets the snap hold at zero delta so snapping starts fresh for this drag.
        snapHold.Reset(0, DragSeconds);
        HideSnapGuide();
    }

    /// <summary>
    /// Movements under 3 px (in scroll-viewer coordinates) are ignored. On the first real movement,
    /// linked clips join the selection and the origins are recorded again so they move too.
    /// </summary>
    void Clip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (!moved && (Mouse.GetPosition(TimelineScroll) - pressPoint).Length < 3) return;
        if (!moved)
        {
            selected.UnionWith(timeline!.LinkedClips(selected));
            UpdateSelectionVisuals();
            dragOrigins = selected.ToDictionary(c => c, c => (c.Start * pixelsPerSecond, timeline.RowOf(c)));
        }
        moved = true;
        scrollTimer.Start();
        UpdateDrag();
    }

    /// <summary>
    /// Previews a group move without changing the timeline: thumbs and fade layers move to the
    /// planned positions and turn red when PlanCueDrop rejects the move. The change is applied in
    /// Clip_DragCompleted.
    /// </summary>
    void UpdateDrag()
    {
        if (dragging is null || selectedClip is null || timeline is null || selected.Count == 0) return;
        var pointer = Mouse.GetPosition(ClipCanvas);
        var left = pointer.X - dragAnchor.X;
        // The clamp keeps every clip at or after 0 and before MaxTimelineSeconds. Example: clips
        // starting at 2 s and 5 s can move left by at most 2 s.
        dragDelta = Math.Clamp(left / pixelsPerSecond - selectedClip.Start,
            -selected.Min(c => c.Start), MaxTimelineSeconds - selected.Max(c => c.End));
        // Above the canvas gives row −1, below the last track gives Tracks.Count, and anything
        // else gives the row under the pointer.
        var row = pointer.Y < 0 ? -1 : pointer.Y >= RowTop(timeline.Tracks.Count) ? timeline.Tracks.Count : RowAt(pointer.Y);
        dragRowDelta = row - dragOrigins[selectedClip].Row;
        // Snapping considers targets within 10 px of the moving edges; snapHold decides whether
        // the snap is held, and Alt disables it.
        var candidate = timeline.FindGroupSnap(selected, dragDelta, 0, 10 / pixelsPerSecond, snapTargets);
        var snapping = !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var snap = snapHold.Update(dragDelta, candidate, pixelsPerSecond, DragSeconds, snapping);
        // A snap is accepted only if the snapped move is itself a valid plan; otherwise the
        // unsnapped delta is used.
        if (snap is not null && timeline.PlanCueDrop(explicitDragSelection, snap.Delta, dragRowDelta) is not null)
        {
            dragDelta = snap.Delta;
            ShowSnapGuide(snap.TargetTime);
        }
        else HideSnapGuide();
        var plan = timeline.PlanCueDrop(explicitDragSelection, dragDelta, dragRowDelta);
        var valid = plan is not null;
        if (newLaneHint is not null)
        {
            ClipCanvas.Children.Remove(newLaneHint);
            newLaneHint = null;
        }
        // When the plan would create new tracks, a hint near the pointer says how many.
        if (plan is not null && plan.NewTracks.Length != 0)
        {
            newLaneHint = new Border
            {
                Background = Brush("#E6172030"), BorderBrush = StudioAccent.Brush, BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4), IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = UiStrings.T($"Beim Loslassen: {plan.NewTracks.Length} neue passende Spur(en)",
                        $"On drop: {plan.NewTracks.Length} new matching track(s)"),
                    Foreground = Brush("#FFFFFF")
                }
            };
            Canvas.SetLeft(newLaneHint, Math.Max(TimelineScroll.HorizontalOffset + 8, left));
            Canvas.SetTop(newLaneHint, Math.Max(0, pointer.Y - 34));
            Panel.SetZIndex(newLaneHint, 95);
            ClipCanvas.Children.Add(newLaneHint);
        }
        foreach (var handle in cueHandles)
            handle.Visibility = Visibility.Hidden;
        foreach (var thumb in ClipCanvas.Children.OfType<Thumb>())
        {
            var clip = (TimelineClip)thumb.Tag;
            if (!dragOrigins.TryGetValue(clip, out var origin)) continue;
            Canvas.SetLeft(thumb, origin.Left + dragDelta * pixelsPerSecond);
            // Vertical placement follows the plan's target track when it is already in the list,
            // and otherwise the origin row plus the row delta, clamped to 0…Count.
            var target = plan?.Moves.First(m => ReferenceEquals(m.Clip, clip)).Target;
            var top = target is not null && timeline.Tracks.Contains(target)
                ? RowTop(timeline.Tracks.ToList().IndexOf(target))
                : RowTop(Math.Clamp(origin.Row + dragRowDelta, 0, timeline.Tracks.Count));
            Canvas.SetTop(thumb, top + 7);
            if (fadeLayers.TryGetValue(clip, out var layer))
            {
                Canvas.SetLeft(layer, origin.Left + dragDelta * pixelsPerSecond);
                Canvas.SetTop(layer, top + 7);
            }
            thumb.BorderBrush = Brush(valid ? "#FFFFFF" : "#F78989");
            Panel.SetZIndex(thumb, 40);
        }
        EnsureExtent(selected.Max(c => c.End) + dragDelta + 10);
    }

    /// <summary>
    /// Runs every 30 ms during clip drags and marquees. Inside 48 px of a horizontal edge, or 22 px
    /// of a vertical edge, it scrolls 0.45 px per pixel of intrusion, clamped to 2…28 px. Example:
    /// 10 px from the left edge gives (48 − 10) × 0.45 = 17.1 px left. The preview is then
    /// recomputed for the new scroll position.
    /// </summary>
    void ScrollDuringDrag()
    {
        static double Speed(double position, double size, double edge) =>
            position < edge ? -Math.Clamp((edge - position) * 0.45, 2, 28)
            : position > size - edge ? Math.Clamp((position - size + edge) * 0.45, 2, 28)
            : 0;

        // The timer stops itself once no active drag or marquee is left.
        if ((dragging is null || !dragging.IsDragging || !moved) && !marqueeStart.HasValue)
        {
            scrollTimer.Stop();
            return;
        }
        var pointer = Mouse.GetPosition(TimelineScroll);
        var width = TimelineScroll.ViewportWidth;
        var height = TimelineScroll.ViewportHeight;
        if (width <= 0 || height <= 0) return;
        var horizontal = Speed(pointer.X, width, 48);
        var vertical = Speed(pointer.Y, height, 22);
        if (horizontal > 0) EnsureExtent((TimelineScroll.HorizontalOffset + width + horizontal + 100) / pixelsPerSecond);
        TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset + horizontal);
        TimelineScroll.ScrollToVerticalOffset(TimelineScroll.VerticalOffset + vertical);
        if (marqueeStart.HasValue) UpdateMarquee();
        else UpdateDrag();
    }

    /// <summary>
    /// A drag that never moved only applies the narrowing click. A cancelled drag rebuilds to
    /// discard the preview. Otherwise DropCues applies the move, and a refusal shows a notice and
    /// rebuilds.
    /// </summary>
    void Clip_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        scrollTimer.Stop();
        dragging = null;
        HideSnapGuide();
        snapHold.Reset(0, 0);
        snapTargets = [];
        if (newLaneHint is not null)
        {
            ClipCanvas.Children.Remove(newLaneHint);
            newLaneHint = null;
        }
        if (timeline is null || selectedClip is null) return;
        if (!moved)
        {
            if (collapseOnClick) SelectClips([selectedClip]);
            UpdateSelectionVisuals();
            return;
        }
        if (e.Canceled)
        {
            RenderTracks();
            return;
        }
        var unchanged = Math.Abs(dragDelta) < 1e-6 && dragRowDelta == 0;
        if (!timeline.DropCues(explicitDragSelection, dragDelta, dragRowDelta))
        {
            Notice?.Invoke(UiStrings.T("Die Gruppe passt nicht auf diese Spurtypen.", "The group does not fit these track types."));
            RenderTracks();
            return;
        }
        // A zero move still rebuilds explicitly, so the thumbs leave their preview styling.
        if (unchanged) RenderTracks();
        Notice?.Invoke(UiStrings.T($"{selected.Count} Cue(s) gemeinsam verschoben.", $"{selected.Count} cue(s) moved together."));
    }

    /// <summary>
    /// Removes the dashed guide and returns the playhead line to its normal stroke.
    /// </summary>
    void HideSnapGuide()
    {
        if (snapGuide is not null) ClipCanvas.Children.Remove(snapGuide);
        snapGuide = null;
        if (playheadLine is not null)
        {
            playheadLine.Stroke = Brush("#FFB475");
            playheadLine.StrokeThickness = 1.5;
        }
    }

    /// <summary>
    /// A snap onto the playhead thickens and recolors the playhead line instead of drawing a
    /// separate guide; any other time gets a dashed guide across the full canvas height.
    /// </summary>
    void ShowSnapGuide(double time)
    {
        if (Math.Abs(time - Playhead) < 1e-7)
        {
            HideSnapGuide();
            if (playheadLine is not null)
            {
                playheadLine.Stroke = Brush("#72E6BD");
                playheadLine.StrokeThickness = 3;
            }
            return;
        }
        if (snapGuide is null)
        {
            snapGuide = new Line
            {
                X1 = 0, X2 = 0, Y1 = 0, Stroke = Brush("#FFCE91"), StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 2 }, IsHitTestVisible = false
            };
            Panel.SetZIndex(snapGuide, 90);
            ClipCanvas.Children.Add(snapGuide);
        }
        snapGuide.Y2 = ClipCanvas.Height;
        Canvas.SetLeft(snapGuide, time * pixelsPerSecond);
    }

    /// <summary>
    /// Does nothing during a gesture, without a selection, or in capture read-only mode. A host
    /// handler takes over deletion; without one, the group is removed from the timeline here.
    /// </summary>
    public void DeleteSelection()
    {
        if (timeline is null || IsInteracting || selected.Count == 0) return;
        if (CaptureReadOnly) return;
        if (DeleteRequested is not null)
        {
            DeleteRequested(selected.ToArray());
            return;
        }
        timeline.RemoveGroup(selected.ToArray());
        selected.Clear();
        selectedClip = null;
        UpdateSelectionVisuals();
        Notice?.Invoke(UiStrings.T("Auswahl entfernt. Die Quelldateien bleiben erhalten.", "Selection removed. Source files are kept."));
    }

    /// <summary>
    /// Restores the playhead from before a scrub and cancels level edits and thumb drags;
    /// CancelDrag makes each drag's completion handler run with Canceled set. A marquee returns to
    /// the selection it started from.
    /// </summary>
    public void CancelInteraction()
    {
        if (scrubbingPlayhead)
        {
            var before = playheadBeforeDrag;
            Ruler.EndScrub();
            EndPlayheadDrag();
            SetPlayhead(before, true);
        }
        activeLevel?.Cancel();
        trimDragging?.CancelDrag();
        appearanceDragging?.CancelDrag();
        fadeDragging?.CancelDrag();
        dragging?.CancelDrag();
        if (marqueeStart.HasValue)
        {
            selected.Clear();
            selected.UnionWith(marqueeBefore);
            EndMarquee();
            UpdateSelectionVisuals();
        }
    }

    /// <summary>
    /// Starts a marquee on empty canvas. Without Ctrl or Shift the selection is cleared
    /// immediately; with them the marquee adds to the previous selection. Mouse capture keeps move
    /// and up events coming while the pointer leaves the canvas.
    /// </summary>
    void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || timeline is null || e.OriginalSource is CaptureBar
            || IsThumb(e.OriginalSource as DependencyObject)) return;
        selectedTracks.Clear();
        Focus();
        var point = Mouse.GetPosition(ClipCanvas);
        ActiveRow = Math.Clamp(RowAt(point.Y), 0, Math.Max(0, timeline.Tracks.Count - 1));
        marqueeStart = point;
        marqueeBefore = selected.ToHashSet();
        marqueeMoved = false;
        marqueeAdd = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (!marqueeAdd) selected.Clear();
        marquee = new Rectangle
        {
            Stroke = StudioAccent.Brush, Fill = StudioAccent.Tint, StrokeThickness = 1, IsHitTestVisible = false
        };
        Panel.SetZIndex(marquee, 100);
        ClipCanvas.Children.Add(marquee);
        ClipCanvas.CaptureMouse();
        UpdateSelectionVisuals();
        e.Handled = true;
    }

    /// <summary>
    /// Same ancestor walk as FromButton, looking for any Thumb.
    /// </summary>
    static bool IsThumb(DependencyObject? element)
    {
        for (; element is not null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            if (element is Thumb) return true;
        return false;
    }

    /// <summary>
    /// The marquee stays inactive until the pointer moves more than 3 px, so a plain click can
    /// still seek on release.
    /// </summary>
    void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (marqueeStart is not { } start) return;
        if ((Mouse.GetPosition(ClipCanvas) - start).Length > 3) marqueeMoved = true;
        if (!marqueeMoved) return;
        scrollTimer.Start();
        UpdateMarquee();
    }

    /// <summary>
    /// Recomputes the selection from scratch each time. In add mode it starts from marqueeBefore,
    /// then adds every clip whose thumb rectangle (same 18 px minimum and 7 px inset as the thumbs)
    /// intersects the marquee. Pointer coordinates are clamped to 0, so the rectangle stays on the
    /// canvas.
    /// </summary>
    void UpdateMarquee()
    {
        if (marqueeStart is not { } start || marquee is null || timeline is null) return;
        var pointer = Mouse.GetPosition(ClipCanvas);
        var area = new Rect(start, new Point(Math.Max(0, pointer.X), Math.Max(0, pointer.Y)));
        Canvas.SetLeft(marquee, area.Left);
        Canvas.SetTop(marquee, area.Top);
        marquee.Width = area.Width;
        marquee.Height = area.Height;
        selected.Clear();
        if (marqueeAdd) selected.UnionWith(marqueeBefore);
        foreach (var clip in timeline.AllClips)
        {
            var row = timeline.RowOf(clip);
            if (area.IntersectsWith(new Rect(clip.Start * pixelsPerSecond, RowTop(row) + 7,
                    Math.Max(18, clip.Duration * pixelsPerSecond), RowSize(row) - 14)))
                selected.Add(clip);
        }
        selectedClip = selected.FirstOrDefault();
        anchorClip = selectedClip;
        UpdateSelectionVisuals();
    }

    void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (marqueeStart is not { } start || e.ChangedButton != MouseButton.Left) return;
        // A click without movement moves the playhead to the press point.
        if (!marqueeMoved) SetPlayhead(start.X / pixelsPerSecond, true);
        EndMarquee();
        ViewChanged?.Invoke();
        e.Handled = true;
    }

    void EndMarquee()
    {
        marqueeStart = null;
        scrollTimer.Stop();
        if (marquee is not null) ClipCanvas.Children.Remove(marquee);
        marquee = null;
        ClipCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Keeps the header column and ruler in step with scrolling, grows the extent when the viewport
    /// widens, and refreshes any active marquee or drag preview, since scrolling changes what lies
    /// under the pointer.
    /// </summary>
    void TimelineScroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        Labels.RenderTransform = new TranslateTransform(0, -TimelineScroll.VerticalOffset);
        Ruler.Offset = TimelineScroll.HorizontalOffset;
        Ruler.InvalidateVisual();
        if (e.ViewportWidthChange != 0) EnsureExtent();
        if (e.HorizontalChange == 0 && e.VerticalChange == 0) return;
        if (marqueeStart.HasValue) UpdateMarquee();
        else if (dragging is not null && moved) UpdateDrag();
    }

    public bool HorizontalWheelEnabled { get; set; }

    /// <summary>
    /// Horizontal wheel scrolling works when enabled or while Shift is held; otherwise the wheel is
    /// left to the scroll viewer.
    /// </summary>
    void TimelineScroll_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!HorizontalWheelEnabled && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        TimelineScroll.ScrollToHorizontalOffset(TimelineScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    static string Accent(TrackKind kind) => kind switch
    {
        TrackKind.Video => "#79DDFF",
        TrackKind.Audio => "#A28AFF",
        _ => "#F87ABE"
    };

    /// <summary>
    /// Frozen brushes can be shared and are not watched for changes; a new brush is created on
    /// every call.
    /// </summary>
    static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
