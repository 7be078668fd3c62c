/*
 * Handles the cue inspector's property controls: karaoke colours, graphic animation, the HDR light
 * curve and white level, effect lifetime and timing hints, swap tracks, overlay region selection,
 * colour buttons and the audio effect sliders. Each setter builds a changed copy with a `with`
 * expression and hands it to Cue, UpdateGraphic, UpdateAppearance or UpdateEffect. When an edit
 * changes which controls apply, RefreshCueInspector is queued on the dispatcher rather than called
 * at once. Colour buttons snapshot the project and cue metadata before opening the picker, put the
 * metadata back on cancel, and record an undo step only if the content really changed.
 * SliderInputSync keeps a slider and a number box in step through a shared flag that stops each
 * from re-triggering the other.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>Sets the colour of the karaoke word being sung.</summary>
    private void SetKaraokeActiveColour(TimelineClip clip, KaraokeStyle karaoke, string v)
    {
        // When the cue has no karaoke style yet, the panel's karaoke style is used as the base, so
        // the other karaoke fields keep the values the panel shows.
        Cue(clip, s => s with { Karaoke = (s.Karaoke ?? karaoke) with { ActiveColor = v } });
    }

    /// <summary>Sets the colour of the karaoke words already sung.</summary>
    private void SetKaraokeSungColour(TimelineClip clip, KaraokeStyle karaoke, string v)
    {
        Cue(clip, s => s with { Karaoke = (s.Karaoke ?? karaoke) with { SungColor = v } });
    }

    /// <summary>Applies the graphic animation and hides its controls when there is none.</summary>
    private void SetGraphicAnimation(TimelineClip clip, StackPanel animationControls, GraphicAnimation v)
    {
        UpdateGraphic(clip, g => g with { Animation = v });
        // Collapsed rather than Hidden, so the panel gives up its space while no animation is
        // chosen.
        animationControls.Visibility = v == GraphicAnimation.None ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Opens the HDR light curve editor, seeding a rise-and-fall curve when the cue has none.</summary>
    private void EditHdrLight(TimelineClip clip, FrameworkElement body, Button curveButton)
    {
        Preview.Pause();
        // The end is in source time: SourceOffset plus Duration. The 0.1 floor keeps the seeded
        // keyframes at ascending times even for an empty clip. For example, offset 2 and duration
        // 4 give an end of 6 and keyframes at 0, 3 and 6.
        double end = Math.Max(0.1, clip.SourceOffset + clip.Duration);
        double white = GeneratedHdr.White(timeline, clip);
        // The seeded curve starts and ends at the cue's white level and peaks midway at that level
        // or 1000, whichever is higher. A white of 203 gives 203, 1000, 203; a white of 1500 gives
        // a flat 1500 curve.
        HdrLightAnimation current = clip.Appearance?.HdrLight ?? new HdrLightAnimation(
            new HdrLightKeyframe[]
            {
                new HdrLightKeyframe(0d, white),
                new HdrLightKeyframe(end / 2d, Math.Max(white, 1000d)),
                new HdrLightKeyframe(end, white),
            },
            1d, MotionRepeat.Once, false, EffectEasing.Smooth);
        HdrLightAnimation? chosen = HdrLightEditor.Show(Window.GetWindow(curveButton) ?? this, current, clip.SourceOffset, clip.Duration);
        // A cancelled editor leaves the appearance untouched and skips the inspector refresh.
        if (chosen is null)
        {
            return;
        }
        UpdateAppearance(clip, c => c with { HdrLight = chosen });
        // The refresh is queued, so the inspector is rebuilt only after this handler returns and
        // not while its own controls are still handling the click.
        body.Dispatcher.BeginInvoke(new Action(RefreshCueInspector));
    }

    /// <summary>Switches the cue's HDR white level between 1000 nits and the default.</summary>
    private void SetHdrWhite(TimelineClip clip, bool v)
    {
        // Null removes the per-cue value rather than storing a number, so the cue falls back to
        // the default white level.
        UpdateAppearance(clip, a => a with { HdrWhiteNits = v ? 1000d : null });
    }

    /// <summary>Stores whether the effect stays active and rebuilds the effect controls.</summary>
    private void SetEffectLifetime(TimelineClip clip, FrameworkElement body, ComboBox lifetime)
    {
        // Only index 1 counts as keeping the effect active; any other index, including -1 for no
        // selection, stores false. The refresh rebuilds the controls that depend on this choice.
        UpdateEffect(clip, f => f with { KeepActive = lifetime.SelectedIndex == 1 });
        body.Dispatcher.BeginInvoke(new Action(RefreshCueInspector));
    }

    /// <summary>Keeps the timing hints current while they are shown.</summary>
    private void FollowEffectTiming(TimelineClip clip, EffectSettings effect, TextBlock timing, TextBlock easingHelp, TextBlock zoomHelp)
    {
        // The handler is stored in one variable so that the exact same delegate instance can be
        // removed again on Unloaded.
        EventHandler timingChanged = (_, _) => ShowEffectTiming(clip, effect, timing, easingHelp, zoomHelp);
        // The timeline subscription lasts only while the text block is loaded, so a closed
        // inspector is not kept alive by timeline.Changed. The hints are also redrawn on each load
        // so they match the current cue.
        timing.Loaded += (_, _) =>
        {
            timeline.Changed += timingChanged;
            ShowEffectTiming(clip, effect, timing, easingHelp, zoomHelp);
        };
        timing.Unloaded += (_, _) => timeline.Changed -= timingChanged;
    }

    /// <summary>Describes the effect's fade and hold times, its easing and its zoom.</summary>
    private void ShowEffectTiming(TimelineClip clip, EffectSettings fallback, TextBlock timing, TextBlock easingHelp, TextBlock zoomHelp)
    {
        // The effect is read from the clip on every call, so later edits show up; the fallback is
        // used only when the cue has no effect of its own.
        EffectSettings effect = clip.Appearance?.Effect ?? fallback;
        (double fadeIn, double hold, double fadeOut) = EffectEnvelope.Timing(effect, clip.Duration);
        timing.Text = UiStrings.T(
            $"Gesamt: {clip.Duration:0.###} s · Halten: {hold:0.###} s (automatisch aus Cue-Länge). Ein-/Ausblenden: {fadeIn:0.###} / {fadeOut:0.###} s.",
            $"Total: {clip.Duration:0.###} s · Hold: {hold:0.###} s (from cue length). Fade in/out: {fadeIn:0.###} / {fadeOut:0.###} s.");
        easingHelp.Text = effect.Easing switch
        {
            EffectEasing.Linear => UiStrings.T("Linear: gleichmäßige Geschwindigkeit.", "Linear: constant speed."),
            EffectEasing.EaseIn => UiStrings.T("Ease In: langsam beginnen, dann beschleunigen.", "Ease In: start slowly, then accelerate."),
            EffectEasing.EaseOut => UiStrings.T("Ease Out: schnell beginnen, dann abbremsen.", "Ease Out: start quickly, then slow down."),
            _ => UiStrings.T("Smooth: weich starten, in der Mitte schneller, weich ankommen.", "Smooth: start gently, move faster in the middle, arrive gently."),
        };
        // This sentence is added after whichever easing description the switch chose.
        easingHelp.Text += UiStrings.T(" Gilt für jede Blende. Während Halten bleibt die Stärke konstant.", " Applies to each fade. Strength stays constant during Hold.");
        if (effect.Kind is EffectKind.Pulse or EffectKind.Distortion)
        {
            easingHelp.Text += UiStrings.T(" Die Pulse bzw. Wellenbewegung laufen währenddessen weiter.", " Pulses or wave motion continue during this phase.");
        }
        zoomHelp.Text = UiStrings.T(
            $"100 % = unvergrößert. Einblenden: {effect.StartScale * 100d:0.#} % → {effect.EndScale * 100d:0.#} %. Halten: {effect.EndScale * 100d:0.#} %. Ausblenden: zurück auf 100 %.",
            $"100% = original size. Fade in: {effect.StartScale * 100d:0.#}% → {effect.EndScale * 100d:0.#}%. Hold: {effect.EndScale * 100d:0.#}%. Fade out: return to 100%.");
        // With no fade-in there is no zoom motion to describe, so the direction text is skipped.
        if (fadeIn == 0d)
        {
            zoomHelp.Text += UiStrings.T(" Bei 0 s Einblenden wird die Zielgröße sofort angewendet.", " With a 0 s fade-in the target size is applied immediately.");
            return;
        }
        if (effect.StartScale == effect.EndScale)
        {
            zoomHelp.Text += UiStrings.T(" Gleiche Anfangs- und Zielgröße: keine Zoombewegung beim Einblenden.", " Equal start and target sizes: no zoom motion during fade-in.");
            return;
        }
        // For example, StartScale 0.8 and EndScale 1.2 show 80 % → 120 % and the zoom-in note.
        zoomHelp.Text += UiStrings.T(
            effect.EndScale > effect.StartScale ? " Größeres Ziel: hineinzoomen." : " Kleineres Ziel: herauszoomen.",
            effect.EndScale > effect.StartScale ? " Larger target: zoom in." : " Smaller target: zoom out.");
    }

    /// <summary>Whether a track can be swapped in: a video track other than the lane's parent.</summary>
    private static bool IsSwapTrack(TimelineTrack lane, TimelineTrack t)
    {
        // A track qualifies only if it is a video track and is not the lane's parent track.
        return t.Kind == TrackKind.Video && t.Id != lane.ParentId;
    }

    /// <summary>Stores the picked track as the effect's swap track.</summary>
    private void ChooseSwapTrack(TimelineClip clip, ComboBox pick)
    {
        if (pick.SelectedItem is TimelineTrack track)
        {
            UpdateEffect(clip, f => f with { SwapTrackId = track.Id });
        }
    }

    /// <summary>Closes the dialog and lets the overlay region be selected in the preview.</summary>
    private void SelectOverlayRegion(TimelineClip clip, Button selectRegion)
    {
        // The dialog is closed only when the button sits in a StudioDialog; in any other window
        // the region selection still goes ahead.
        if (Window.GetWindow(selectRegion) is StudioDialog dialog)
        {
            dialog.Close();
        }
        Preview.Pause();
        Timeline.SelectClips([clip]);
        // The clip's range includes Start and excludes End. When the playhead is outside it, the
        // preview jumps to the clip's midpoint: Start 10 and Duration 4 seek to 12.
        if (Timeline.Playhead < clip.Start || Timeline.Playhead >= clip.End)
        {
            Preview.Seek(clip.Start + clip.Duration / 2d);
        }
        Preview.SetPreviewEditing(clip, true);
        Preview.SelectOverlay(clip);
        Preview.Focus();
    }

    /// <summary>A colour button showing a swatch and the hex value; cancelling the picker restores the previewed cues.</summary>
    private void BindColourButton(TimelineClip clip, Button button, string de, string en, string value, Action<string> apply, bool allowAlpha)
    {
        // Render reads the captured value, which is replaced after a successful pick, so the
        // swatch and hex text follow the latest chosen colour.
        void Render()
        {
            DockPanel panel = new();
            panel.Children.Add(new Border
            {
                Width = 28,
                Height = 20,
                Margin = new Thickness(0, 0, 10, 0),
                Background = TextOverlay.ColorBrush(value, Brushes.Transparent),
                BorderBrush = Brushes.SlateGray,
                BorderThickness = new Thickness(1),
            });
            panel.Children.Add(new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center });
            button.Content = panel;
        }

        button.Click += (_, _) =>
        {
            // This snapshot is taken before any preview edits, so it becomes the undo state for
            // the whole picker session.
            StudioProject before = CaptureProject();
            bool wasRestoring = restoring;
            restoring = true;
            choosingColour = true;
            Timeline.EditingAppearance = true;
            (TimelineClip Clip, CueMetadata Metadata)[] originals = CompatibleSelection(clip)
                .Select(c => (c, ProjectTimeline.CopyMetadata(c)))
                .ToArray();
            try
            {
                string? picked = StudioColorPicker.Show(Window.GetWindow(button) ?? this, UiStrings.T(de, en), value, apply, allowAlpha);
                // On confirm the picked value is applied once more and the method returns; the
                // finally block still runs.
                if (picked is not null)
                {
                    value = picked;
                    apply(value);
                    return;
                }
                // On cancel, each cue gets its own saved metadata back, undoing the live previews.
                foreach ((TimelineClip original, CueMetadata metadata) in originals)
                {
                    timeline.PasteMetadata(metadata, [original]);
                }
            }
            finally
            {
                restoring = wasRestoring;
                choosingColour = false;
                Timeline.EditingAppearance = false;
                Timeline.RefreshLabels();
                // An undo step is recorded only when no outer restore was in progress and the
                // project content differs. A cancel that restores everything gives equal
                // signatures and leaves no step.
                if (!wasRestoring && ProjectContent.Signature(before) != ProjectContent.Signature(CaptureProject()))
                {
                    Remember(before);
                }
                Render();
            }
        };
        Render();
    }

    /// <summary>The audio effect rows of one cue; each slider edits the cue's AudioEffects.</summary>
    private sealed partial class CuePanelBuilder
    {
    /// <summary>
    /// Pan and StereoWidth are stored as fractions and shown as percentages: a pan of -0.25 appears
    /// as -25 on a -100 to 100 slider.
    /// </summary>
    internal void ShowAudioLevels(AudioEffects extra)
    {
        AddSlider("Cue-Lautstärke (dB)", "Cue gain (dB)", extra.GainDb, -60d, 24d, SetCueGain);
        AddSlider("Balance · links / rechts (%)", "Balance · left / right (%)", extra.Pan * 100d, -100d, 100d, SetPan);
        AddSlider("Stereobreite (%)", "Stereo width (%)", extra.StereoWidth * 100d, 0d, 200d, SetStereoWidth);
    }

    /// <summary>
    /// Each threshold or ceiling slider is listed directly below the checkbox that turns its
    /// processor on.
    /// </summary>
    internal void ShowAudioDynamics(AudioEffects extra)
    {
        Check("Kompressor", "Compressor", extra.Compressor, SetCompressor);
        AddSlider("Kompressor-Schwelle (dB)", "Compressor threshold (dB)", extra.CompressorThresholdDb, -60d, 0d, SetCompressorThreshold);
        AddSlider("Kompression (Verhältnis)", "Compression ratio", extra.CompressorRatio, 1d, 20d, SetCompressorRatio);
        Check("Noise Gate", "Noise gate", extra.Gate, SetGate);
        AddSlider("Gate-Schwelle (dB)", "Gate threshold (dB)", extra.GateThresholdDb, -80d, 0d, SetGateThreshold);
        Check("Limiter", "Limiter", extra.Limiter, SetLimiter);
        AddSlider("Maximalpegel (dB)", "Peak ceiling (dB)", extra.LimiterCeilingDb, -24d, 0d, SetLimiterCeiling);
        AddSlider("Attack (ms)", "Attack (ms)", extra.AttackMs, 0.1, 80d, SetAttack);
        AddSlider("Release (ms)", "Release (ms)", extra.ReleaseMs, 1d, 2000d, SetRelease);
    }

    internal void ShowAudioCleanup(AudioEffects extra)
    {
        AddSlider("Rauschminderung (%)", "Noise reduction (%)", extra.Denoise * 100d, 0d, 100d, SetDenoise);
        AddSlider("Zischlaute mindern (%)", "De-esser (%)", extra.DeEsser * 100d, 0d, 100d, SetDeEsser);
        // Both filter sliders start at 0, which their labels mark as off.
        AddSlider("Hochpass (Hz) · 0 = aus", "High-pass (Hz) · 0 = off", extra.HighPassHz, 0d, 20000d, SetHighPass);
        AddSlider("Tiefpass (Hz) · 0 = aus", "Low-pass (Hz) · 0 = off", extra.LowPassHz, 0d, 20000d, SetLowPass);
        Select("Klangcharakter", "Character", extra.Character, SetCharacter, CharacterLabel);
    }

    internal void ShowAudioSpace(AudioEffects extra)
    {
        AddSlider("Kurzer Raumhall (%)", "Short room reverb (%)", extra.Reverb * 100d, 0d, 100d, SetReverb);
        // Room size and delay time are shown in their own units, without the percentage scaling
        // used for the reverb and delay amounts.
        AddSlider("Raumgröße", "Room size", extra.RoomSize, 0.25, 4d, SetRoomSize);
        AddSlider("Delay (%)", "Delay (%)", extra.Delay * 100d, 0d, 100d, SetDelay);
        AddSlider("Delay-Zeit (s)", "Delay time (s)", extra.DelaySeconds, 0.01, 2d, SetDelayTime);
    }
    }

    /// <summary>Keeps a slider and its number box in step; changes preview at once and are committed on release.</summary>
    private sealed class SliderInputSync(MainWindow owner, Slider slider, TextBox input, double minimum, double maximum, (Action<double> Change, Action Commit) edit)
    {
        /// <summary>
        /// Set while one side is being written from the other, so the change event that this write
        /// raises returns early.
        /// </summary>
        private bool syncing;

        /// <summary>
        /// This is the path for a typed value. The raw value goes to Change, but the slider is
        /// clamped into its range: with a maximum of 24, typing 30 leaves the slider at 24.
        /// </summary>
        public void ApplyInput(double v)
        {
            if (syncing)
            {
                return;
            }
            edit.Change(v);
            syncing = true;
            try
            {
                slider.Value = Math.Clamp(v, minimum, maximum);
            }
            finally
            {
                syncing = false;
            }
        }

        /// <summary>
        /// The flag is set only after Change succeeds, so a change that throws InvalidDataException
        /// leaves the text box alone and shows the message in the status bar.
        /// </summary>
        public void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (syncing)
            {
                return;
            }
            try
            {
                edit.Change(slider.Value);
                syncing = true;
                // The text shows up to three decimals in the current culture, for example 0.5 as
                // "0.5" in English or "0,5" in German.
                input.Text = slider.Value.ToString("0.###", CultureInfo.CurrentCulture);
            }
            catch (InvalidDataException error)
            {
                owner.Status = error.Message;
            }
            finally
            {
                syncing = false;
            }
        }

        /// <summary>
        /// Commit is wired to several release and focus events, so one gesture can commit more than
        /// once.
        /// </summary>
        public void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            edit.Commit();
        }

        public void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            edit.Commit();
        }

        public void OnKeyUp(object sender, KeyEventArgs e)
        {
            edit.Commit();
        }

        public void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            edit.Commit();
        }

        public void OnCommit(object sender, RoutedEventArgs e)
        {
            edit.Commit();
        }
    }
}
