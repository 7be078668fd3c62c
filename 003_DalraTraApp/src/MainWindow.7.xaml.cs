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
    /// Builds the property controls for one selected clip into body. The sections are exclusive by
    /// early return: a capture-locked clip, a cue animation, any other effect, and audio clips
    /// (after the track volume) each stop before the visual layout rows are reached.
    /// </summary>
    private void BuildCueProperties(StackPanel body, TimelineClip clip)
    {
        var propertyClip = clip;
        // While a live capture is running, the panel edits the capture layout clip of the clip's
        // track rather than the selected segment, so changes apply to every recorded segment of
        // that source.
        if (timeline.IsCaptureLocked(propertyClip))
        {
            var liveTrack = timeline.Tracks.FirstOrDefault(track => track.Clips.Contains(propertyClip));
            // The selected clip stays in place when it is on no track or the track has no layout
            // clip; the lock check below then decides with that clip.
            if (liveTrack is not null && timeline.CaptureLayout(liveTrack) is { } layoutClip) propertyClip = layoutClip;
        }

        // A clip counts as live layout when a capture layout track exists for it. Motion, HDR area
        // and the speed and audio section are hidden for such clips, and the hint below says these
        // moves are not recorded as animation.
        var liveLayout = timeline.CaptureLayoutTrack(propertyClip) is not null;
        if (liveLayout)
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.T("Live-Bild anordnen · gilt für alle Aufnahmeabschnitte dieser Quelle. Originaldateien bleiben unverändert. Bewegungen werden hier nicht als Animation aufgezeichnet.", "Arrange live picture · applies to all recorded segments of this source. Original files stay unchanged. These movements are not recorded as animation."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 10)
            });
        // Checked again on the clip that may have been swapped for the layout clip. When that clip
        // is still locked, only the lock notice is shown and no editable control is built.
        if (timeline.IsCaptureLocked(propertyClip))
        {
            body.Children.Add(new TextBlock { Text = UiStrings.T("🔒 Bearbeitung nach Ende der Live-Capture-Session verfügbar.", "🔒 Editing is available after the live capture session ends."), TextWrapping = TextWrapping.Wrap });
            return;
        }

        // Motion recording is offered only for visual kinds that carry no audio of their own;
        // clips with audio take the playback and volume path further down.
        if (!liveLayout && propertyClip.Source.Kind is MediaKind.Video or MediaKind.Title or MediaKind.Image
            && !ProjectTimeline.HasAudio(propertyClip))
        {
            var motion = new Button { Content = UiStrings.T("Bewegung aufnehmen / gestalten …", "Record / design motion …"), Margin = new(0, 4, 0, 8) };
            motion.Click += (_, _) => StartAudioMotion(propertyClip);
            body.Children.Add(motion);
        }

        // A clip without its own appearance falls back to AppearanceRules.Default, so every row
        // below reads and writes a concrete object.
        var appearance = propertyClip.Appearance ?? AppearanceRules.Default;

        if (!liveLayout && LocalHdrLight.Supported(propertyClip))
            ButtonRow("HDR-Lichtbereich", "HDR light area", () => ChooseLocalHdrArea(propertyClip));
        if (GeneratedHdr.IsGenerated(propertyClip))
            ButtonRow("HDR-Lichthelligkeit", "HDR light brightness", () => OpenGeneratedHdrPanel(propertyClip));

        // Switching preview editing rebuilds the preview so the in-preview handles appear or
        // disappear at once.
        if (StudioPreview.SupportsPreviewEditing(propertyClip))
            CheckBoxRow("Direkt in der Vorschau bearbeiten", "Edit directly in preview",
                Preview.IsPreviewEditingEnabled(propertyClip), enabled =>
                {
                    Preview.SetPreviewEditingEnabled(propertyClip, enabled);
                    ResetPreview();
                });

        var effect = appearance.Effect;
        if (effect is not null)
        {
            // Cue animations have their own editor, and nothing else of this panel is built for
            // them.
            if (effect.Kind == EffectKind.Animation)
            {
                BuildAnimationProperties(body, propertyClip);
                return;
            }
            Caption(EffectLabel(effect.Kind), EffectLabel(effect.Kind));
            // Index 0 means only during the cue and index 1 means stay active afterwards; the
            // selected index is taken straight from KeepActive.
            var lifetime = new ComboBox { ItemsSource = new[] { UiStrings.T("Nur während des Cues", "Only during cue"), UiStrings.T("Danach aktiv bleiben", "Stay active afterwards") }, SelectedIndex = effect.KeepActive == true ? 1 : 0 };
            Caption("Wirkungsdauer", "Lifetime");
            body.Children.Add(lifetime);
            // KeepActive is written first. The IsLoaded check then skips the rebuild for events
            // raised while the combo box is not yet loaded. Once loaded, LoadProperties rebuilds
            // the whole panel, so the fade-out row is added or dropped to match the new lifetime.
            lifetime.SelectionChanged += (_, _) =>
            {
                effect.KeepActive = lifetime.SelectedIndex == 1;
                if (!lifetime.IsLoaded) return;
                TimelineChanged(); ResetPreview(); DisposeMonitor(); LoadProperties();
            };
            if (effect.KeepActive)
                Caption("Der Cue markiert Start und Übergang. Danach bleibt der Zustand bis zum Projektende auf dieser Spur aktiv. Die Original-Cues werden nicht verlängert; Ausblenden entfällt.", "The cue marks the start and transition. Afterwards the state remains active on this track until project end. Original cues are not extended; fade-out is disabled.");
            // The swap partner list holds every other video track and leaves out the clip's own
            // track. A stored SwapTrackId that matches no listed track leaves the selection
            // empty.
            if (effect.Kind == EffectKind.MetadataSwap)
            {
                var ownLane = timeline.Tracks[timeline.RowOf(propertyClip)];
                var partners = timeline.Tracks.Where(track => track != ownLane && track.Kind == TrackKind.Video).ToArray();
                Caption("Tauschpartner · Videospur", "Swap partner · video track");
                var pick = new ComboBox { ItemsSource = partners, DisplayMemberPath = "Name", SelectedItem = partners.FirstOrDefault(track => track.Id == effect.SwapTrackId) };
                body.Children.Add(pick);
                pick.SelectionChanged += (_, _) =>
                {
                    // A cleared selection keeps the stored partner unchanged.
                    if (pick.SelectedItem is not TimelineTrack partner) return;
                    effect.SwapTrackId = partner.Id;
                    TimelineChanged(); ResetPreview(); DisposeMonitor();
                };
                Caption("Tauscht für die gesamte Cue-Länge Bildinhalt und Darstellung einschließlich Vorder-/Hintergrund. Ton, Tempo und Original-Cues bleiben unverändert. Beide Videospuren müssen zur gleichen Zeit ein Video enthalten. Ohne Tauschpartner bleibt das Bild unverändert.", "Swaps picture contents and layout, including foreground/background, for the full cue length. Audio, speed and original cues stay unchanged. Both tracks must contain video at the same time. Without a partner the picture is unchanged.");
                Caption("Spätere Swaps tauschen den bereits geltenden Zustand erneut. Ein vorübergehender Swap kehrt danach zum vorherigen Zustand zurück. Nur bei gleichem Startzeitpunkt hat die oberste FX-Leiste Vorrang. Bei überlappenden Videos wird der zuletzt begonnene Video-Cue getauscht.", "Later swaps exchange the current layout again. A temporary swap returns to the previous state afterwards. Only swaps with the same start time give priority to the top FX lane. For overlapping videos, the most recently started video cue is swapped.");
                // A swap has no intensity, fade or easing controls, so the section ends here.
                return;
            }
            // The blur radius is stored as pixels in Intensity, not as a fraction like the other
            // effects, so 0 to 100 maps one to one.
            if (effect.Kind == EffectKind.Blur)
            {
                ScalarRow("Unschärferadius (Pixel)", "Blur radius (pixels)", effect.Intensity, 0, 100, value => { effect.Intensity = value; });
                var selectRegion = new Button
                {
                    Content = UiStrings.T("Bereich in Vorschau markieren", "Mark area in preview"),
                    Margin = new(0, 6, 0, 4)
                };
                selectRegion.Click += (_, _) => { StartBlurRegion(effect); };
                body.Children.Add(selectRegion);
                var wholeFrame = new Button { Content = UiStrings.T("Gesamte Spur weichzeichnen", "Blur entire track"), Margin = new(0, 4, 0, 4) };
                wholeFrame.Click += (_, _) =>
                {
                    // Region values are fractions of the frame: origin 0,0 with width and height 1
                    // covers the whole picture. The panel is then reloaded so the shown values
                    // follow.
                    effect.RegionX = effect.RegionY = 0;
                    effect.RegionWidth = effect.RegionHeight = 1;
                    TimelineChanged(); ResetPreview(); DisposeMonitor(); LoadProperties();
                };
                body.Children.Add(wholeFrame);
                Caption("In der Vorschau ein Rechteck ziehen. Erneutes Ziehen ersetzt den Bereich; Esc verwirft die laufende Änderung. Der Bereich gilt für diese Spur während des Effekts.", "Drag a rectangle in the preview. Drag again to replace it; Esc cancels the current edit. The area applies to this track while the effect is active.");
            }
            else
            {
                // Zoom, mirror and the fixed colour looks have no intensity row.
                var noIntensity = effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.FlipHorizontal or EffectKind.FlipVertical
                    or EffectKind.Invert or EffectKind.Grayscale or EffectKind.Sepia;
                if (!noIntensity)
                {
                    // These kinds are signed, so their slider runs from -100 to max. Intensity
                    // itself is a fraction: 150 % on the slider is stored as 1.5.
                    var percentage = effect.Kind is EffectKind.Twirl or EffectKind.Brightness or EffectKind.Contrast or EffectKind.Gamma
                        or EffectKind.HueShift or EffectKind.Temperature or EffectKind.Tint or EffectKind.Exposure or EffectKind.Saturation or EffectKind.LensDistortion;
                    // Brightness, contrast and saturation may go up to 300 %; every other kind
                    // stops at 100 %. The stored value is clamped into this range only for
                    // display, so an out-of-range value stays in the model until the slider is
                    // moved.
                    var min = percentage ? -100 : 0; var max = effect.Kind is EffectKind.Brightness or EffectKind.Contrast or EffectKind.Saturation ? 300 : 100;
                    ScalarRow(effect.Kind == EffectKind.PixelDissolve ? "Aufgelöste Pixel (%)" : effect.Kind == EffectKind.Opacity ? "Deckkraft (%)" : "Intensität (%)", effect.Kind == EffectKind.PixelDissolve ? "Dissolved pixels (%)" : effect.Kind == EffectKind.Opacity ? "Opacity (%)" : "Intensity (%)", Math.Clamp(effect.Intensity * 100, min, max), min, max, value => { effect.Intensity = value / 100; });
                    if (effect.Kind == EffectKind.PixelDissolve) Caption("0 %: unverändert · 50 %: etwa die Hälfte der Pixelblöcke aufgelöst · 100 %: vollständig aufgelöst.", "0%: unchanged · 50%: approximately half the pixel blocks dissolved · 100%: fully dissolved.");
                }
            }
            // 604800 seconds is seven days, the upper bound for both fade times.
            NumberRow("Einblenden (s)", "Fade in (s)", effect.FadeIn, 0, 604800, value => effect.FadeIn = value, () => effect.FadeIn);
            // An effect that stays active has no fade-out, so that row is left out.
            if (!effect.KeepActive) NumberRow("Ausblenden (s)", "Fade out (s)", effect.FadeOut, 0, 604800, value => effect.FadeOut = value, () => effect.FadeOut);
            var timing = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
            body.Children.Add(timing);
            var zoomHelp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 8) };
            var easingHelp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 8) };
            // Recomputes the playhead readout and the help texts from the current effect state; it
            // runs on every capture tick while the timing text is shown.
            void refresh()
            {
                // With KeepActive the readout is the time past the end of the fade-in, floored at
                // 0. Example: playhead 12 s, clip start 10 s, fade-in 0.5 s gives 1.50 s.
                timing.Text = effect.KeepActive
                    ? UiStrings.T($"Cue am Zeitkopf · Effektzeit bei Cue-Ende {Math.Max(0, CapturePosition - propertyClip.TimelineStart - effect.FadeIn):0.00} s · danach voller Effekt ohne Ausblenden", $"Cue at playhead · effect time at cue end {Math.Max(0, CapturePosition - propertyClip.TimelineStart - effect.FadeIn):0.00} s · full effect afterwards without fade-out")
                    : UiStrings.T($"Cue am Zeitkopf · Einblendung {effect.FadeInProgress(propertyClip, CapturePosition) * 100:0} % · Ausblendung {effect.FadeOutProgress(propertyClip, CapturePosition) * 100:0} %", $"Cue at playhead · fade-in {effect.FadeInProgress(propertyClip, CapturePosition) * 100:0}% · fade-out {effect.FadeOutProgress(propertyClip, CapturePosition) * 100:0}%");
                zoomHelp.Text = effect.Zoom
                    ? UiStrings.T($"Zoom startet bei {(effect.StartScale < 1 ? "Reduktion" : "Vergrößerung")} und erreicht den Zielwert spätestens bis der Cue beginnt, sich auszublenden. Auch mehrere sekundenlange Cues schreibt die Wiedergabe und der Export denselben kontinuierlichen Prozess zu; es gibt keine Wiederholung des Startbildes in mehreren Phasen. § Wählen Sie ohne Verlauf eine Dauer von etwa 8–12 s für einen mäßigen Zoom bei 30 fps; kürzere Dauern verdichten jede Stufe, hohe Skalen bedeuten starkes Upscaling. § Der Zoombereich liegt unter den Farb- und Bildflächen-Effekten. Der Bildinhalt und seine Bewegung sind unabhängig.", $"Zoom starts at {(effect.StartScale < 1 ? "reduction" : "enlargement")} and reaches its target before this cue fades out. Playback and export treat several second-long cues as one continuous zoom. There is no repeated start image in multiple phases. § Without easing, use about 8–12 s for a moderate zoom at 30 fps. Shorter durations compress each step; high scale values mean strong upscaling. § The zoom range is below colour and canvas effects. Picture contents and effect movement are independent.")
                    : "";
                easingHelp.Text = effect.Easing == EffectEasing.Linear ? "" : UiStrings.T("Verlauf wird intern in ausreichend kleine Schritte aufgeteilt. Ohne Easing dürfen die Wiederholungsabstände bei 30 fps einen Farbwechsel pro Bild ergeben.", "Easing is split internally into sufficiently small steps. Without easing, repetition intervals may result in a colour change every frame at 30 fps.");
            }
            EventHandler timingChanged = (_, _) => refresh();
            // The tick handler is attached only while the text block is loaded and removed on
            // unload, so a rebuilt panel leaves no handler behind on CaptureTick.
            timing.Loaded += (_, _) => CaptureTick += timingChanged;
            timing.Unloaded += (_, _) => CaptureTick -= timingChanged;
            refresh();
            EnumRow<EffectEasing>("Verlauf", "Easing", effect.Easing, value => effect.Easing = value, value => value switch
            {
                EffectEasing.Linear => UiStrings.T("Linear", "Linear"),
                EffectEasing.EaseIn => UiStrings.T("Ein", "Ease in"),
                EffectEasing.EaseOut => UiStrings.T("Aus", "Ease out"),
                EffectEasing.EaseInOut => UiStrings.T("Ein-und-Aus", "Ease in and out"),
                EffectEasing.Hold => UiStrings.T("Halten", "Hold"),
                EffectEasing.Pulse => UiStrings.T("Pulsieren", "Pulse"),
                EffectEasing.Random => UiStrings.T("Zufällig", "Random"),
                EffectEasing.Pop => UiStrings.T("Pop-in / Bounce", "Pop-in / bounce"),
                EffectEasing.Elastic => UiStrings.T("Elastisch", "Elastic"),
                EffectEasing.BackIn => UiStrings.T("Zurückhaltend überschießen", "Back in"),
                EffectEasing.BackOut => UiStrings.T("Kurzer Überschuss", "Back out"),
                EffectEasing.BackInOut => UiStrings.T("Überschießen beidseitig", "Back in and out"),
                EffectEasing.Steps => UiStrings.T("Stufig", "Stepped"),
                _ => value.ToString()
            });
            // The easing help is placed after the easing selector and refreshed by refresh, but a
            // change of easing here does not call refresh.
            body.Children.Add(easingHelp);
            if (effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut)
            {
                // Both scales are edited as percentages from 1 to 2000 and stored as factors: 150
                // % becomes 1.5. A start scale below 1 makes the help text speak of reduction.
                NumberRow("Anfangsgröße (%)", "Start size (%)", effect.StartScale * 100, 1, 2000, value => effect.StartScale = value / 100);
                NumberRow("Zielgröße beim Halten (%)", "Target size during Hold (%)", effect.EndScale * 100, 1, 2000, value => effect.EndScale = value / 100);
                body.Children.Add(zoomHelp);
            }
            if (effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.Vignette or EffectKind.Twirl)
            {
                // The centre is stored as a fraction of the frame, 0 to 1; 50 % on the slider is
                // 0.5.
                ScalarRow("Mittelpunkt X (%)", "Centre X (%)", effect.CenterX * 100, 0, 100, value => effect.CenterX = value / 100);
                ScalarRow("Mittelpunkt Y (%)", "Centre Y (%)", effect.CenterY * 100, 0, 100, value => effect.CenterY = value / 100);
            }
            if (effect.Kind is EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.Vignette or EffectKind.Twirl)
                Caption("Zielpunkt direkt in der Vorschau anklicken oder ziehen. Der Effekt-Cue muss am Zeitkopf liegen. Esc setzt den Punkt zurück.", "Click or drag the target in the preview. The effect cue must be active at the playhead. Esc restores its previous position.");
            if (effect.Kind == EffectKind.Vignette)
            {
                ScalarRow("Radius", "Radius", effect.Radius, .01, 2, value => effect.Radius = value);
                ScalarRow("Weichheit", "Softness", effect.Softness, .01, 1, value => effect.Softness = value);
                ColorRow("Vignettenfarbe", "Vignette colour", effect.Color, colour => effect.Color = colour, true);
            }
            if (effect.Kind == EffectKind.Strobe)
            {
                // Frequency is pulses per second. Duty cycle and softness are stored as fractions;
                // 1 to 99 % keeps every pulse partly on and partly off.
                ScalarRow("Pulse pro Sekunde", "Pulses per second", effect.Frequency, .1, 60, value => effect.Frequency = value);
                ScalarRow("Pulsdauer / Intervall (%)", "Pulse duty cycle (%)", effect.DutyCycle * 100, 1, 99, value => effect.DutyCycle = value / 100);
                ScalarRow("Pulsweichheit (%)", "Pulse softness (%)", effect.Softness * 100, 1, 100, value => effect.Softness = value / 100);
                // A pulse count of 0 means pulses for the whole effect duration, as the label
                // states.
                NumberRow("Pulsanzahl (0 = gesamte Dauer)", "Pulse count (0 = full duration)", effect.Pulses, 0, 1_000_000, value => effect.Pulses = value);
                CheckBoxRow("Schwarze statt weiße Pulse", "Black pulses", effect.Black, value => effect.Black = value);
                CheckBoxRow("Weiß / Schwarz abwechseln", "Alternate white / black", effect.Alternate, value => effect.Alternate = value);
                Caption("Schnelle Lichtblitze können bei lichtempfindlichen Personen Beschwerden auslösen.", "Flashing lights can affect people with photosensitivity.");
            }
            // The slider shows -180 to 180 degrees, while typed values may go to plus or minus
            // 3600 degrees.
            if (effect.Kind is EffectKind.Pan or EffectKind.DirectionalBlur or EffectKind.MotionBlur or EffectKind.Rotate)
                ScalarRow("Richtung / Winkel (°)", "Direction / angle (°)", effect.Angle, -180, 180, value => effect.Angle = value, exactMinimum: -3600, exactMaximum: 3600);
            if (effect.Kind is EffectKind.Pulse or EffectKind.Shake or EffectKind.Flicker or EffectKind.Ripple or EffectKind.Glitch or EffectKind.Noise or EffectKind.Vhs or EffectKind.Bounce)
                ScalarRow("Geschwindigkeit (Hz)", "Rate (Hz)", effect.Frequency, .1, 60, value => effect.Frequency = value);
            if (effect.Kind == EffectKind.Duotone)
            {
                ColorRow("Dunkle Farbe", "Dark colour", effect.Color, colour => effect.Color = colour, true);
                ColorRow("Helle Farbe", "Light colour", effect.Color2, colour => effect.Color2 = colour, true);
            }
            // For Posterize, PixelSize holds the number of colour levels per channel, not a size
            // in pixels.
            if (effect.Kind == EffectKind.Posterize)
                NumberRow("Farbstufen pro Kanal", "Levels per channel", effect.PixelSize, 2, 64, value => effect.PixelSize = value);
            if (effect is { Kind: EffectKind.Glitch or EffectKind.Pixelate or EffectKind.Noise or EffectKind.Vhs })
                ScalarRow("Rastergröße (Pixel)", "Cell size (pixels)", effect.PixelSize, 1, 512, value => effect.PixelSize = value);
            if (effect is { Kind: EffectKind.Bulge or EffectKind.Pinch })
                ScalarRow("Wirkungsradius", "Radius", effect.Radius, .01, 2, value => effect.Radius = value);
            if (effect is { Kind: EffectKind.PunchZoom or EffectKind.RadialBlur or EffectKind.Pulse or EffectKind.Rotate or EffectKind.Ripple or EffectKind.Bulge or EffectKind.Pinch or EffectKind.LensDistortion or EffectKind.ChromaticAberration })
            {
                ScalarRow("Mittelpunkt X (%)", "Centre X (%)", effect.CenterX * 100, 0, 100, value => { effect.CenterX = value / 100; });
                ScalarRow("Mittelpunkt Y (%)", "Centre Y (%)", effect.CenterY * 100, 0, 100, value => { effect.CenterY = value / 100; });
            }
            if (effect.Kind == EffectKind.PixelDissolve) ScalarRow("Pixelgröße", "Pixel size", effect.PixelSize, 1, 512, value => effect.PixelSize = value);
            var reset = new Button { Content = UiStrings.T("Effekt zurücksetzen", "Reset effect"), Margin = new(0, 12, 0, 4) };
            body.Children.Add(reset);
            // Resetting writes into the same effect object that every row above is bound to.
            reset.Click += (_, _) => ResetEffectSettings(effect);
            return;
        }

        // Speed and reverse only apply to clips with source bounds. Live layout clips are excluded
        // here because they stand for the whole capture source.
        if (!liveLayout && ProjectTimeline.HasSourceBounds(propertyClip))
        {
            CheckBoxRow("Rückwärts abspielen · nur ausgewählte Cues", "Reverse playback · selected cues only", propertyClip.IsReversed, value => propertyClip.IsReversed = value);
            var speed = new Button { Content = UiStrings.T("Wiedergabegeschwindigkeit … ", "Playback speed … ") + propertyClip.PlaybackRate.ToString("0.##") + "×", Margin = new(0, 8, 0, 8) };
            speed.Click += (_, _) => ChoosePlaybackSpeed(propertyClip);
            body.Children.Add(speed);
            // The audio effect rows are shown only when the clip itself carries audio.
            var audioClip = ProjectTimeline.HasAudio(propertyClip) ? propertyClip : null;
            if (audioClip is not null)
            {
                // Without its own playback settings, the clip's rows are bound to
                // PlaybackSettings.Default.
                var playback = audioClip.Appearance?.Playback ?? PlaybackSettings.Default;
                CheckBoxRow("Tonhöhe bei Tempoänderung beibehalten", "Preserve pitch when changing speed", playback.PreservePitch, value => playback.PreservePitch = value);
                Caption("Equalizer · Klang und Sprache", "Equalizer · tone and speech");
                ScalarRow("Tiefen (dB)", "Low (dB)", playback.LowDb, -18, 18, value => playback.LowDb = value);
                ScalarRow("Mitten (dB)", "Mid (dB)", playback.MidDb, -18, 18, value => playback.MidDb = value);
                ScalarRow("Höhen (dB)", "High (dB)", playback.HighDb, -18, 18, value => playback.HighDb = value);
                Caption("Tonhöhe", "Pitch");
                ScalarRow("Tonhöhe (Halbtöne)", "Pitch (semitones)", playback.PitchSemitones, -24, 24, value => playback.PitchSemitones = value);
                Caption("Verzerrung", "Distortion");
                ScalarRow("Verzerrung (%)", "Distortion (%)", playback.Distortion * 100, 0, 100, value => playback.Distortion = value / 100);
                Caption("Echo · Raum und Wiederholung", "Echo · space and repeats");
                ScalarRow("Echo (%)", "Echo (%)", playback.Echo * 100, 0, 100, value => playback.Echo = value / 100);
                ScalarRow("Echo-Verzögerung (s)", "Echo delay (s)", playback.EchoDelay, .01, 2, value => playback.EchoDelay = value);
                // The five dialogs below share one AudioEffects object, falling back to
                // AudioEffects.Default when the clip has none.
                var extra = playback.Effects ?? AudioEffects.Default;
                ButtonRow("Lautstärke und Stereo", "Level and stereo", () => OpenLevelAndStereo(propertyClip, extra));
                ButtonRow("Dynamik", "Dynamics", () => OpenDynamics(propertyClip, extra));
                ButtonRow("Sprache und Filter", "Speech and filters", () => OpenSpeechAndFilters(propertyClip, extra));
                ButtonRow("Raum und Delay", "Room and delay", () => OpenRoomAndDelay(propertyClip, extra));
                ButtonRow("Modulation und Klangverfremdung", "Modulation and sound design", () => OpenModulation(propertyClip, extra));
                Caption("Tempo ändert die Cue-Länge. Verankerter Videoton folgt mit. Audioeffekte werden während der Wiedergabe berechnet; unveränderte Videovorschauen bleiben erhalten. Der Export verwendet dieselben Effekte.", "Speed changes cue duration. Linked video audio follows. Audio effects are processed during playback; unchanged video previews are retained. Export uses the same effects.");
            }
        }

        // Audio clips get the volume and mute rows of their whole track, and none of the visual
        // layout rows that follow.
        if (ProjectTimeline.HasAudio(propertyClip))
        {
            var track = timeline.Tracks[timeline.RowOf(propertyClip)];
            ScalarRow("Spurlautstärke (dB)", "Track volume (dB)", track.VolumeDb, -60, 12, value => track.VolumeDb = value);
            CheckBoxRow("Stumm", "Muted", track.IsMuted, value => track.IsMuted = value);
            return;
        }

        // Opacity is stored as a fraction: 80 % becomes 0.8.
        ScalarRow("Deckkraft (%)", "Opacity (%)", appearance.Opacity * 100, 0, 100, value => appearance.Opacity = value / 100);
        if (propertyClip.Source.Kind is MediaKind.Video or MediaKind.Title or MediaKind.Image
            && timeline.CaptureLayoutTrack(propertyClip) is null)
            CheckBoxRow("Innerhalb der Bildfläche halten", "Keep inside the canvas", appearance.KeepInsideFrame, value => appearance.KeepInsideFrame = value);
        // Only non-cue clips get appearance position rows; text cues use their own percent
        // position further down.
        if (propertyClip.Cue is null)
        {
            var frame = VideoExport.FrameSize(timeline);
            // X is stored in pixels from the frame centre, shown as a percent of frame width where
            // 50 % is the centre. Example: width 1920 and 75 % gives X = 480. Typed values may
            // reach ±19200 pixels, which is ±1000 % for 1920.
            ScalarRow("Position X (%)", "Position X (%)", 50 + appearance.X / frame.Width * 100, 0, 100,
                value => appearance.X = (value - 50) / 100 * frame.Width,
                exactMinimum: 50 - 19200 / frame.Width * 100,
                exactMaximum: 50 + 19200 / frame.Width * 100);
            ScalarRow("Position Y (%)", "Position Y (%)", 50 + appearance.Y / frame.Height * 100, 0, 100,
                value => appearance.Y = (value - 50) / 100 * frame.Height,
                exactMinimum: 50 - 19200 / frame.Height * 100,
                exactMaximum: 50 + 19200 / frame.Height * 100);
        }
        // Scale is a factor; the slider stops at 300 %, typed values may reach 2000 %.
        ScalarRow("Größe X (%)", "Scale X (%)", appearance.ScaleX * 100, 1, 300, value => appearance.ScaleX = value / 100, exactMinimum: 1, exactMaximum: 2000);
        ScalarRow("Größe Y (%)", "Scale Y (%)", appearance.ScaleY * 100, 1, 300, value => appearance.ScaleY = value / 100, exactMinimum: 1, exactMaximum: 2000);
        ScalarRow("Drehung (°)", "Rotation (°)", appearance.Rotation, -180, 180, value => appearance.Rotation = value, exactMinimum: -3600, exactMaximum: 3600);
        if (propertyClip.Source.Kind is MediaKind.Video)
        {
            ScalarRow("Grundhelligkeit (%)", "Base brightness (%)", appearance.Brightness * 100, 0, 400, value => appearance.Brightness = value / 100);
            // Each crop side is capped at 99 % and stored as a fraction.
            ScalarRow("Zuschnitt links (%)", "Crop left (%)", appearance.CropLeft * 100, 0, 99, value => appearance.CropLeft = value / 100);
            ScalarRow("Zuschnitt rechts (%)", "Crop right (%)", appearance.CropRight * 100, 0, 99, value => appearance.CropRight = value / 100);
            ScalarRow("Zuschnitt oben (%)", "Crop top (%)", appearance.CropTop * 100, 0, 99, value => appearance.CropTop = value / 100);
            ScalarRow("Zuschnitt unten (%)", "Crop bottom (%)", appearance.CropBottom * 100, 0, 99, value => appearance.CropBottom = value / 100);
            ButtonRow("Hintergrund entfernen (experimentell)", "Remove background (experimental)", () => SelectOrKeyBackground(propertyClip));
        }
        if (propertyClip.Cue is not null)
        {
            if (propertyClip.Source.Kind == MediaKind.Text)
                Caption("Diese Cue liegt auf einer Untertitelspur. Für fest ins Video gerenderten Text und Karaoke: Rechtsklick → In Text-Cues umwandeln.", "This cue is on a subtitle track. To render text and karaoke into the video: right-click → Convert to text cues.");
            if (SubtitleTiming.Parts(propertyClip).Count > 0)
                Caption("Importierte Wort-/Zeichenzeiten aktiv. Änderungen an der Gestaltung erhalten die Zeiten; Änderungen am Text selbst heben sie für diesen Cue auf.", "Imported word/character timing is active. Styling changes preserve timing; changing the text itself removes it for this cue.");
            // The text style is read once. The rows below change this object, and only the style
            // row for lower thirds writes it back directly.
            var textStyle = SubtitleAppearance.Read(propertyClip, true);
            if (LyricsTiming.Ready(propertyClip))
            {
                Caption("Karaoke · genaue Zeichenzeiten", "Karaoke · exact character timing");
                // Without a stored karaoke style, a default advance style with three preset
                // colours is used.
                var karaoke = textStyle.Karaoke ?? new KaraokeStyle(KaraokeMode.Advance, "#C8D2E3", "#FFCF70", "#79DDFF");
                EnumRow("Darstellung", "Display", karaoke.Mode, mode => karaoke.Mode = mode, mode => mode switch
                {
                    KaraokeMode.Advance => UiStrings.T("Upcoming text as guide", "Upcoming text as guide"),
                    KaraokeMode.Fill => UiStrings.T("Horizontal progress fill", "Horizontal progress fill"),
                    KaraokeMode.Bounce => UiStrings.T("Bouncing active character", "Bouncing active character"),
                    KaraokeMode.BounceFill => UiStrings.T("Bounce + horizontal fill", "Bounce + horizontal fill"),
                    KaraokeMode.UpcomingFill => UiStrings.T("Advance + pending fill", "Advance + pending fill"),
                    KaraokeMode.WordBackgroundFill => UiStrings.T("Background fill", "Background fill"), _ => mode.ToString()
                });
                ColorRow("Noch nicht gesungen", "Not yet sung", karaoke.PendingColor, colour => karaoke.PendingColor = ColourText(colour), false);
                ColorRow("Aktives Zeichen", "Active character", karaoke.ActiveColor, colour => karaoke.ActiveColor = ColourText(colour), false);
                ColorRow("Bereits gesungen", "Already sung", karaoke.SungColor, colour => karaoke.SungColor = ColourText(colour), false);
                Caption("Karaoke verwendet diese drei Farben. Zeiten und echte Pausen bleiben erhalten; alle vier Varianten werden ins Video gerendert. Bei Hintergrundfüllung bleibt die Schrift auf der Füllung automatisch hell oder dunkel lesbar.", "Karaoke uses these three colours. Timing and real gaps are preserved; all four variants are rendered into the video. Background fill automatically uses readable light or dark lettering on the filled area.");
            }
            else if (propertyClip.Cue.DetailTiming is not null)
                Caption("Für Karaoke müssen alle Wörter Zeichenzeiten haben und der Text muss unverändert sein. Zeiten im Lyrics Studio ergänzen und das Projekt erneut importieren.", "Karaoke needs character timing for every word and unchanged text. Complete timing in Lyrics Studio and import the project again.");
            ButtonRow("Textanimation aus Zeitmarken", "Text animation from timing", () => OpenTextAnimation(propertyClip));
            ColorRow("Textfarbe", "Text colour", textStyle.Color, colour => textStyle.Color = ColourText(colour), true);
            if (propertyClip.Source.Kind == MediaKind.Title) TextStyleRow(textStyle, value => SubtitleAppearance.Write(propertyClip, value));
            ColorRow("Texthintergrund", "Text background", textStyle.Background, colour => textStyle.Background = ColourText(colour), true);
            ScalarRow("Position X (%)", "Position X (%)", textStyle.X, 0, 100, value => textStyle.X = value);
            ScalarRow("Position Y (%)", "Position Y (%)", textStyle.Y, 0, 100, value => textStyle.Y = value);
            ScalarRow("Konturstärke", "Outline width", textStyle.OutlineWidth, 0, 50, value => textStyle.OutlineWidth = value);
            ColorRow("Konturfarbe", "Outline colour", textStyle.OutlineColor, colour => textStyle.OutlineColor = ColourText(colour), true);
            ScalarRow("Schatten", "Shadow", textStyle.Shadow, 0, 100, value => textStyle.Shadow = value);
            var font = new Button { Content = UiStrings.T("Text, Schrift und Gestaltung …", "Text, font and style …"), Margin = new(0, 12, 0, 4) }; body.Children.Add(font);
            font.Click += (_, _) => new TextCueEditor(propertyClip) { Owner = this }.ShowDialog();
        }
        var graphic = appearance.Graphic;
        if (graphic is not null)
        {
            var animationControls = new StackPanel();
            var glow = graphic.Kind == GraphicKind.LightTrail; var spotlight = graphic.Kind == GraphicKind.Spotlight;
            bool kinetic = KineticSettings.IsKinetic(graphic);
            if (glow)
            {
                var trail = new Button { Content = UiStrings.T("Leuchtspur / Kurve gestalten …", "Design light trail / curve …"), Margin = new(0, 8, 0, 6) };
                trail.Click += (_, _) => OpenLightTrail(propertyClip); body.Children.Add(trail);
            }
            else if (!spotlight && !kinetic)
                EnumRow("Animation", "Animation", graphic.Animation, value => graphic.Animation = value, GraphicAnimationName);
            if (kinetic)
            {
                // Without stored kinetic settings, a default settings object is used; edits go to
                // that object.
                var settings = graphic.Kinetic ?? new KineticSettings(KineticMode.Character, 17, 2, 3, 3, 4, 1, .15, .45, 96, 4, 6, 1, .85, false, .7, false, true);
                if (graphic.Kind == GraphicKind.KineticText)
                {
                    EnumRow("Aufbau", "Assembly", settings.Mode, value => settings.Mode = value, m => m switch
                    {
                        KineticMode.Character => UiStrings.T("Zeichenweise neu montieren", "Character-by-character reassembly"),
                        KineticMode.Word => UiStrings.T("Wortweise neu montieren", "Word-by-word reassembly"),
                        KineticMode.Line => UiStrings.T("Zeileneinheiten neu montieren", "Line-unit reassembly"), _ => m.ToString()
                    });
                    // The first centre pass is kept at least one second after assembly ends.
                    // Example: start 2 s and duration 3 s force the first pass to at least 6 s.
                    // The build setters only ever move it later.
                    NumberRow("Aufbau beginnt (s)", "Assembly starts (s)", settings.BuildStart, 0, 600,
                        v => { settings.BuildStart = v; settings.FirstPass = Math.Max(settings.FirstPass, v + 1); });
                    NumberRow("Aufbaudauer (s)", "Assembly duration (s)", settings.BuildDuration, .1, 600,
                        v => { settings.BuildDuration = v; settings.FirstPass = Math.Max(settings.FirstPass, settings.BuildStart + v + 1); });
                    NumberRow("Erster Mittendurchflug (s)", "First centre pass (s)", settings.FirstPass, 2, 600,
                        v => settings.FirstPass = Math.Max(v, settings.BuildStart + settings.BuildDuration + 1));
                    NumberRow("Durchflugabstand (s)", "Time between passes (s)", settings.PassInterval, 1, 60, v => settings.PassInterval = v);
                    CheckBoxRow("Abwechslungsreiche Flugbahnen", "Varied flight paths", settings.VariedFlight, v => settings.VariedFlight = v);
                    ScalarRow("Unterschiedliche Blockgeschwindigkeiten", "Individual block speed variation", settings.SpeedSpread, 0, 1, v => settings.SpeedSpread = v);
                    CheckBoxRow("Letzter Block kommt verspätet an", "One last block arrives late", settings.LateFragment, v => settings.LateFragment = v);
                    CheckBoxRow("Bewegungsspuren hinter Blöcken", "Motion trails behind blocks", settings.Trails, v => settings.Trails = v);
                    ScalarRow("Räumliche Tiefe", "Spatial depth", settings.Depth, .5, 2.5, v => settings.Depth = v);
                    ScalarRow("Leuchten", "Glow", settings.Glow, 0, 2, v => settings.Glow = v);
                    NumberRow("Teile pro Zeichen: Spalten", "Pieces per character: columns", settings.Columns, 1, 8, v => settings.Columns = v);
                    NumberRow("Teile pro Zeichen: Zeilen", "Pieces per character: rows", settings.Rows, 1, 8, v => settings.Rows = v);
                }
                else
                {
                    ScalarRow("Anfangstempo", "Initial speed", settings.Speed, 0, 4, v => settings.Speed = v);
                    ScalarRow("Beschleunigung", "Acceleration", settings.Acceleration, 0, 4, v => settings.Acceleration = v);
                    NumberRow("Lichtpunkte", "Light particles", settings.Count, 16, 192, v => settings.Count = v);
                }
                NumberRow("Zufallsmuster", "Random seed", settings.Seed, 0, 1_000_000, v => settings.Seed = v);
            }
            // The three animation rows are built into a separate panel by switching body for a
            // moment, so they can be hidden as one block; body must be restored before any further
            // row is added.
            var previousAnimationBody = body;
            body = animationControls;
            NumberRow("Animationsdauer (s)", "Animation duration (s)", graphic.AnimationDuration, .01, 604800, value => graphic.AnimationDuration = value);
            ScalarRow("Animationsgeschwindigkeit", "Animation speed", graphic.AnimationRate, .1, 8, value => graphic.AnimationRate = value);
            EnumRow("Animationskurve", "Animation easing", graphic.AnimationEasing, value => graphic.AnimationEasing = value);
            body = previousAnimationBody;
            // Shown only for animated graphics that are not kinetic.
            animationControls.Visibility = GraphicMotion.Animated(graphic) && !kinetic ? Visibility.Visible : Visibility.Collapsed;
            body.Children.Add(animationControls);
            ColorRow(glow || spotlight ? "Lichtfarbe" : "Füllfarbe", glow || spotlight ? "Light colour" : "Fill colour", graphic.Color, colour => graphic.Color = colour, true);
            ColorRow(glow || spotlight ? "Leuchtkern" : "Konturfarbe", glow || spotlight ? "Light core" : "Outline colour", graphic.Stroke, colour => graphic.Stroke = colour, true);
            if (!spotlight) ScalarRow(glow ? "Strahlstärke" : "Konturstärke", glow ? "Beam width" : "Outline width", graphic.StrokeWidth, 0, 100, value => graphic.StrokeWidth = value);
            if (!glow && !spotlight) ScalarRow("Schatten", "Shadow", graphic.Shadow, 0, 100, value => graphic.Shadow = value);
            if (spotlight) body.Children.Add(new TextBlock { Text = UiStrings.T("Ein- und Ausblenden über die Cue-Überblendungen einstellen. Position und Drehung bestimmen die Ausrichtung des Strahlers.", "Use cue fades to bring the light in and out. Position and rotation set the spotlight's direction."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 6) });
            NumberRow("Breite", "Width", graphic.Width, 1, 10000, value => graphic.Width = value);
            NumberRow("Höhe", "Height", graphic.Height, 1, 10000, value => graphic.Height = value);
            if (graphic.Kind is GraphicKind.SpeechBubble or GraphicKind.ThoughtBubble or GraphicKind.Handwrite or GraphicKind.KineticText)
            {
                Caption("Textinhalt", "Text content");
                // Kinetic text is limited to 60 characters; a MaxLength of 0 means no limit. The
                // text is written only when the box loses keyboard focus.
                var text = new TextBox { Text = propertyClip.TextOverride ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxLength = kinetic ? 60 : 0 }; body.Children.Add(text);
                text.LostKeyboardFocus += (_, _) => { propertyClip.TextOverride = text.Text; TimelineChanged(); ResetPreview(); DisposeMonitor(); };
                // Without its own style, a default style with the Lato font is used. It is
                // assigned to the graphic when a font is picked or when TextStyleRow writes a
                // value.
                var style = graphic.TextStyle ?? new CueStyle("Lato", 48, "#FFFFFF", "#00000000", false, false, false, 50, 50, "center", "auto", "center", 94);
                var chosenFont = FontCatalog.EnsureChoice(style);
                Caption("Schriftart", "Font");
                var fonts = new ComboBox { ItemsSource = FontCatalog.ChoicesFor(chosenFont), SelectedItem = chosenFont }; body.Children.Add(fonts);
                // A missing font is only reported when the style has no font file of its own.
                if (style.FontFile is null && !FontCatalog.Available(style.Font)) Caption($"„{style.Font}“ fehlt. Bis zum Hinzufügen wird Lato als Ersatz angezeigt.", $"‘{style.Font}’ is missing. Lato is displayed until you add it.");
                fonts.SelectionChanged += (_, _) =>
                {
                    if (fonts.SelectedItem is not StudioFont selected) return;
                    style.Font = selected.Family; style.FontFile = selected.Path;
                    graphic.TextStyle = style; TimelineChanged(); ResetPreview(); DisposeMonitor();
                };
                var browseFonts = new Button { Content = UiStrings.T("Schriften durchsuchen …", "Browse fonts …"), Margin = new(0, 6, 0, 4) }; body.Children.Add(browseFonts);
                browseFonts.Click += (_, _) => new TextCueEditor(propertyClip) { Owner = this }.ShowDialog();
                var font = new Button { Content = UiStrings.T("Eigene Schriftart laden …", "Load custom font …"), Margin = new(0, 6, 0, 4) }; body.Children.Add(font);
                font.Click += (_, _) =>
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog { Filter = UiStrings.T("TrueType/OpenType-Schrift (*.ttf;*.otf)|*.ttf;*.otf|Fontdatei|*.*", "TrueType/OpenType font (*.ttf;*.otf)|*.ttf;*.otf|Font file|*.*") };
                    // A font that cannot be loaded is reported in an error dialog and does not end
                    // the panel.
                    if (dialog.ShowDialog() == true) { try { LoadFontFile(dialog.FileName); } catch (Exception error) { ShowError(UiStrings.T("Schriftart konnte nicht geladen werden", "Unable to load font"), error); } }
                };
                NumberRow("Schriftgröße", "Font size", style.Size, 8, 300, value => style.Size = value);
                ColorRow("Textfarbe", "Text colour", style.Color, colour => style.Color = ColourText(colour), true);
                if (kinetic) CheckBoxRow("Fettschrift", "Bold", style.Bold, value => style.Bold = value);
                if (!kinetic) TextStyleRow(style, value => graphic.TextStyle = value);
                if (!kinetic)
                {
                    ScalarRow("Innenabstand", "Padding", graphic.Padding, 0, 300, value => graphic.Padding = value);
                    NumberRow("Maximale Breite", "Maximum width", graphic.MaxWidth, 30, 10000, value => graphic.MaxWidth = value);
                    NumberRow("Rundung", "Corner radius", graphic.Radius, 0, 1000, value => graphic.Radius = value);
                    ScalarRow("Zeigerposition (%)", "Pointer position (%)", graphic.PointerPosition * 100, 0, 100, value => graphic.PointerPosition = value / 100);
                    NumberRow("Zeigergröße", "Pointer size", graphic.PointerSize, 0, 1000, value => graphic.PointerSize = value);
                }
            }
        }
    }
}
