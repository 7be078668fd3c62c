/*
 * Builds the property panel for one timeline clip by adding WPF rows to a caller-supplied
 * StackPanel, and routes each edit back through the timeline. The clip is first resolved: a
 * capture-locked clip may be swapped for its capture layout clip, and all later rows and callbacks
 * use that resolved clip. Sections then run in a fixed order with early returns, so a clip shows
 * only one of these sets: the lock notice, the effect rows, the audio track mix rows, or the
 * appearance, cue-text and graphic rows. A shared CuePanelBuilder holds the body, clip, appearance
 * and effect, and most rows are added through it. Its body field is briefly redirected to a
 * collapsible sub-panel for the graphic animation rows.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Rows are appended to body in the order they are created, so the order of statements is the
    /// on-screen order. Each early return ends the panel for that case: locked clips, animation
    /// effects, swap effects, other effects, and clips with audio. Any rows added before a return
    /// stay visible.
    /// </summary>
    private void BuildCueProperties(StackPanel body, TimelineClip clip)
    {
        // propertyClip starts as the clicked clip and may be replaced by the live layout clip. All
        // lambdas below capture propertyClip, not clip, so edits go to the replacement.
        var propertyClip = clip;
        // For a capture-locked clip, the track that holds it is looked up. Rows then target the
        // layout clip only if such a track exists and CaptureLayout returns a value; otherwise
        // propertyClip stays the clicked clip.
        if (timeline.IsCaptureLocked(propertyClip))
        {
            var liveTrack = timeline.Tracks.FirstOrDefault(track => track.Clips.Contains(propertyClip));
            if (liveTrack is not null && timeline.CaptureLayout(liveTrack) is { } layoutClip) propertyClip = layoutClip;
        }

        // liveLayout is computed from the possibly replaced clip. When true, it hides the motion
        // button, the HDR light area button and the reverse/speed/audio block, and it adds the
        // note below.
        var liveLayout = timeline.CaptureLayoutTrack(propertyClip) is not null;
        if (liveLayout)
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.T("Live-Bild anordnen · gilt für alle Aufnahmeabschnitte dieser Quelle. Originaldateien bleiben unverändert. Bewegungen werden hier nicht als Animation aufgezeichnet.", "Arrange live picture · applies to all recorded segments of this source. Original files stay unchanged. These movements are not recorded as animation."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 10)
            });
        // The lock is checked again on the resolved clip. If that clip is still locked, the panel
        // ends here and shows only the live layout note (when liveLayout is set) and this notice.
        if (timeline.IsCaptureLocked(propertyClip))
        {
            body.Children.Add(new TextBlock { Text = UiStrings.T("🔒 Bearbeitung nach Ende der Live-Capture-Session verfügbar.", "🔒 Editing is available after the live capture session ends."), TextWrapping = TextWrapping.Wrap });
            return;
        }

        // Motion recording is offered only for visual sources (video, title or image) that have no
        // audio, and never in live layout mode.
        if (!liveLayout && propertyClip.Source.Kind is MediaKind.Video or MediaKind.Title or MediaKind.Image
            && !ProjectTimeline.HasAudio(propertyClip))
        {
            var motion = new Button { Content = UiStrings.T("Bewegung aufnehmen / gestalten …", "Record / design motion …"), Margin = new(0, 4, 0, 8) };
            motion.Click += (_, _) => RecordCueAnimation(propertyClip);
            body.Children.Add(motion);
        }

        // A clip without its own appearance uses AppearanceRules.Default, so every row below
        // starts from the default values. This snapshot sets only the initial values; edits are
        // written through the panel builder.
        var appearance = propertyClip.Appearance ?? AppearanceRules.Default;
        // The rows are built by the panel builder; every edit goes through the timeline, which
        // redraws the timeline, the preview and this panel.
        var panel = new CuePanelBuilder { owner = this, body = body, clip = propertyClip, liveLayout = liveLayout, appearance = appearance, effect = appearance.Effect! };

        // The HDR light area button depends on LocalHdrLight support and is hidden in live layout
        // mode. The brightness button below is not gated by liveLayout.
        if (!liveLayout && LocalHdrLight.Supported(propertyClip))
            panel.AddButton("HDR-Lichtbereich", "HDR light area", () => ChooseLocalHdrArea(propertyClip));
        if (GeneratedHdr.IsGenerated(propertyClip))
            panel.AddButton("HDR-Lichthelligkeit", "HDR light brightness", () => OpenGeneratedHdrPanel(propertyClip));

        // The check box mirrors and sets the preview editing state for this clip only. It is shown
        // only when StudioPreview reports support.
        if (StudioPreview.SupportsPreviewEditing(propertyClip))
            panel.Check("Direkt in der Vorschau bearbeiten", "Edit directly in preview",
                Preview.IsPreviewEditingEnabled(propertyClip), enabled =>
                {
                    Preview.SetPreviewEditing(propertyClip, enabled);
                });

        // Every path in this branch ends in a return, so effect clips never get the playback,
        // track mix, opacity, position, text or graphic rows further down.
        var effect = appearance.Effect;
        if (effect is not null)
        {
            // Animation effects hand the whole rest of the panel to BuildAnimationProperties. Only
            // the rows added above (motion, HDR, preview editing) stay next to it.
            if (effect.Kind == EffectKind.Animation)
            {
                BuildAnimationProperties(body, propertyClip);
                return;
            }
            // EffectLabel supplies one text, which is passed as both the German and the English
            // label.
            panel.AddLabel(EffectLabel(effect.Kind), EffectLabel(effect.Kind));
            // Index 0 means the effect lasts only during the cue and index 1 means it stays
            // active. A stored KeepActive of true therefore preselects index 1.
            var lifetime = new ComboBox { ItemsSource = new[] { UiStrings.T("Nur während des Cues", "Only during cue"), UiStrings.T("Danach aktiv bleiben", "Stay active afterwards") }, SelectedIndex = effect.KeepActive == true ? 1 : 0 };
            panel.AddLabel("Wirkungsdauer", "Lifetime");
            body.Children.Add(lifetime);
            // KeepActive is written first. The IsLoaded check then skips the rebuild for events
            // raised while the combo box is not yet loaded. Once loaded, RebuildProperties rebuilds
            // the whole panel, so the fade-out row is added or dropped to match the new lifetime.
            lifetime.SelectionChanged += (_, _) =>
            {
                panel.ModifyEffect(e => e with { KeepActive = lifetime.SelectedIndex == 1 });
                if (!lifetime.IsLoaded) return;
                panel.RebuildProperties();
            };
            // This note appears only for KeepActive effects. It matches the fade-out row further
            // down, which is left out for them.
            if (effect.KeepActive)
                panel.AddLabel("Der Cue markiert Start und Übergang. Danach bleibt der Zustand bis zum Projektende auf dieser Spur aktiv. Die Original-Cues werden nicht verlängert; Ausblenden entfällt.", "The cue marks the start and transition. Afterwards the state remains active on this track until project end. Original cues are not extended; fade-out is disabled.");
            // The swap partner list holds every other video track and leaves out the clip's own
            // track. A stored SwapTrackId that matches no listed track leaves the selection
            // empty.
            if (effect.Kind == EffectKind.MetadataSwap)
            {
                // The clip's own track is found through its row index. It is excluded so that an
                // effect cannot name its own track as partner.
                var ownLane = timeline.Tracks[timeline.RowOf(propertyClip)];
                var partners = timeline.Tracks.Where(track => track != ownLane && track.Kind == TrackKind.Video).ToArray();
                panel.AddLabel("Tauschpartner · Videospur", "Swap partner · video track");
                // The combo box lists Track objects and shows their Name. If no partner matches
                // SwapTrackId, the selected item is null and the box shows no selection.
                var pick = new ComboBox { ItemsSource = partners, DisplayMemberPath = "Name", SelectedItem = partners.FirstOrDefault(track => track.Id == effect.SwapTrackId) };
                body.Children.Add(pick);
                // ChooseSwapTrack receives the combo box itself and reads the chosen track from it
                // when the selection changes.
                pick.SelectionChanged += (_, _) => ChooseSwapTrack(propertyClip, pick);
                panel.AddLabel("Tauscht für die gesamte Cue-Länge Bildinhalt und Darstellung einschließlich Vorder-/Hintergrund. Ton, Tempo und Original-Cues bleiben unverändert. Beide Videospuren müssen zur gleichen Zeit ein Video enthalten. Ohne Tauschpartner bleibt das Bild unverändert.", "Swaps picture contents and layout, including foreground/background, for the full cue length. Audio, speed and original cues stay unchanged. Both tracks must contain video at the same time. Without a partner the picture is unchanged.");
                panel.AddLabel("Spätere Swaps tauschen den bereits geltenden Zustand erneut. Ein vorübergehender Swap kehrt danach zum vorherigen Zustand zurück. Nur bei gleichem Startzeitpunkt hat die oberste FX-Leiste Vorrang. Bei überlappenden Videos wird der zuletzt begonnene Video-Cue getauscht.", "Later swaps exchange the current layout again. A temporary swap returns to the previous state afterwards. Only swaps with the same start time give priority to the top FX lane. For overlapping videos, the most recently started video cue is swapped.");
                // Swap effects stop here, so they get no fades, easing, timing text or reset
                // button.
                return;
            }
            // Blur stores its radius as Intensity in pixels (0 to 100) with no scaling. The other
            // intensity sliders store a fraction: a Blur slider at 25 stores 25, while a
            // Brightness slider at 25 stores 0.25.
            if (effect.Kind == EffectKind.Blur)
            {
                panel.AddSlider("Unschärferadius (Pixel)", "Blur radius (pixels)", effect.Intensity, 0, 100, value => panel.ModifyEffect(e => e with { Intensity = value }));
                var selectRegion = new Button
                {
                    Content = UiStrings.T("Bereich in Vorschau markieren", "Mark area in preview"),
                    Margin = new(0, 6, 0, 4)
                };
                // SelectOverlayRegion receives the button, which starts the rectangle drag in the
                // preview.
                selectRegion.Click += (_, _) => { SelectOverlayRegion(propertyClip, selectRegion); };
                body.Children.Add(selectRegion);
                var wholeFrame = new Button { Content = UiStrings.T("Gesamte Spur weichzeichnen", "Blur entire track"), Margin = new(0, 4, 0, 4) };
                wholeFrame.Click += (_, _) =>
                {
                    // No region means the whole picture. The panel is then reloaded so the shown
                    // values follow.
                    panel.ModifyEffect(e => e with { Region = null });
                    panel.RebuildProperties();
                };
                body.Children.Add(wholeFrame);
                panel.AddLabel("In der Vorschau ein Rechteck ziehen. Erneutes Ziehen ersetzt den Bereich; Esc verwirft die laufende Änderung. Der Bereich gilt für diese Spur während des Effekts.", "Drag a rectangle in the preview. Drag again to replace it; Esc cancels the current edit. The area applies to this track while the effect is active.");
            }
            else
            {
                // Zoom, flip and the three colour-mapping kinds listed here get no intensity
                // slider. Their other rows still follow.
                var noIntensity = effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.FlipHorizontal or EffectKind.FlipVertical
                    or EffectKind.Invert or EffectKind.Grayscale or EffectKind.Sepia;
                if (!noIntensity)
                {
                    // Percentage kinds may go negative down to -100. Brightness, Contrast and
                    // Saturation reach 300 and all others stop at 100. For example, Brightness
                    // gives -100..300 and Opacity gives 0..100.
                    var percentage = effect.Kind is EffectKind.Twirl or EffectKind.Brightness or EffectKind.Contrast or EffectKind.Gamma
                        or EffectKind.HueShift or EffectKind.Temperature or EffectKind.Tint or EffectKind.Exposure or EffectKind.Saturation or EffectKind.LensDistortion;
                    var min = percentage ? -100 : 0; var max = effect.Kind is EffectKind.Brightness or EffectKind.Contrast or EffectKind.Saturation ? 300 : 100;
                    // The slider shows Intensity × 100, clamped into its range, and writes value /
                    // 100 back. A stored Opacity of 1.2 shows as 100 but stays 1.2 until the
                    // slider moves; a Brightness of 1.5 shows as 150.
                    panel.AddSlider(effect.Kind == EffectKind.PixelDissolve ? "Aufgelöste Pixel (%)" : effect.Kind == EffectKind.Opacity ? "Deckkraft (%)" : "Intensität (%)", effect.Kind == EffectKind.PixelDissolve ? "Dissolved pixels (%)" : effect.Kind == EffectKind.Opacity ? "Opacity (%)" : "Intensity (%)", Math.Clamp(effect.Intensity * 100, min, max), min, max, value => panel.ModifyEffect(e => e with { Intensity = value / 100 }));
                    if (effect.Kind == EffectKind.PixelDissolve) panel.AddLabel("0 %: unverändert · 50 %: etwa die Hälfte der Pixelblöcke aufgelöst · 100 %: vollständig aufgelöst.", "0%: unchanged · 50%: approximately half the pixel blocks dissolved · 100%: fully dissolved.");
                }
            }
            // Fades run from 0 to 604800 seconds. The last argument reads the current fade from
            // the clip's effect on each call and falls back to the snapshot only when the clip no
            // longer has an effect, so the box can show values written since the panel was built.
            panel.AddNumber("Einblenden (s)", "Fade in (s)", effect.FadeIn, 0, 604800, value => panel.ModifyEffect(e => e with { FadeIn = value }), () => (propertyClip.Appearance?.Effect ?? effect).FadeIn);
            if (!effect.KeepActive) panel.AddNumber("Ausblenden (s)", "Fade out (s)", effect.FadeOut, 0, 604800, value => panel.ModifyEffect(e => e with { FadeOut = value }), () => (propertyClip.Appearance?.Effect ?? effect).FadeOut);
            // The timing line is empty here and is filled by FollowEffectTiming below.
            var timing = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
            body.Children.Add(timing);
            // Both help blocks are always created and handed to FollowEffectTiming. easingHelp is
            // always added under the easing row, but zoomHelp is added only for zoom kinds.
            var zoomHelp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 8) };
            var easingHelp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 8) };
            // The timing line and the help texts follow the cue's current effect while the timing
            // text is shown.
            FollowEffectTiming(propertyClip, effect, timing, easingHelp, zoomHelp);
            // The label mapper gives names for the four known easings; any other enum value is
            // shown by its ToString text.
            panel.Select<EffectEasing>("Verlauf", "Easing", effect.Easing, value => panel.ModifyEffect(e => e with { Easing = value }), value => value switch
            {
                EffectEasing.Linear => UiStrings.T("Linear", "Linear"),
                EffectEasing.EaseIn => UiStrings.T("Ein", "Ease in"),
                EffectEasing.EaseOut => UiStrings.T("Aus", "Ease out"),
                EffectEasing.Smooth => UiStrings.T("Ein-und-Aus", "Ease in and out"),
                _ => value.ToString()
            });
            body.Children.Add(easingHelp);
            // Zoom sizes are shown in percent (1 to 2000) and stored as factors. For example, an
            // entry of 150 stores 1.5, and the range 1..2000 stores 0.01..20.
            if (effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut)
            {
                panel.AddNumber("Anfangsgröße (%)", "Start size (%)", effect.StartScale * 100, 1, 2000, value => panel.ModifyEffect(e => e with { StartScale = value / 100 }));
                panel.AddNumber("Zielgröße beim Halten (%)", "Target size during Hold (%)", effect.EndScale * 100, 1, 2000, value => panel.ModifyEffect(e => e with { EndScale = value / 100 }));
                body.Children.Add(zoomHelp);
            }
            // This set of kinds and the set at the second centre block below share no kind, so
            // each effect gets at most one pair of centre sliders. The centre is stored as a
            // fraction, so 50 % stores 0.5.
            if (effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.Vignette or EffectKind.Twirl)
            {
                panel.AddSlider("Mittelpunkt X (%)", "Centre X (%)", effect.CenterX * 100, 0, 100, value => panel.ModifyEffect(e => e with { CenterX = value / 100 }));
                panel.AddSlider("Mittelpunkt Y (%)", "Centre Y (%)", effect.CenterY * 100, 0, 100, value => panel.ModifyEffect(e => e with { CenterY = value / 100 }));
            }
            // The preview hint follows the same kind test as the centre sliders, so the hint
            // appears exactly where the centre can be set.
            if (effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.Vignette or EffectKind.Twirl)
                panel.AddLabel("Zielpunkt direkt in der Vorschau anklicken oder ziehen. Der Effekt-Cue muss am Zeitkopf liegen. Esc setzt den Punkt zurück.", "Click or drag the target in the preview. The effect cue must be active at the playhead. Esc restores its previous position.");
            if (effect.Kind == EffectKind.Vignette)
            {
                // Vignette radius and softness are stored as the slider value with no scaling, in
                // 0.01..2 and 0.01..1.
                panel.AddSlider("Radius", "Radius", effect.Radius, .01, 2, value => panel.ModifyEffect(e => e with { Radius = value }));
                panel.AddSlider("Weichheit", "Softness", effect.Softness, .01, 1, value => panel.ModifyEffect(e => e with { Softness = value }));
                panel.ColorPick("Vignettenfarbe", "Vignette colour", effect.Color, colour => panel.ModifyEffect(e => e with { Color = colour }), true);
            }
            if (effect.Kind == EffectKind.Strobe)
            {
                // Strobe uses Frequency for pulses per second in 0.1..60. The Frequency slider
                // further down is not shown for Strobe, so this is the only rate row.
                panel.AddSlider("Pulse pro Sekunde", "Pulses per second", effect.Frequency, .1, 60, value => panel.ModifyEffect(e => e with { Frequency = value }));
                // The duty cycle is kept between 1 and 99 % and stored as a fraction, so 30 stores
                // 0.3.
                panel.AddSlider("Pulsdauer / Intervall (%)", "Pulse duty cycle (%)", effect.DutyCycle * 100, 1, 99, value => panel.ModifyEffect(e => e with { DutyCycle = value / 100 }));
                panel.AddSlider("Pulsweichheit (%)", "Pulse softness (%)", effect.Softness * 100, 1, 100, value => panel.ModifyEffect(e => e with { Softness = value / 100 }));
                // The pulse count is truncated to int when stored, and 0 keeps pulsing for the
                // full duration, as the label states.
                panel.AddNumber("Pulsanzahl (0 = gesamte Dauer)", "Pulse count (0 = full duration)", effect.Pulses, 0, 1_000_000, value => panel.ModifyEffect(e => e with { Pulses = (int)value }));
                panel.Check("Schwarze statt weiße Pulse", "Black pulses", effect.Black, value => panel.ModifyEffect(e => e with { Black = value }));
                panel.Check("Weiß / Schwarz abwechseln", "Alternate white / black", effect.Alternate, value => panel.ModifyEffect(e => e with { Alternate = value }));
                panel.AddLabel("Schnelle Lichtblitze können bei lichtempfindlichen Personen Beschwerden auslösen.", "Flashing lights can affect people with photosensitivity.");
            }
            // The slider covers -180..180°, while the number box accepts -3600..3600, so several
            // turns can be typed. Angle is stored in degrees with no scaling.
            if (effect.Kind is EffectKind.Pan or EffectKind.DirectionalBlur or EffectKind.MotionBlur or EffectKind.Rotate)
                panel.AddSlider("Richtung / Winkel (°)", "Direction / angle (°)", effect.Angle, -180, 180, value => panel.ModifyEffect(e => e with { Angle = value }), numberMinimum: -3600, numberMaximum: 3600);
            // Oscillating kinds share one rate in Hz, stored in Frequency with no scaling.
            if (effect.Kind is EffectKind.Pulse or EffectKind.Shake or EffectKind.Flicker or EffectKind.Ripple or EffectKind.Glitch or EffectKind.Noise or EffectKind.Vhs or EffectKind.Bounce)
                panel.AddSlider("Geschwindigkeit (Hz)", "Rate (Hz)", effect.Frequency, .1, 60, value => panel.ModifyEffect(e => e with { Frequency = value }));
            if (effect.Kind == EffectKind.Duotone)
            {
                // Duotone uses Color for the dark tone and Color2 for the light tone.
                panel.ColorPick("Dunkle Farbe", "Dark colour", effect.Color, colour => panel.ModifyEffect(e => e with { Color = colour }), true);
                panel.ColorPick("Helle Farbe", "Light colour", effect.Color2, colour => panel.ModifyEffect(e => e with { Color2 = colour }), true);
            }
            // Posterize reuses PixelSize to hold the number of levels per channel, limited to
            // 2..64.
            if (effect.Kind == EffectKind.Posterize)
                panel.AddNumber("Farbstufen pro Kanal", "Levels per channel", effect.PixelSize, 2, 64, value => panel.ModifyEffect(e => e with { PixelSize = value }));
            // Pattern-based kinds share PixelSize as the cell size in pixels, 1..512.
            // PixelDissolve sets the same field through its own row below.
            if (effect is { Kind: EffectKind.Glitch or EffectKind.Pixelate or EffectKind.Noise or EffectKind.Vhs })
                panel.AddSlider("Rastergröße (Pixel)", "Cell size (pixels)", effect.PixelSize, 1, 512, value => panel.ModifyEffect(e => e with { PixelSize = value }));
            // Bulge and Pinch store the radius without scaling, like the vignette radius.
            if (effect is { Kind: EffectKind.Bulge or EffectKind.Pinch })
                panel.AddSlider("Wirkungsradius", "Radius", effect.Radius, .01, 2, value => panel.ModifyEffect(e => e with { Radius = value }));
            if (effect is { Kind: EffectKind.PunchZoom or EffectKind.RadialBlur or EffectKind.Pulse or EffectKind.Rotate or EffectKind.Ripple or EffectKind.Bulge or EffectKind.Pinch or EffectKind.LensDistortion or EffectKind.ChromaticAberration })
            {
                panel.AddSlider("Mittelpunkt X (%)", "Centre X (%)", effect.CenterX * 100, 0, 100, value => panel.ModifyEffect(e => e with { CenterX = value / 100 }));
                panel.AddSlider("Mittelpunkt Y (%)", "Centre Y (%)", effect.CenterY * 100, 0, 100, value => panel.ModifyEffect(e => e with { CenterY = value / 100 }));
            }
            if (effect.Kind == EffectKind.PixelDissolve) panel.AddSlider("Pixelgröße", "Pixel size", effect.PixelSize, 1, 512, value => panel.ModifyEffect(e => e with { PixelSize = value }));
            // Reset is the last effect row and sits under all kind-specific rows.
            var reset = new Button { Content = UiStrings.T("Effekt zurücksetzen", "Reset effect"), Margin = new(0, 12, 0, 4) };
            body.Children.Add(reset);
            // Resetting gives the effect the defaults of its kind; the panel is rebuilt to show them.
            reset.Click += (_, _) => { panel.ModifyEffect(e => DefaultEffect(e.Kind)); panel.RebuildProperties(); };
            // The effect panel ends here, so effect clips show no appearance rows.
            return;
        }

        // Reverse and speed need source bounds and are hidden in live layout mode. The audio rows
        // inside are reached only through this condition.
        if (!liveLayout && ProjectTimeline.HasSourceBounds(propertyClip))
        {
            // The reverse state is written to CompatibleSelection(propertyClip), so it can change
            // several selected clips at once. The check box shows only this clip's state.
            panel.Check("Rückwärts abspielen · nur ausgewählte Cues", "Reverse playback · selected cues only", propertyClip.IsReversed, value => timeline.SetReverse(CompatibleSelection(propertyClip), value));
            // The button text shows the current rate with up to two decimals, for example 1.5 as
            // "1.5×", 2 as "2×" and 0.333 as "0.33×".
            var speed = new Button { Content = UiStrings.T("Wiedergabegeschwindigkeit … ", "Playback speed … ") + propertyClip.PlaybackRate.ToString("0.##") + "×", Margin = new(0, 8, 0, 8) };
            speed.Click += (_, _) => ChoosePlaybackRate(propertyClip);
            body.Children.Add(speed);
            // audioClip is null for clips without audio, which skips the whole audio block.
            var audioClip = ProjectTimeline.HasAudio(propertyClip) ? propertyClip : null;
            if (audioClip is not null)
            {
                // A clip without stored playback settings starts from PlaybackSettings.Default.
                // Each row below writes through ModifyPlayback, which receives the current
                // settings.
                var playback = audioClip.Appearance?.Playback ?? PlaybackSettings.Default;
                panel.Check("Tonhöhe bei Tempoänderung beibehalten", "Preserve pitch when changing speed", playback.PreservePitch, value => panel.ModifyPlayback(p => p with { PreservePitch = value }));
                panel.AddLabel("Equalizer · Klang und Sprache", "Equalizer · tone and speech");
                // The three equaliser bands share a range of ±18 dB and store the slider value in
                // dB with no scaling.
                panel.AddSlider("Tiefen (dB)", "Low (dB)", playback.LowDb, -18, 18, value => panel.ModifyPlayback(p => p with { LowDb = value }));
                panel.AddSlider("Mitten (dB)", "Mid (dB)", playback.MidDb, -18, 18, value => panel.ModifyPlayback(p => p with { MidDb = value }));
                panel.AddSlider("Höhen (dB)", "High (dB)", playback.HighDb, -18, 18, value => panel.ModifyPlayback(p => p with { HighDb = value }));
                panel.AddLabel("Tonhöhe", "Pitch");
                // Pitch is stored in semitones, from -24 to 24, with no scaling.
                panel.AddSlider("Tonhöhe (Halbtöne)", "Pitch (semitones)", playback.PitchSemitones, -24, 24, value => panel.ModifyPlayback(p => p with { PitchSemitones = value }));
                panel.AddLabel("Verzerrung", "Distortion");
                // Distortion and echo amounts are shown in percent and stored as fractions, so 40
                // stores 0.4. Echo delay is stored in seconds.
                panel.AddSlider("Verzerrung (%)", "Distortion (%)", playback.Distortion * 100, 0, 100, value => panel.ModifyPlayback(p => p with { Distortion = value / 100 }));
                panel.AddLabel("Echo · Raum und Wiederholung", "Echo · space and repeats");
                panel.AddSlider("Echo (%)", "Echo (%)", playback.Echo * 100, 0, 100, value => panel.ModifyPlayback(p => p with { Echo = value / 100 }));
                panel.AddSlider("Echo-Verzögerung (s)", "Echo delay (s)", playback.EchoDelay, .01, 2, value => panel.ModifyPlayback(p => p with { EchoDelay = value }));
                // extra is a snapshot taken when the panel is built. Every dialog button below
                // receives this same instance, and AudioEffects.Default is used when none is
                // stored.
                var extra = playback.Effects ?? AudioEffects.Default;
                panel.AddButton("Lautstärke und Stereo", "Level and stereo", () => OpenLevelAndStereo(propertyClip, extra));
                panel.AddButton("Dynamik", "Dynamics", () => OpenDynamics(propertyClip, extra));
                panel.AddButton("Sprache und Filter", "Speech and filters", () => OpenSpeechAndFilters(propertyClip, extra));
                panel.AddButton("Raum und Delay", "Room and delay", () => OpenRoomAndDelay(propertyClip, extra));
                panel.AddButton("Modulation und Klangverfremdung", "Modulation and sound design", () => OpenModulation(propertyClip, extra));
                panel.AddLabel("Tempo ändert die Cue-Länge. Verankerter Videoton folgt mit. Audioeffekte werden während der Wiedergabe berechnet; unveränderte Videovorschauen bleiben erhalten. Der Export verwendet dieselben Effekte.", "Speed changes cue duration. Linked video audio follows. Audio effects are processed during playback; unchanged video previews are retained. Export uses the same effects.");
            }
        }

        // Every clip with audio ends here with track volume and mute, including clips that got the
        // audio effect rows above. Such clips never reach the opacity, position or text rows.
        if (ProjectTimeline.HasAudio(propertyClip))
        {
            // Volume and mute belong to the whole track found through the clip's row, not to the
            // clip, so other clips on that track are affected as well.
            var track = timeline.Tracks[timeline.RowOf(propertyClip)];
            // TrackMixControls holds the track and the panel builder, and its SetVolume and
            // SetMuted methods serve as the row callbacks.
            var mix = new TrackMixControls { track = track, editor = panel };
            // Track volume is edited in dB from -60 to +12.
            panel.AddSlider("Spurlautstärke (dB)", "Track volume (dB)", track.VolumeDb, -60, 12, mix.SetVolume);
            panel.Check("Stumm", "Muted", track.IsMuted, mix.SetMuted);
            return;
        }

        // Opacity is shown in percent and stored as a fraction, so 80 stores 0.8.
        panel.AddSlider("Deckkraft (%)", "Opacity (%)", appearance.Opacity * 100, 0, 100, value => panel.ModifyAppearance(a => a with { Opacity = value / 100 }));
        // The canvas constraint is offered only for visual sources that have no capture layout
        // track. This is the same test that sets liveLayout.
        if (propertyClip.Source.Kind is MediaKind.Video or MediaKind.Title or MediaKind.Image
            && timeline.CaptureLayoutTrack(propertyClip) is null)
            panel.Check("Innerhalb der Bildfläche halten", "Keep inside the canvas", appearance.KeepInsideFrame, value => panel.ModifyAppearance(a => a with { KeepInsideFrame = value }));
        // Pixel position rows exist only for clips without a cue. Cue clips get percentage
        // position rows from their text style further down.
        if (propertyClip.Cue is null)
        {
            // The frame size comes from VideoExport for the Auto aspect ratio and is used to turn
            // pixel offsets into percent.
            var frame = VideoExport.FrameSize(timeline, VideoAspectRatio.Auto);
            var position = new PositionControls { frame = frame, editor = panel };
            // X is stored as a pixel offset from the centre and shown as a percent where 50 is the
            // centre. With a width of 1920, X = 480 shows 50 + 480 / 1920 × 100 = 75. The number
            // box allows ±19200 px: 19200 / 1920 = 10, so it accepts -950 to 1050.
            panel.AddSlider("Position X (%)", "Position X (%)", 50 + appearance.X / frame.Width * 100, 0, 100,
                position.SetX,
                numberMinimum: 50 - 19200 / frame.Width * 100,
                numberMaximum: 50 + 19200 / frame.Width * 100);
            // Y follows the same mapping as X, but uses the frame height.
            panel.AddSlider("Position Y (%)", "Position Y (%)", 50 + appearance.Y / frame.Height * 100, 0, 100,
                position.SetY,
                numberMinimum: 50 - 19200 / frame.Height * 100,
                numberMaximum: 50 + 19200 / frame.Height * 100);
        }
        // Scale sliders cover 1..300 %, while the number boxes accept up to 2000 %. The value is
        // stored as a factor, so 150 stores 1.5.
        panel.AddSlider("Größe X (%)", "Scale X (%)", appearance.ScaleX * 100, 1, 300, value => panel.ModifyAppearance(a => a with { ScaleX = value / 100 }), numberMinimum: 1, numberMaximum: 2000);
        panel.AddSlider("Größe Y (%)", "Scale Y (%)", appearance.ScaleY * 100, 1, 300, value => panel.ModifyAppearance(a => a with { ScaleY = value / 100 }), numberMinimum: 1, numberMaximum: 2000);
        // Rotation is stored in degrees. As with the effect angle, the box allows ±3600° beyond
        // the ±180° slider.
        panel.AddSlider("Drehung (°)", "Rotation (°)", appearance.Rotation, -180, 180, value => panel.ModifyAppearance(a => a with { Rotation = value }), numberMinimum: -3600, numberMaximum: 3600);
        // Base brightness, cropping and background removal are offered only for video sources, not
        // for titles or images.
        if (propertyClip.Source.Kind is MediaKind.Video)
        {
            // Base brightness is stored as a factor from 0 to 4, so 100 % stores 1.
            panel.AddSlider("Grundhelligkeit (%)", "Base brightness (%)", appearance.Brightness * 100, 0, 400, value => panel.ModifyAppearance(a => a with { Brightness = value / 100 }));
            // Each crop side is limited to 99 % and stored as a fraction of the picture, so 25
            // stores 0.25.
            panel.AddSlider("Zuschnitt links (%)", "Crop left (%)", appearance.CropLeft * 100, 0, 99, value => panel.ModifyAppearance(a => a with { CropLeft = value / 100 }));
            panel.AddSlider("Zuschnitt rechts (%)", "Crop right (%)", appearance.CropRight * 100, 0, 99, value => panel.ModifyAppearance(a => a with { CropRight = value / 100 }));
            panel.AddSlider("Zuschnitt oben (%)", "Crop top (%)", appearance.CropTop * 100, 0, 99, value => panel.ModifyAppearance(a => a with { CropTop = value / 100 }));
            panel.AddSlider("Zuschnitt unten (%)", "Crop bottom (%)", appearance.CropBottom * 100, 0, 99, value => panel.ModifyAppearance(a => a with { CropBottom = value / 100 }));
            panel.AddButton("Hintergrund entfernen (experimentell)", "Remove background (experimental)", () => SelectOrKeyBackground(propertyClip));
        }
        // Cue clips get text rows. Every change goes through Cue, which receives the cue's current
        // style and returns the new style.
        if (propertyClip.Cue is not null)
        {
            // A text source on a subtitle track gets a hint about converting to text cues for
            // burned-in rendering.
            if (propertyClip.Source.Kind == MediaKind.Text)
                panel.AddLabel("Diese Cue liegt auf einer Untertitelspur. Für fest ins Video gerenderten Text und Karaoke: Rechtsklick → In Text-Cues umwandeln.", "This cue is on a subtitle track. To render text and karaoke into the video: right-click → Convert to text cues.");
            // The timing note appears only when SubtitleTiming finds at least one part for this
            // cue.
            if (SubtitleTiming.Parts(propertyClip).Count > 0)
                panel.AddLabel("Importierte Wort-/Zeichenzeiten aktiv. Änderungen an der Gestaltung erhalten die Zeiten; Änderungen am Text selbst heben sie für diesen Cue auf.", "Imported word/character timing is active. Styling changes preserve timing; changing the text itself removes it for this cue.");
            // The text style is read once for the values shown; every row writes its change to the
            // cue's own style.
            var textStyle = SubtitleAppearance.Read(propertyClip, true);
            // Karaoke rows appear only when LyricsTiming reports the cue ready. Otherwise, a cue
            // that has detail timing gets the note about what is missing.
            if (LyricsTiming.Ready(propertyClip))
            {
                panel.AddLabel("Karaoke · genaue Zeichenzeiten", "Karaoke · exact character timing");
                // Without a stored karaoke style, a default fill style with three preset
                // colours is used.
                var karaoke = textStyle.Karaoke ?? new KaraokeStyle(KaraokeMode.Fill, "#C8D2E3", "#FFCF70", "#79DDFF");
                // Each karaoke row starts from the cue's stored karaoke style when there is one,
                // and otherwise from the default. Changing one field on a cue with no karaoke
                // therefore stores the whole default style with that one field changed.
                panel.Select("Darstellung", "Display", karaoke.Mode, mode => Cue(propertyClip, s => s with { Karaoke = (s.Karaoke ?? karaoke) with { Mode = mode } }), KaraokeModeLabel);
                panel.ColorPick("Noch nicht gesungen", "Not yet sung", karaoke.PendingColor, colour => Cue(propertyClip, s => s with { Karaoke = (s.Karaoke ?? karaoke) with { PendingColor = colour } }), false);
                // The active and sung colours go through their own helpers, which receive the
                // fallback style together with the chosen colour.
                panel.ColorPick("Aktives Zeichen", "Active character", karaoke.ActiveColor, colour => SetKaraokeActiveColour(propertyClip, karaoke, colour), false);
                panel.ColorPick("Bereits gesungen", "Already sung", karaoke.SungColor, colour => SetKaraokeSungColour(propertyClip, karaoke, colour), false);
                panel.AddLabel("Karaoke verwendet diese drei Farben. Zeiten und echte Pausen bleiben erhalten; alle vier Varianten werden ins Video gerendert. Bei Hintergrundfüllung bleibt die Schrift auf der Füllung automatisch hell oder dunkel lesbar.", "Karaoke uses these three colours. Timing and real gaps are preserved; all four variants are rendered into the video. Background fill automatically uses readable light or dark lettering on the filled area.");
            }
            else if (propertyClip.Cue.DetailTiming is not null)
                panel.AddLabel("Für Karaoke müssen alle Wörter Zeichenzeiten haben und der Text muss unverändert sein. Zeiten im Lyrics Studio ergänzen und das Projekt erneut importieren.", "Karaoke needs character timing for every word and unchanged text. Complete timing in Lyrics Studio and import the project again.");
            // The text animation dialog is offered for every cue clip, whether or not karaoke is
            // ready.
            panel.AddButton("Textanimation aus Zeitmarken", "Text animation from timing", () => OpenTextAnimation(propertyClip));
            panel.ColorPick("Textfarbe", "Text colour", textStyle.Color, colour => Cue(propertyClip, s => s with { Color = colour }), true);
            // Only Title sources get the full text style settings. Their callback replaces the
            // whole cue style with the value it receives.
            if (propertyClip.Source.Kind == MediaKind.Title) panel.AddTextStyleSettings(textStyle, value => Cue(propertyClip, _ => value));
            panel.ColorPick("Texthintergrund", "Text background", textStyle.Background, colour => Cue(propertyClip, s => s with { Background = colour }), true);
            // Cue text position is stored directly in percent (0..100), unlike the pixel offsets
            // used for clips without a cue.
            panel.AddSlider("Position X (%)", "Position X (%)", textStyle.X, 0, 100, value => Cue(propertyClip, s => s with { X = value }));
            panel.AddSlider("Position Y (%)", "Position Y (%)", textStyle.Y, 0, 100, value => Cue(propertyClip, s => s with { Y = value }));
            panel.AddSlider("Konturstärke", "Outline width", textStyle.OutlineWidth, 0, 50, value => Cue(propertyClip, s => s with { OutlineWidth = value }));
            panel.ColorPick("Konturfarbe", "Outline colour", textStyle.OutlineColor, colour => Cue(propertyClip, s => s with { OutlineColor = colour }), true);
            panel.AddSlider("Schatten", "Shadow", textStyle.Shadow, 0, 100, value => Cue(propertyClip, s => s with { Shadow = value }));
            // The button for text, font and style is the last cue row, and EditText receives the
            // clip.
            var font = new Button { Content = UiStrings.T("Text, Schrift und Gestaltung …", "Text, font and style …"), Margin = new(0, 12, 0, 4) }; body.Children.Add(font);
            font.Click += (_, _) => EditText(propertyClip);
        }
        // The graphic rows follow the cue rows when both exist. Every change goes through
        // UpdateGraphic, which receives the current graphic and returns the new one.
        var graphic = appearance.Graphic;
        if (graphic is not null)
        {
            // animationControls is a separate panel, so its rows can be shown or collapsed
            // together.
            var animationControls = new StackPanel();
            // Light trails and spotlights relabel the colour rows as light colours. Spotlights
            // also lose the stroke width and shadow rows.
            var glow = graphic.Kind == GraphicKind.LightTrail; var spotlight = graphic.Kind == GraphicKind.Spotlight;
            bool kinetic = KineticSettings.IsKinetic(graphic);
            // A light trail gets a design button in place of the animation selector. Spotlights
            // and kinetic graphics get neither.
            if (glow)
            {
                var trail = new Button { Content = UiStrings.T("Leuchtspur / Kurve gestalten …", "Design light trail / curve …"), Margin = new(0, 8, 0, 6) };
                trail.Click += (_, _) => OpenLightTrail(propertyClip); body.Children.Add(trail);
            }
            else if (!spotlight && !kinetic)
                panel.Select("Animation", "Animation", graphic.Animation, value => SetGraphicAnimation(propertyClip, animationControls, value), GraphicAnimationName);
            if (kinetic)
            {
                // A kinetic graphic without stored settings uses this default set. Every kinetic
                // row writes to the stored settings when present and to this default otherwise.
                var settings = graphic.Kinetic ?? new KineticSettings(KineticMode.Assemble, 17, 2, 3, 3, 4, 1, .15, .45, 96, 4, 6, 1, .85, false, .7, false, true);
                // Kinetic text gets the assembly and flight rows. Other kinetic graphics get only
                // speed, acceleration and particle count, and both kinds get the seed row.
                if (graphic.Kind == GraphicKind.KineticText)
                {
                    panel.Select("Aufbau", "Assembly", settings.Mode, value => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Mode = value } }), KineticModeLabel);
                    // Moving the assembly start also pushes the first centre pass to at least
                    // start + 1 s. For example, with FirstPass 3 and BuildStart set to 4,
                    // FirstPass becomes 5.
                    panel.AddNumber("Aufbau beginnt (s)", "Assembly starts (s)", settings.BuildStart, 0, 600,
                        v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { BuildStart = v, FirstPass = Math.Max((g.Kinetic ?? settings).FirstPass, v + 1) } }));
                    // A new assembly duration keeps the first pass at least 1 s after the end of
                    // assembly. For example, with start 2, duration 3 and FirstPass 4, FirstPass
                    // becomes 2 + 3 + 1 = 6.
                    panel.AddNumber("Aufbaudauer (s)", "Assembly duration (s)", settings.BuildDuration, .1, 600,
                        v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { BuildDuration = v, FirstPass = Math.Max((g.Kinetic ?? settings).FirstPass, (g.Kinetic ?? settings).BuildStart + v + 1) } }));
                    // An entered first pass is raised to start + duration + 1 when it is lower.
                    // For example, with start 2 and duration 3, an entry of 4 is stored as 6.
                    panel.AddNumber("Erster Mittendurchflug (s)", "First centre pass (s)", settings.FirstPass, 2, 600,
                        v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { FirstPass = Math.Max(v, (g.Kinetic ?? settings).BuildStart + (g.Kinetic ?? settings).BuildDuration + 1) } }));
                    panel.AddNumber("Durchflugabstand (s)", "Time between passes (s)", settings.PassInterval, 1, 60, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { PassInterval = v } }));
                    panel.Check("Abwechslungsreiche Flugbahnen", "Varied flight paths", settings.VariedFlight, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { VariedFlight = v } }));
                    panel.AddSlider("Unterschiedliche Blockgeschwindigkeiten", "Individual block speed variation", settings.SpeedSpread, 0, 1, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { SpeedSpread = v } }));
                    panel.Check("Letzter Block kommt verspätet an", "One last block arrives late", settings.LateFragment, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { LateFragment = v } }));
                    panel.Check("Bewegungsspuren hinter Blöcken", "Motion trails behind blocks", settings.Trails, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Trails = v } }));
                    panel.AddSlider("Räumliche Tiefe", "Spatial depth", settings.Depth, .5, 2.5, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Depth = v } }));
                    panel.AddSlider("Leuchten", "Glow", settings.Glow, 0, 2, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Glow = v } }));
                    // Columns and rows are truncated to int and limited to 1..8 pieces per
                    // character.
                    panel.AddNumber("Teile pro Zeichen: Spalten", "Pieces per character: columns", settings.Columns, 1, 8, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Columns = (int)v } }));
                    panel.AddNumber("Teile pro Zeichen: Zeilen", "Pieces per character: rows", settings.Rows, 1, 8, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Rows = (int)v } }));
                }
                else
                {
                    // Speed and acceleration are stored without scaling in 0..4. The particle
                    // count is truncated to int within 16..192.
                    panel.AddSlider("Anfangstempo", "Initial speed", settings.Speed, 0, 4, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Speed = v } }));
                    panel.AddSlider("Beschleunigung", "Acceleration", settings.Acceleration, 0, 4, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Acceleration = v } }));
                    panel.AddNumber("Lichtpunkte", "Light particles", settings.Count, 16, 192, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Count = (int)v } }));
                }
                // The seed is truncated to int and selects the random pattern, so the same seed
                // repeats the same pattern.
                panel.AddNumber("Zufallsmuster", "Random seed", settings.Seed, 0, 1_000_000, v => UpdateGraphic(propertyClip, g => g with { Kinetic = (g.Kinetic ?? settings) with { Seed = (int)v } }));
            }
            // The builder adds rows to panel.body, so body is redirected to animationControls for
            // the next three rows. It must be restored afterwards; otherwise every later row would
            // land in the collapsible panel.
            var previousAnimationBody = panel.body;
            panel.body = animationControls;
            panel.AddNumber("Animationsdauer (s)", "Animation duration (s)", graphic.AnimationDuration, .01, 604800, value => UpdateGraphic(propertyClip, g => g with { AnimationDuration = value }));
            panel.AddSlider("Animationsgeschwindigkeit", "Animation speed", graphic.AnimationRate, .1, 8, value => UpdateGraphic(propertyClip, g => g with { AnimationRate = value }));
            panel.Select("Animationskurve", "Animation easing", graphic.AnimationEasing, value => UpdateGraphic(propertyClip, g => g with { AnimationEasing = value }));
            panel.body = previousAnimationBody;
            // The block starts visible only for animated graphics that are not kinetic.
            // animationControls is also passed to SetGraphicAnimation from the Animation selector.
            animationControls.Visibility = GraphicMotion.Animated(graphic) && !kinetic ? Visibility.Visible : Visibility.Collapsed;
            // The sub-panel is added here, so its rows appear after the kinetic rows and before
            // the colour rows.
            body.Children.Add(animationControls);
            // Fill and outline become light colour and light core for trails and spotlights, using
            // the same Color and Stroke fields.
            panel.ColorPick(glow || spotlight ? "Lichtfarbe" : "Füllfarbe", glow || spotlight ? "Light colour" : "Fill colour", graphic.Color, colour => UpdateGraphic(propertyClip, g => g with { Color = colour }), true);
            panel.ColorPick(glow || spotlight ? "Leuchtkern" : "Konturfarbe", glow || spotlight ? "Light core" : "Outline colour", graphic.Stroke, colour => UpdateGraphic(propertyClip, g => g with { Stroke = colour }), true);
            // For light trails, StrokeWidth is labelled as the beam width. Spotlights get no width
            // row, and only plain graphics get a shadow.
            if (!spotlight) panel.AddSlider(glow ? "Strahlstärke" : "Konturstärke", glow ? "Beam width" : "Outline width", graphic.StrokeWidth, 0, 100, value => UpdateGraphic(propertyClip, g => g with { StrokeWidth = value }));
            if (!glow && !spotlight) panel.AddSlider("Schatten", "Shadow", graphic.Shadow, 0, 100, value => UpdateGraphic(propertyClip, g => g with { Shadow = value }));
            if (spotlight) body.Children.Add(new TextBlock { Text = UiStrings.T("Ein- und Ausblenden über die Cue-Überblendungen einstellen. Position und Drehung bestimmen die Ausrichtung des Strahlers.", "Use cue fades to bring the light in and out. Position and rotation set the spotlight's direction."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 6) });
            // Width and height are accepted from 1 to 10000 for every graphic kind.
            panel.AddNumber("Breite", "Width", graphic.Width, 1, 10000, value => UpdateGraphic(propertyClip, g => g with { Width = value }));
            panel.AddNumber("Höhe", "Height", graphic.Height, 1, 10000, value => UpdateGraphic(propertyClip, g => g with { Height = value }));
            // Only bubbles, handwriting and kinetic text carry editable text and font rows.
            if (graphic.Kind is GraphicKind.SpeechBubble or GraphicKind.ThoughtBubble or GraphicKind.Handwrite or GraphicKind.KineticText)
            {
                panel.AddLabel("Textinhalt", "Text content");
                // The box shows TextOverride, or an empty text when there is none. Kinetic text is
                // limited to 60 characters; for other kinds, MaxLength 0 means no limit in WPF.
                var text = new TextBox { Text = propertyClip.TextOverride ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxLength = kinetic ? 60 : 0 }; body.Children.Add(text);
                // The text is written only when the box loses keyboard focus, not on each
                // keystroke.
                text.LostKeyboardFocus += (_, _) => CommitGraphicText(propertyClip, text);
                // Without its own style, a default style with the Lato font is used. It is
                // assigned to the graphic when a font is picked or when the text style settings write a
                // value.
                var style = graphic.TextStyle ?? new CueStyle("Lato", 48, "#FFFFFF", "#00000000", false, false, false, 50, 50, "center", "auto", "center", 94);
                // EnsureChoice yields the font entry to select, and ChoicesFor builds the list so
                // that it contains that entry.
                var chosenFont = FontCatalog.EnsureChoice(style);
                panel.AddLabel("Schriftart", "Font");
                var fonts = new ComboBox { ItemsSource = FontCatalog.ChoicesFor(chosenFont), SelectedItem = chosenFont }; body.Children.Add(fonts);
                // The missing-font note appears only when the style names a font, has no font
                // file, and the catalogue does not have that font.
                if (style.FontFile is null && !FontCatalog.Available(style.Font)) panel.AddLabel($"„{style.Font}“ fehlt. Bis zum Hinzufügen wird Lato als Ersatz angezeigt.", $"‘{style.Font}’ is missing. Lato is displayed until you add it.");
                // Font change, browse, size, colour and preset handlers all receive the style
                // snapshot taken above. The helpers use it as the base when the graphic has no
                // style of its own.
                fonts.SelectionChanged += (_, _) => ChooseGraphicFont(propertyClip, fonts, style);
                var browseFonts = new Button { Content = UiStrings.T("Schriften durchsuchen …", "Browse fonts …"), Margin = new(0, 6, 0, 4) }; body.Children.Add(browseFonts);
                browseFonts.Click += (_, _) => BrowseGraphicFont(propertyClip, body, text, fonts, style);
                var font = new Button { Content = UiStrings.T("Eigene Schriftart laden …", "Load custom font …"), Margin = new(0, 6, 0, 4) }; body.Children.Add(font);
                // A font that cannot be loaded is reported in a message and does not end the panel.
                font.Click += (_, _) => LoadGraphicFont(fonts);
                // Font size is limited to 8..300.
                panel.AddNumber("Schriftgröße", "Font size", style.Size, 8, 300, value => SetGraphicTextSize(propertyClip, style, value));
                panel.ColorPick("Textfarbe", "Text colour", style.Color, colour => SetGraphicTextColour(propertyClip, style, kinetic, colour), true);
                // Kinetic text gets only a bold toggle. Other text graphics get the full style
                // settings and the layout rows below.
                if (kinetic) panel.Check("Fettschrift", "Bold", style.Bold, value => SetGraphicTextBold(propertyClip, style, value));
                if (!kinetic) panel.AddTextStyleSettings(style, value => ApplyGraphicTextPreset(propertyClip, style, value));
                if (!kinetic)
                {
                    // Padding, maximum width and corner radius are stored without scaling. Pointer
                    // position is shown in percent and stored as a fraction, so 25 stores 0.25.
                    panel.AddSlider("Innenabstand", "Padding", graphic.Padding, 0, 300, value => UpdateGraphic(propertyClip, g => g with { Padding = value }));
                    panel.AddNumber("Maximale Breite", "Maximum width", graphic.MaxWidth, 30, 10000, value => UpdateGraphic(propertyClip, g => g with { MaxWidth = value }));
                    panel.AddNumber("Rundung", "Corner radius", graphic.Radius, 0, 1000, value => UpdateGraphic(propertyClip, g => g with { Radius = value }));
                    panel.AddSlider("Zeigerposition (%)", "Pointer position (%)", graphic.PointerPosition * 100, 0, 100, value => UpdateGraphic(propertyClip, g => g with { PointerPosition = value / 100 }));
                    panel.AddNumber("Zeigergröße", "Pointer size", graphic.PointerSize, 0, 1000, value => UpdateGraphic(propertyClip, g => g with { PointerSize = value }));
                }
            }
        }
    }
}
