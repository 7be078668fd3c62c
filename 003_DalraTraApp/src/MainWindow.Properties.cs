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
        /// Lists every value of T, so an enum gains an entry here as soon as a member is added.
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
            // The pattern check skips the callback when the selection is cleared and SelectedValue
            // is null.
            box.SelectionChanged += (_, _) => { if (box.SelectedValue is T value) apply(value); };
            body.Children.Add(box);
        }

        internal void Check(string de, string en, bool value, Action<bool> apply)
        {
            var check = new System.Windows.Controls.CheckBox { Content = UiStrings.T(de, en), IsChecked = value, Margin = new System.Windows.Thickness(0, 8, 0, 6) };
            // Click rather than Checked/Unchecked, so setting IsChecked above does not call apply;
            // a null state counts as false.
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

        internal void ModifyAppearance(Func<CueAppearance, CueAppearance> change)
        {
            // In live layout only this clip is changed, through SetCaptureLayout; otherwise every
            // compatible selected clip is changed. A missing appearance starts from
            // AppearanceRules.Default in both cases.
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
            // Turning the area on seeds a centred region covering half the width and height (0.25
            // to 0.75 on each axis), white 1000 nits, ceiling 4000, softness 0.25, oval shape, no
            // curve. Any running region selection is ended and the panel rebuilt so the controls
            // below appear or vanish.
            Check("Lichtbereich verwenden", "Enable light area", appearance.LocalLight is not null, v => { ModifyAppearance(a => a with { LocalLight = v ? new LocalHdrLight(new EffectRegion(0.25, 0.25, 0.5, 0.5), 1000, 4000, 0.25, LightMaskShape.Ellipse, null) : null }); owner.Preview.EndLightRegionSelection(); RefreshLight(); });
            var local = appearance.LocalLight;
            // Everything below edits the existing light, so it is built only while one is set.
            if (local is null) return;
            System.Windows.Controls.Button mark = new() { Content = UiStrings.T("Lichtbereich in Vorschau markieren", "Mark light area in preview"), Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            mark.Click += (_, _) => owner.Preview.BeginLightRegionSelection();
            body.Children.Add(mark);
            System.Windows.Controls.Button done = new() { Content = UiStrings.T("Markieren beenden · Objekt bearbeiten", "Finish marking · edit object"), Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            done.Click += (_, _) => owner.Preview.EndLightRegionSelection();
            body.Children.Add(done);
            AddLabel("Im Bild ziehen. Erneutes Ziehen ersetzt den Bereich. Esc verwirft die laufende Änderung; ohne Ziehen beendet Esc das Markieren. Der Bereich folgt dem Bild beim Verschieben, Drehen und Skalieren.", "Drag on the picture. Drag again to replace the area. Esc cancels the current edit; while not dragging, Esc ends marking. The area follows the image when moved, rotated or scaled.");
            // The edits below apply a.LocalLight! to each target's own appearance, so they rely on
            // every affected cue already having a light area.
            Select("Form", "Shape", local.Shape, shape => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { Shape = shape } }), shape => shape == LightMaskShape.Ellipse ? UiStrings.T("Oval", "Oval") : UiStrings.T("Kasten", "Box"));
            // The slider shows percent; the stored softness is a fraction, so 25 on the slider is
            // 0.25.
            AddSlider("Weicher Rand (%)", "Soft edge (%)", local.Softness * 100, 0, 100, v => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { Softness = v / 100.0 } }));
            AddSlider("Lichtweiß im Bereich (Nits)", "White in light area (nits)", local.WhiteNits, 0, 10000, v => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { WhiteNits = v } }));
            if (clip.Source.Color?.IsHdr == true) AddLabel("HDR-Quelle: 203 Nits bedeutet unveränderte Lichtstärke, 406 Nits verdoppelt sie bis zur Spitzenbegrenzung.", "HDR source: 203 nits preserves luminance; 406 nits doubles it up to the peak ceiling.");
            AddSlider("Lichtspitzen begrenzen (Nits)", "Peak light ceiling (nits)", local.PeakNits, 1, 10000, v => ModifyAppearance(a => a with { LocalLight = a.LocalLight! with { PeakNits = v } }));
            System.Windows.Controls.Button curve = new() { Content = UiStrings.T(local.Animation is null ? "Lichtkurve erstellen …" : "Lichtkurve bearbeiten …", local.Animation is null ? "Create light curve …" : "Edit light curve …"), Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            // Without a curve the editor starts from a rise and fall around the current white; the
            // result is written onto each target's light.
            curve.Click += new LocalLightControls { local = local, mark = mark, curve = curve, editor = this }.OnCurveClick;
            body.Children.Add(curve);
            owner.AddAudioLightButton(body, clip, true, RefreshLight);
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
        /// Deferred through the dispatcher so the panel is cleared after the current click or
        /// selection handler returns, not while its control is still running its event.
        /// </summary>
        internal void RebuildProperties() => body.Dispatcher.BeginInvoke((Action)(() => { body.Children.Clear(); owner.BuildCueProperties(body, clip); }));

        internal void ModifyEffect(Func<EffectSettings, EffectSettings> change) => ModifyAppearance(a => a with { Effect = change(a.Effect) });

        /// <summary>
        /// Audio changes always go to the compatible selection and ignore live layout.
        /// </summary>
        internal void ModifyPlayback(Func<PlaybackSettings, PlaybackSettings> change) => owner.timeline.SetAudioProcessing(owner.CompatibleSelection(clip), change);

        /// <summary>
        /// A clip without audio effects starts from AudioEffects.Default before the edit.
        /// </summary>
        private void ModifyMusic(Func<AudioEffects, AudioEffects> edit) => ModifyPlayback(s => s with { Effects = edit(s.Effects ?? AudioEffects.Default) });
    }
}
