/*
 * Builds the rows of cue property dialogs and routes every edit back to the timeline.
 * OpenCueDialog opens a modal dialog and passes a CuePanelBuilder to a row callback. The builder
 * holds the owner window, the dialog body, the cue and the cue's appearance as it was when the
 * dialog opened. Its Select, Check, ColorPick, slider and button helpers add controls whose
 * handlers call ModifyAppearance, ModifyPlayback or the text style path, and these rewrite the cue
 * together with the compatible selection, using default appearance or audio effects where a cue
 * has none. UndoableEdit turns the live changes of one gesture into a single undo step, based on a
 * snapshot taken before the first change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private sealed partial class CuePanelBuilder
    {
        /// <summary>
        /// Each enum value is paired with its label, so the list shows the label text while
        /// SelectedValue carries the enum value itself. Without a label function the value's own
        /// name is shown.
        /// </summary>
        internal void Select<T>(string de, string en, T selected, Action<T> apply, Func<T, string>? label = null) where T : struct, Enum
        {
            AddLabel(de, en);
            var box = new System.Windows.Controls.ComboBox
            {
                ItemsSource = Enum.GetValues<T>().Select(value => new KeyValuePair<T, string>(value, label?.Invoke(value) ?? value.ToString())).ToArray(),
                DisplayMemberPath = nameof(KeyValuePair<T, string>.Value),
                SelectedValuePath = nameof(KeyValuePair<T, string>.Key),
                SelectedValue = selected,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            };
            // The handler is attached after SelectedValue was set in the initializer, so showing
            // the current value does not call apply; only a later change does. The type test skips
            // a cleared selection.
            box.SelectionChanged += (_, _) => { if (box.SelectedValue is T value) apply(value); };
            body.Children.Add(box);
        }

        internal void Check(string de, string en, bool value, Action<bool> apply)
        {
            var check = new System.Windows.Controls.CheckBox { Content = UiStrings.T(de, en), IsChecked = value, Margin = new System.Windows.Thickness(0, 8, 0, 6) };
            // Click is raised by user toggles, not by IsChecked being set in code. An
            // indeterminate state (null) counts as false.
            check.Click += (_, _) => apply(check.IsChecked == true);
            body.Children.Add(check);
        }

        internal void ColorPick(string de, string en, string value, Action<string> apply, bool allowAlpha = true)
        {
            AddLabel(de, en);
            System.Windows.Controls.Button button = new() { HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new System.Windows.Thickness(0, 0, 0, 3), ToolTip = UiStrings.T("Farbe auswählen · Palette, RGB, Hex und Deckkraft", "Choose colour · palette, RGB, hex and opacity") };
            body.Children.Add(button);
            // The colour button shows the swatch and hex value, opens the picker on that colour and
            // records one undo step for the whole pick.
            owner.BindColourButton(clip, button, de, en, value, apply, allowAlpha);
        }

        /// <summary>
        /// In live layout mode the change goes to this cue alone as its capture layout. Otherwise
        /// it is applied to every compatible selected cue, each starting from its own appearance,
        /// or from the default when it has none. With three compatible cues selected, one slider
        /// move rewrites all three, and each keeps its other settings.
        /// </summary>
        internal void ModifyAppearance(Func<CueAppearance, CueAppearance> change)
        {
            if (liveLayout)
                owner.timeline.SetCaptureLayout(clip, change(clip.Appearance ?? AppearanceRules.Default));
            else owner.timeline.SetAppearance(owner.CompatibleSelection(clip), c => change(c.Appearance ?? AppearanceRules.Default));
        }

        internal void AddTextStyleSettings(CueStyle style, Action<CueStyle> apply)
        {
            System.Windows.Controls.Button button = new() { Content = UiStrings.T("Textfüllung · Verlauf, Buchstaben, Shader …", "Text fill · gradient, letters, shader …"), Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            body.Children.Add(button);
            // A cancelled editor puts back the look the cues had before it opened; a confirmed one
            // applies the edited style.
            button.Click += new TextFillButton { style = style, button = button, apply = apply, editor = this }.OnClick;
        }

        internal void LightSection()
        {
            // Switching the light on gives the cue a new light area with fixed starting values,
            // and switching it off removes the area. In both cases any running region marking is
            // ended and the section is rebuilt, so the light controls appear or disappear.
            Check("Lichtbereich verwenden", "Enable light area", appearance.LocalLight is not null, v => { ModifyAppearance(a => a with { LocalLight = v ? new LocalHdrLight(new EffectRegion(0.25, 0.25, 0.5, 0.5), 1000, 4000, 0.25, LightMaskShape.Ellipse, null) : null }); owner.Preview.EndLightRegionSelection(); RefreshLight(); });
            var local = appearance.LocalLight;
            // Without a light area the section shows only the checkbox.
            if (local is null) return;
            System.Windows.Controls.Button mark = new() { Content = UiStrings.T("Lichtbereich in Vorschau markieren", "Mark light area in preview"), Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            mark.Click += (_, _) => owner.Preview.BeginLightRegionSelection(clip);
            body.Children.Add(mark);
            System.Windows.Controls.Button done = new() { Content = UiStrings.T("Markieren beenden · Objekt bearbeiten", "Finish marking · edit object"), Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            done.Click += (_, _) => owner.Preview.EndLightRegionSelection();
            body.Children.Add(done);
            AddLabel("Im Bild ziehen. Erneutes Ziehen ersetzt den Bereich. Esc verwirft die laufende Änderung; ohne Ziehen beendet Esc das Markieren. Der Bereich folgt dem Bild beim Verschieben, Drehen und Skalieren.", "Drag on the picture. Drag again to replace the area. Esc cancels the current edit; while not dragging, Esc ends marking. The area follows the image when moved, rotated or scaled.");
            // Each of these rows edits one field of the existing light area through a record copy
            // and leaves the other fields unchanged.
            Select("Form", "Shape", local.Shape, shape => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { Shape = shape } }), shape => shape == LightMaskShape.Ellipse ? UiStrings.T("Oval", "Oval") : UiStrings.T("Kasten", "Box"));
            // The slider shows a percentage and stores a fraction: 25 on the slider becomes a
            // softness of 0.25.
            AddSlider("Weicher Rand (%)", "Soft edge (%)", local.Softness * 100, 0, 100, v => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { Softness = v / 100.0 } }));
            AddSlider("Lichtweiß im Bereich (Nits)", "White in light area (nits)", local.WhiteNits, 0, 10000, v => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { WhiteNits = v } }));
            if (clip.Source.Color?.IsHdr == true) AddLabel("HDR-Quelle: 203 Nits bedeutet unveränderte Lichtstärke, 406 Nits verdoppelt sie bis zur Spitzenbegrenzung.", "HDR source: 203 nits preserves luminance; 406 nits doubles it up to the peak ceiling.");
            // The ceiling slider starts at 1, while the white slider above can go down to 0.
            AddSlider("Lichtspitzen begrenzen (Nits)", "Peak light ceiling (nits)", local.PeakNits, 1, 10000, v => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { PeakNits = v } }));
            // The caption is chosen when the section is built, so it switches from create to edit
            // only after a rebuild.
            System.Windows.Controls.Button curve = new() { Content = UiStrings.T(local.Animation is null ? "Lichtkurve erstellen …" : "Lichtkurve bearbeiten …", local.Animation is null ? "Create light curve …" : "Edit light curve …"), Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            // Without a curve the editor starts from a rise and fall around the current white; the
            // result is written onto each target's light.
            curve.Click += new LocalLightControls { local = local, mark = mark, curve = curve, editor = this }.OnCurveClick;
            body.Children.Add(curve);
            // The audio light button gets RefreshLight as its callback, which rebuilds this
            // section rather than the whole inspector.
            owner.AddAudioLightButton(body, clip, true, RefreshLight);
            // The remove button and its note appear only when the light already has a curve.
            if (local.Animation is not null)
            {
                AddLabel("Die Lichtkurve ersetzt den festen Weißwert; die Spitzenbegrenzung bleibt aktiv.", "The light curve replaces the fixed white value; the peak ceiling remains active.");
                System.Windows.Controls.Button remove = new() { Content = UiStrings.T("Lichtkurve entfernen", "Remove light curve") };
                remove.Click += (_, _) => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { Animation = null } });
                body.Children.Add(remove);
            }
            AddLabel("Ein Lichtbereich pro Cue. Helligkeit und Deckkraft bleiben getrennt; Schwarz bleibt Schwarz. Die Begrenzung gilt im voll beleuchteten Bereich, der Rand mischt weich zum Original. Die SDR-Vorschau ist komprimiert; bei HDR-Quellen zusätzlich angenähert. Volle Wirkung im HDR-Export prüfen.", "One light area per cue. Light and opacity remain separate; black stays black. The ceiling applies inside the fully lit area; the edge blends back to the original. The SDR preview is tone mapped, with an additional approximation for HDR sources. Check the full effect in HDR export.");
        }

        /// <summary>
        /// The rebuild is queued on the dispatcher instead of running at once. This keeps the panel
        /// from being cleared while the control whose handler asked for the rebuild is still
        /// handling its event. The full cue property panel is then built again for the same cue.
        /// </summary>
        internal void RebuildProperties() => body.Dispatcher.BeginInvoke((Action)(() => { body.Children.Clear(); owner.BuildCueProperties(body, clip); }));

        internal void ModifyEffect(Func<EffectSettings, EffectSettings> change) => ModifyAppearance(a => a with { Effect = change(a.Effect) });

        /// <summary>
        /// Playback edits always go to the compatible selection; ModifyAppearance's live layout
        /// branch does not apply here.
        /// </summary>
        internal void ModifyPlayback(Func<PlaybackSettings, PlaybackSettings> change) => owner.timeline.SetAudioProcessing(owner.CompatibleSelection(clip), change);

        /// <summary>
        /// A cue without audio effects is edited from the default set, so its first change creates
        /// a complete effects record.
        /// </summary>
        private void ModifyMusic(Func<AudioEffects, AudioEffects> edit) => ModifyPlayback(s => s with { Effects = edit(s.Effects ?? AudioEffects.Default) });

        internal void AddButton(string de, string en, Action click)
        {
            System.Windows.Controls.Button button = new() { Content = UiStrings.T(de, en), Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            button.Click += (_, _) => click();
            body.Children.Add(button);
        }

        /// <summary>
        /// Rebuilds only the light section, which lives in its own dialog. The appearance is read
        /// again, so a light area switched on or off shows or hides its controls.
        /// </summary>
        internal void RefreshLight() => body.Dispatcher.BeginInvoke((Action)(() => { appearance = clip.Appearance ?? AppearanceRules.Default; body.Children.Clear(); LightSection(); }));

        // The audio effect sliders show percentages where AudioEffects stores fractions.
        internal void SetCueGain(double v) => ModifyMusic(e => e with { GainDb = v });
        /// <summary>
        /// A pan slider value of 50 is stored as 0.5. Gain, thresholds, times, rates and
        /// frequencies in the setters below are passed through unchanged.
        /// </summary>
        internal void SetPan(double v) => ModifyMusic(e => e with { Pan = v / 100 });
        internal void SetStereoWidth(double v) => ModifyMusic(e => e with { StereoWidth = v / 100 });
        internal void SetCompressor(bool v) => ModifyMusic(e => e with { Compressor = v });
        internal void SetCompressorThreshold(double v) => ModifyMusic(e => e with { CompressorThresholdDb = v });
        internal void SetCompressorRatio(double v) => ModifyMusic(e => e with { CompressorRatio = v });
        internal void SetGate(bool v) => ModifyMusic(e => e with { Gate = v });
        internal void SetGateThreshold(double v) => ModifyMusic(e => e with { GateThresholdDb = v });
        internal void SetLimiter(bool v) => ModifyMusic(e => e with { Limiter = v });
        internal void SetLimiterCeiling(double v) => ModifyMusic(e => e with { LimiterCeilingDb = v });
        internal void SetAttack(double v) => ModifyMusic(e => e with { AttackMs = v });
        internal void SetRelease(double v) => ModifyMusic(e => e with { ReleaseMs = v });
        internal void SetDenoise(double v) => ModifyMusic(e => e with { Denoise = v / 100 });
        internal void SetDeEsser(double v) => ModifyMusic(e => e with { DeEsser = v / 100 });
        internal void SetHighPass(double v) => ModifyMusic(e => e with { HighPassHz = v });
        internal void SetLowPass(double v) => ModifyMusic(e => e with { LowPassHz = v });
        /// <summary>
        /// The character is an enum value and needs no scaling.
        /// </summary>
        internal void SetCharacter(AudioCharacter v) => ModifyMusic(e => e with { Character = v });
        internal void SetReverb(double v) => ModifyMusic(e => e with { Reverb = v / 100 });
        internal void SetRoomSize(double v) => ModifyMusic(e => e with { RoomSize = v });
        internal void SetDelay(double v) => ModifyMusic(e => e with { Delay = v / 100 });
        internal void SetDelayTime(double v) => ModifyMusic(e => e with { DelaySeconds = v });
        internal void SetChorus(double v) => ModifyMusic(e => e with { Chorus = v / 100 });
        internal void SetFlanger(double v) => ModifyMusic(e => e with { Flanger = v / 100 });
        internal void SetPhaser(double v) => ModifyMusic(e => e with { Phaser = v / 100 });
        internal void SetModulationRate(double v) => ModifyMusic(e => e with { ModulationHz = v });
        internal void SetOverdrive(double v) => ModifyMusic(e => e with { Overdrive = v / 100 });
        internal void SetBitcrusher(double v) => ModifyMusic(e => e with { Bitcrusher = v / 100 });

        /// <summary>
        /// Names three characters in both languages; any other value shows its enum name.
        /// </summary>
        private static string CharacterLabel(AudioCharacter character) => character switch
        {
            AudioCharacter.Natural => UiStrings.T("Natürlich", "Natural"),
            AudioCharacter.Telephone => UiStrings.T("Telefon", "Telephone"),
            AudioCharacter.Radio => UiStrings.T("Radio", "Radio"),
            _ => character.ToString()
        };
    }

    /// <summary>
    /// One row's edit gesture. Live changes are applied without undo steps of their own; Commit
    /// records a single step for the whole gesture when the project really changed.
    /// </summary>
    private sealed class UndoableEdit
    {
        /// <summary>
        /// panel gives access to the owner window, and apply is the live setter for the row. before
        /// holds the snapshot of the gesture in progress and is null between gestures.
        /// </summary>
        public CuePanelBuilder panel = null!;
        public Action<double> apply = null!;
        public StudioProject? before;

        internal void Change(double value)
        {
            var owner = panel.owner;
            // The snapshot is taken at the first change of a gesture, before anything moved.
            before ??= owner.CaptureProject();
            // The previous flag value is restored in finally. A nested call therefore keeps an
            // outer operation's flag, and a throwing apply does not leave the flag raised.
            var wasRestoring = owner.restoring;
            owner.restoring = true;
            try { apply(value); }
            finally { owner.restoring = wasRestoring; }
        }

        internal void Commit()
        {
            var owner = panel.owner;
            // A Commit with no Change before it records nothing. A gesture that ends where it
            // started, such as a slider dragged away and back, has an equal signature and also
            // leaves no step.
            if (before is null) return;
            // An outer operation that holds the restoring flag records its own step.
            if (!owner.restoring && ProjectContent.Signature(before) != ProjectContent.Signature(owner.CaptureProject())) owner.Remember(before);
            // The snapshot is cleared even when no step was recorded, so the next gesture takes a
            // fresh one.
            before = null;
        }
    }

    /// <summary>Applies an appearance change to the cue and every compatible selected cue.</summary>
    private void UpdateAppearance(TimelineClip clip, Func<CueAppearance, CueAppearance> change) =>
        timeline.SetAppearance(CompatibleSelection(clip), c => change(c.Appearance ?? AppearanceRules.Default));

    /// <summary>
    /// Replaces the effect settings inside each target's appearance, through the same selection
    /// path as UpdateAppearance.
    /// </summary>
    private void UpdateEffect(TimelineClip clip, Func<EffectSettings, EffectSettings> change) =>
        UpdateAppearance(clip, a => a with { Effect = change(a.Effect!) });

    /// <summary>
    /// Replaces the graphic settings of each target; OpenLightTrail uses this to swap in the edited
    /// graphic as a whole.
    /// </summary>
    private void UpdateGraphic(TimelineClip clip, Func<GraphicSettings, GraphicSettings> change) =>
        UpdateAppearance(clip, a => a with { Graphic = change(a.Graphic!) });

    /// <summary>Applies a text style change to the cue and every compatible selected cue.</summary>
    private void Cue(TimelineClip clip, Func<CueStyle, CueStyle> change) =>
        timeline.SetTextStyles(CompatibleSelection(clip), change);

    /// <summary>A property dialog for one cue whose rows are built by the panel builder.</summary>
    private void OpenCueDialog(TimelineClip clip, string de, string en, Action<CuePanelBuilder> rows)
    {
        // The dialog is modal: the rows are built first, then the Close action is added, and
        // ShowDialog returns only after the dialog closes. The builder's appearance is read once
        // here; RefreshLight reads it again.
        var dialog = new StudioDialog(this, UiStrings.T(de, en), 460);
        rows(new CuePanelBuilder { owner = this, body = dialog.Body, clip = clip, appearance = clip.Appearance ?? AppearanceRules.Default });
        dialog.FixedActions(dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Each audio dialog passes its extra effects to one builder section. The modulation dialog
    /// builds its sliders through AudioEffectSliders directly.
    /// </summary>
    private void OpenLevelAndStereo(TimelineClip clip, AudioEffects extra) => OpenCueDialog(clip, "Lautstärke und Stereo", "Level and stereo", panel => panel.ShowAudioLevels(extra));
    private void OpenDynamics(TimelineClip clip, AudioEffects extra) => OpenCueDialog(clip, "Dynamik", "Dynamics", panel => panel.ShowAudioDynamics(extra));
    private void OpenSpeechAndFilters(TimelineClip clip, AudioEffects extra) => OpenCueDialog(clip, "Sprache und Filter", "Speech and filters", panel => panel.ShowAudioCleanup(extra));
    private void OpenRoomAndDelay(TimelineClip clip, AudioEffects extra) => OpenCueDialog(clip, "Raum und Delay", "Room and delay", panel => panel.ShowAudioSpace(extra));
    private void OpenModulation(TimelineClip clip, AudioEffects extra) => OpenCueDialog(clip, "Modulation und Klangverfremdung", "Modulation and sound design", panel => new AudioEffectSliders { panel = panel, extra = extra }.AddModulationSliders());

    /// <summary>The local HDR light area has its own dialog, closed while the area is marked in the preview.</summary>
    private void ChooseLocalHdrArea(TimelineClip clip) => OpenCueDialog(clip, "HDR-Lichtbereich", "HDR light area", panel => panel.LightSection());

    /// <summary>Brightness of a generated HDR light: fixed white level, light curve, or a curve from audio.</summary>
    private void OpenGeneratedHdrPanel(TimelineClip clip) => OpenCueDialog(clip, "HDR-Lichthelligkeit", "HDR light brightness", panel =>
    {
        // The box is checked when the cue already has an HDR white level; toggling it goes through
        // SetHdrWhite.
        panel.Check("Helles HDR-Weiß · 1000 Nits", "Bright HDR white · 1000 nits", clip.Appearance?.HdrWhiteNits is not null, v => SetHdrWhite(clip, v));
        System.Windows.Controls.Button curve = new() { Content = UiStrings.T("Lichtkurve bearbeiten …", "Edit light curve …"), Margin = new Thickness(0, 6, 0, 4) };
        // The curve editor receives the dialog body and the button itself.
        curve.Click += (_, _) => EditHdrLight(clip, panel.body, curve);
        panel.body.Children.Add(curve);
        // The light area section passes true and rebuilds only itself, while this call passes
        // false and refreshes the cue inspector.
        AddAudioLightButton(panel.body, clip, false, RefreshCueInspector);
    });

    /// <summary>Light trail graphics are shaped in their own editor; cancelling keeps the trail.</summary>
    private void OpenLightTrail(TimelineClip clip)
    {
        // A cue without a graphic gets no editor.
        if (clip.Appearance?.Graphic is not { } graphic) return;
        // A null result leaves the graphic as it is. A result replaces the graphic on every
        // compatible selected cue.
        if (LightTrailEditor.Show(this, graphic) is { } edited) UpdateGraphic(clip, _ => edited);
    }

    /// <summary>Keys out one background colour of a video cue; tolerance and soft edge are stored as fractions.</summary>
    private void SelectOrKeyBackground(TimelineClip clip) => OpenCueDialog(clip, "Hintergrund entfernen (experimentell)", "Remove background (experimental)", panel =>
    {
        // The cue's current removal, or a default one, supplies the starting values of the
        // controls and acts as the fallback for targets that have none.
        var removal = panel.appearance.BackgroundRemoval ?? new BackgroundRemoval();
        // A target that has its own removal keeps it, so an edit changes only one field on each
        // selected cue. A target without one starts from the dialog's values.
        BackgroundRemoval Current(CueAppearance a) => a.BackgroundRemoval ?? removal;
        // Unchecking stores null. Checking again restores the target's own removal, or the
        // fallback when the target has none.
        panel.Check("Hintergrundfarbe entfernen", "Remove background colour", panel.appearance.BackgroundRemoval is not null, v => panel.ModifyAppearance(a => a with { BackgroundRemoval = v ? Current(a) : null }));
        // The key colour picker offers no opacity.
        panel.ColorPick("Hintergrundfarbe", "Background colour", removal.Color, colour => panel.ModifyAppearance(a => a with { BackgroundRemoval = Current(a) with { Color = colour } }), false);
        panel.AddSlider("Toleranz (%)", "Tolerance (%)", removal.Tolerance * 100, 0, 100, v => panel.ModifyAppearance(a => a with { BackgroundRemoval = Current(a) with { Tolerance = v / 100 } }));
        // Soft edge starts at 0.1%, which is stored as 0.001, so this slider cannot set it to
        // zero; the tolerance slider can reach 0. A tolerance of 35 is stored as 0.35.
        panel.AddSlider("Weicher Rand (%)", "Soft edge (%)", removal.Softness * 100, .1, 100, v => panel.ModifyAppearance(a => a with { BackgroundRemoval = Current(a) with { Softness = v / 100 } }));
    });

    /// <summary>Text animation driven by the cue's timing; word and character levels need matching lyrics timing.</summary>
    private void OpenTextAnimation(TimelineClip clip) => OpenCueDialog(clip, "Textanimation aus Zeitmarken", "Text animation from timing", panel =>
    {
        // When the cue has no stored animation, a default one supplies the starting values.
        var animation = TextAnimation.Read(clip) ?? new TextAnimation();
        // Each target's own animation is preferred, so a change touches only the field being
        // edited on each selected cue.
        TextAnimation Current(CueStyle s) => s.TimingAnimation ?? animation;
        // Edits go through Cue, so they change the text styles of the compatible selection.
        panel.Select("Animation", "Animation", animation.Kind, kind => Cue(clip, s => s with { TimingAnimation = Current(s) with { Kind = kind } }));
        panel.Select("Einheit", "Unit", animation.Level, level => Cue(clip, s => s with { TimingAnimation = Current(s) with { Level = level } }), level => level switch
        {
            TextAnimationLevel.Line => UiStrings.T("Zeile", "Line"),
            TextAnimationLevel.Word => UiStrings.T("Wort", "Word"),
            _ => UiStrings.T("Zeichen", "Character")
        });
        // A strength of 40 on the slider is stored as 0.4.
        panel.AddSlider("Stärke (%)", "Strength (%)", animation.Strength * 100, 0, 100, v => Cue(clip, s => s with { TimingAnimation = Current(s) with { Strength = v / 100 } }));
        panel.ColorPick("Akzentfarbe", "Accent colour", animation.Color, colour => Cue(clip, s => s with { TimingAnimation = Current(s) with { Color = colour } }), false);
        // Readiness is checked once, when the dialog is built, against the level stored at that
        // moment. Changing the unit does not show or hide this hint until the dialog is opened
        // again.
        if (!TextAnimation.Ready(clip, animation.Level))
            panel.AddLabel("Wort- und Zeichenanimation brauchen passende Zeitmarken aus dem Lyrics Studio.", "Word and character animation need matching timing from Lyrics Studio.");
    });
}
