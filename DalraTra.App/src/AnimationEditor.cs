/*
 * Runs a modal editor for a keyframed motion animation and returns the edited animation when Apply
 * is pressed, or null otherwise. All state lives in locals of Show that the nested functions and
 * event handlers share. `motion` holds the working animation. `sync` mutes control feedback while
 * Select rewrites the controls, and `recording` and `playing` decide what the 33 ms timer draws.
 * Single-keyframe edits from the preview, the number fields or a live recording go through
 * SavePoint. Structural changes such as adding, deleting, trimming, resizing or importing build a
 * new animation and hand it to Select, which validates it and reloads the keyframe list and
 * fields. Most actions call FinishRecording first, so a running capture becomes keyframes before
 * anything else reads `motion`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Static entry point; nothing is kept between calls, since every piece of editor state is local to
/// Show.
/// </summary>
internal static class AnimationEditor
{
    /// <summary>
    /// savePreset runs on each press of the preset button, separately from the returned result;
    /// when sample is given it is drawn in the preview, and its aspect ratio sizes the preview.
    /// </summary>
    internal static MotionAnimation? Show(Window owner, MotionAnimation initial, Action<MotionAnimation> savePreset, ImageSource? sample = null)
    {
        var dialog = new StudioDialog(owner, UiStrings.T("Animation gestalten", "Design animation"), 800);
        // motion is only ever replaced with a new record via `with`, never changed in place, so
        // every handler reads whatever value was assigned last.
        var motion = initial;
        MotionAnimation? result = null;
        // sync is true only inside Select, so the change events raised by filling the list, speed
        // and duration do not write back into motion or start another Select.
        bool playing = false, recording = false, sync = false;
        // watch times a recording, playbackWatch times playback, and captured collects recorded
        // keyframes until FinishRecording turns them into an animation.
        var watch = new Stopwatch(); var playbackWatch = new Stopwatch(); var captured = new List<MotionKeyframe>();
        var name = new TextBox { Text = motion.Name, MaxLength = 160 };
        dialog.Body.Children.Add(name);
        var view = new MotionDesignView { Sample = sample };
        // The height is fixed at 280 and the width is capped by the aspect ratio; a 1920×1080
        // sample allows about 497.8.
        if (sample is not null) { view.Height = 280; view.MaxWidth = 280 * sample.Width / sample.Height; view.HorizontalAlignment = HorizontalAlignment.Center; }
        dialog.Body.Children.Add(view);
        dialog.Text((sample is null ? UiStrings.T("Beispielvorschau · ", "Sample preview · ") : UiStrings.T("Standbild der ausgewählten Cue · ", "Still frame of selected cue · "))
            + UiStrings.T(" Ziehen: Position · Eckgriffe: Größe · runder Griff/Mausrad: Drehung · Strg+Mausrad: Größe · Shift+Mausrad: Deckkraft", "drag: position · corners: scale · round handle/wheel: rotation · Ctrl+wheel: scale · Shift+wheel: opacity"));
        var transport = new WrapPanel();
        dialog.Body.Children.Add(transport);
        void Btn(string text, Action click)
        {
            var button = new Button { Content = text, Margin = new Thickness(3) };
            button.Click += (_, _) => click();
            transport.Children.Add(button);
        }
        var cursor = new Slider { Minimum = 0, Maximum = motion.Duration, Value = 0, Margin = new Thickness(0, 8, 0, 8) };
        dialog.Body.Children.Add(cursor);
        var stamp = new TextBlock(); dialog.Body.Children.Add(stamp);
        var list = new ComboBox { Margin = new Thickness(0, 8, 0, 8) }; dialog.Body.Children.Add(list);
        var fields = new UniformGrid { Columns = 3 }; dialog.Body.Children.Add(fields);
        var advancedFields = new UniformGrid { Columns = 3 };
        // Opens at start only if some keyframe uses a non-default reveal, dissolve or brightness;
        // Select can open it later but never closes it.
        var advanced = new Expander { Header = UiStrings.T("Weitere Eigenschaften", "More properties"), Content = advancedFields, IsExpanded = motion.Frames.Any(f => f.Reveal != 1 || f.Dissolve != 0 || f.Brightness != 1) };
        dialog.Body.Children.Add(advanced);
        var controls = new WrapPanel(); dialog.Body.Children.Add(controls);
        // The selected index is cast to MotionRepeat and back, so the item order has to match the
        // enum values.
        var repeat = new ComboBox { ItemsSource = new[] { UiStrings.T("Einmal", "Once"), "Loop", "Ping-Pong" }, SelectedIndex = (int)motion.Repeat, MinWidth = 100, Margin = new Thickness(3) };
        controls.Children.Add(repeat);
        var easing = new ComboBox { ItemsSource = Enum.GetValues<EffectEasing>(), SelectedItem = motion.Easing, MinWidth = 100, Margin = new Thickness(3) };
        controls.Children.Add(easing);
        var reverse = new CheckBox { Content = UiStrings.T("Rückwärts", "Reverse"), IsChecked = motion.Reverse, Margin = new Thickness(8) };
        controls.Children.Add(reverse);
        // Writes the speed straight into motion within 0.1–8, except while Select is filling in
        // the text.
        var speed = LiveNumberInput.Create(motion.Speed, .1, 8, value => { if (!sync) motion = motion with { Speed = value }; }, () => { }, null);
        speed.Width = 70; speed.ToolTip = UiStrings.T("Tempo · 0,1–8×", "Speed · 0.1–8×"); controls.Children.Add(speed);
        TextBox? duration = null;
        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; dialog.Body.Children.Add(notice);
        // Merges the control values into motion; a blank name keeps the old one, Max turns an
        // unselected index of -1 into 0, and a missing easing falls back to Smooth.
        MotionAnimation CurrentSettings() => motion with
        {
            Name = string.IsNullOrWhiteSpace(name.Text) ? motion.Name : name.Text.Trim(),
            Repeat = (MotionRepeat)Math.Max(0, repeat.SelectedIndex),
            Reverse = reverse.IsChecked == true,
            Easing = easing.SelectedItem as EffectEasing? ?? EffectEasing.Smooth
        };
        void StopPlayback() { playing = false; playbackWatch.Reset(); }
        // Evaluates the pose with speed 1, no repeat and no reverse, so the slider runs on the
        // keyframe time axis rather than on playback time.
        void ShowPose() { view.Pose = (motion with { Speed = 1, Repeat = MotionRepeat.Once, Reverse = false }).At(cursor.Value); view.InvalidateVisual(); stamp.Text = $"{cursor.Value:0.000} s / {motion.Duration:0.000} s"; }
        // Validate runs first, so an invalid animation throws before motion or any control is
        // touched.
        void Select(MotionAnimation next, int selected = 0)
        {
            MotionAnimation.Validate(next);
            StopPlayback();
            motion = next; sync = true;
            if (motion.Frames.Any(f => f.Reveal != 1 || f.Dissolve != 0 || f.Brightness != 1)) advanced.IsExpanded = true;
            list.ItemsSource = motion.Frames.Select((f, i) => $"{i + 1} · {f.Time:0.000} s").ToArray();
            // The selection is clamped into the frame range; asking for index 5 with three frames
            // selects index 2.
            list.SelectedIndex = Math.Clamp(selected, 0, motion.Frames.Length - 1);
            cursor.Maximum = motion.Duration; speed.Text = motion.Speed.ToString("0.###");
            if (duration is not null) duration.Text = motion.Duration.ToString("0.###");
            // sync is cleared before LoadSelected, so the cursor change it makes still redraws
            // through ShowPose.
            sync = false; LoadSelected();
        }
        // While recording, each edit is stamped with the elapsed time. The first edit after 20 ms
        // adds a copy of the start pose 16 ms earlier, so the start holds until motion begins: an
        // edit at 0.5 s yields frames at 0, 0.484 and 0.5.
        void SavePoint(MotionKeyframe point)
        {
            if (recording)
            {
                var liveTime = Math.Round(watch.Elapsed.TotalSeconds, 3);
                var liveFrame = point with { Time = liveTime };
                if (captured.Count == 1 && liveTime > .02) captured.Add(captured[0] with { Time = liveTime - .016 });
                // Once more than two frames exist, an edit within 16 ms of the last frame replaces
                // it, which keeps the capture to roughly 60 frames per second; the list stops
                // growing at 1999.
                if (captured.Count > 2 && liveTime - captured[^1].Time < .016) captured[^1] = liveFrame;
                else if (captured.Count < 1999) captured.Add(liveFrame);
                view.Pose = point; view.InvalidateVisual(); return;
            }
            // Outside recording, the selected keyframe is replaced in a copy that is committed
            // only if it validates; otherwise motion stays unchanged and the error message is
            // shown.
            StopPlayback();
            var index = Math.Max(0, list.SelectedIndex); var frames = motion.Frames.ToArray(); frames[index] = point;
            try { var candidate = motion with { Frames = frames }; MotionAnimation.Validate(candidate); motion = candidate; cursor.Maximum = motion.Duration; view.Pose = point; view.InvalidateVisual(); notice.Text = ""; }
            catch (InvalidDataException ex) { notice.Text = ex.Message; }
        }
        // Each change applies edit to the recorded pose during a capture, or else to the selected
        // keyframe, so the fields drive SavePoint just as dragging in the preview does; extra
        // fields go into the expander.
        void EditValue(string de, string en, double value, double lo, double hi, Func<MotionKeyframe, double, MotionKeyframe> edit, bool extra = false)
        {
            var panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = UiStrings.T(de, en) });
            panel.Children.Add(LiveNumberInput.Create(value, lo, hi, live =>
                SavePoint(edit(recording ? view.Pose : motion.Frames[Math.Max(0, list.SelectedIndex)], live)), () => { }, null));
            (extra ? advancedFields : fields).Children.Add(panel);
        }
        // Adds the final pose at the elapsed time (at least 0.02 s) and forces the first frame to
        // time 0. It then keeps the first frame of each timestamp and sorts by time, and builds a
        // linear, once-only animation at speed 1 before trimming its idle ends.
        void FinishRecording()
        {
            if (!recording) return;
            recording = false; watch.Stop();
            captured.Add(view.Pose with { Time = Math.Max(.02, Math.Round(watch.Elapsed.TotalSeconds, 3)) });
            captured[0] = captured[0] with { Time = 0 };
            var ordered = captured.DistinctBy(f => f.Time).OrderBy(f => f.Time).ToArray();
            if (ordered.Length < 2) ordered = [ordered[0], ordered[0] with { Time = .1 }];
            var recorded = new MotionAnimation(CurrentSettings().Name, ordered, 1, MotionRepeat.Once, false, EffectEasing.Linear).TrimIdle();
            Select(recorded);
            // Setting these controls fires their handlers, which rebuild motion through
            // CurrentSettings with the same linear, non-repeating values.
            repeat.SelectedIndex = 0; reverse.IsChecked = false; easing.SelectedItem = EffectEasing.Linear; speed.Text = "1";
            notice.Text = UiStrings.T("Bewegung übernommen; stiller Vor- und Nachlauf wurden entfernt.", "Motion captured; idle time at the beginning and end was trimmed.");
        }
        // Pauses if playing; a once-only playback that has already reached its end restarts from
        // zero, otherwise playback resumes where it was paused.
        Btn("▶ / ❚❚", () =>
        {
            FinishRecording();
            if (playing) { playing = false; playbackWatch.Stop(); return; }
            if (motion.Repeat == MotionRepeat.Once && playbackWatch.Elapsed.TotalSeconds >= motion.Duration / motion.Speed) playbackWatch.Reset();
            playing = true;
            playbackWatch.Start();
        });
        Btn(UiStrings.T("● Bewegung aufnehmen", "● Record motion"), () =>
        {
            // The capture starts from the pose currently shown in the preview, at time 0.
            StopPlayback(); recording = true; captured.Clear(); captured.Add(view.Pose with { Time = 0 }); watch.Restart();
            notice.Text = UiStrings.T("Aufnahme läuft. Position, Größe, Drehung und Deckkraft jetzt verändern; ■ beendet die Aufnahme.", "Recording. Change position, scale, rotation and opacity now; ■ stops recording.");
        });
        Btn("■", () => { StopPlayback(); FinishRecording(); });
        // Inserts the preview pose at the cursor time unless a keyframe lies within 1 ms. The
        // count of earlier frames is the new frame's sorted position: frames at 0, 1 and 2 with t
        // = 1.5 select index 2.
        Btn(UiStrings.T("Punkt setzen", "Add keyframe"), () => { FinishRecording(); playing = false; double t = cursor.Value;
            if (motion.Frames.Any(f => Math.Abs(f.Time - t) < .001)) return;
            var next = (motion with { }) with { Frames = motion.Frames.Append(view.Pose with { Time = t }).OrderBy(f => f.Time).ToArray() };
            Select(next, motion.Frames.Count(f => f.Time < t)); });
        // Ignored while recording, when only two keyframes remain, or for the first keyframe, so
        // the animation keeps its start frame and at least two frames.
        Btn(UiStrings.T("Punkt löschen", "Delete keyframe"), () => { if (recording || motion.Frames.Length <= 2 || list.SelectedIndex <= 0) return;
            Select(motion with { Frames = motion.Frames.Where((_, i) => i != list.SelectedIndex).ToArray() }); });
        Btn(UiStrings.T("Stillstand trimmen", "Trim idle time"), () => { FinishRecording(); Select(CurrentSettings().TrimIdle()); });
        // Rescales the whole animation through Resize for any value from 0.01 to 604800 s; it is
        // ignored during a recording and while Select fills in the text.
        duration = LiveNumberInput.Create(motion.Duration, .01, 604800, value => { if (!recording && !sync) Select(CurrentSettings().Resize(value)); }, () => { }, null);
        duration.Width = 90; duration.ToolTip = UiStrings.T("Gesamtdauer (s)", "Total duration (s)"); controls.Children.Add(duration);
        // The time field appears only after the first keyframe and stays 1 ms inside its
        // neighbours, so an edit cannot reorder frames. Percent fields are shown ×100 and stored
        // ÷100.
        void LoadSelected()
        {
            fields.Children.Clear(); advancedFields.Children.Clear();
            int index = Math.Max(0, list.SelectedIndex); var point = motion.Frames[index]; cursor.Value = point.Time;
            if (index > 0)
                EditValue("Zeit (s)", "Time (s)", point.Time, motion.Frames[index-1].Time + .001, index+1 < motion.Frames.Length ? motion.Frames[index+1].Time - .001 : 604800, (p,v) => p with { Time = v });
            EditValue("X (%)", "X (%)", point.X * 100, -400, 400, (p,v) => p with { X = v / 100 });
            EditValue("Y (%)", "Y (%)", point.Y * 100, -400, 400, (p,v) => p with { Y = v / 100 });
            EditValue("Drehung (°)", "Rotation (°)", point.Rotation, -3600, 3600, (p,v) => p with { Rotation = v });
            EditValue("Größe X (%)", "Scale X (%)", point.ScaleX * 100, .1, 2000, (p,v) => p with { ScaleX = v / 100 });
            EditValue("Größe Y (%)", "Scale Y (%)", point.ScaleY * 100, .1, 2000, (p,v) => p with { ScaleY = v / 100 });
            EditValue("Deckkraft (%)", "Opacity (%)", point.Opacity * 100, 0, 100, (p,v) => p with { Opacity = v / 100 });
            EditValue("Reveal (%)", "Reveal (%)", point.Reveal * 100, 0, 100, (p,v) => p with { Reveal = v / 100 }, true);
            EditValue("Auflösen (%)", "Dissolve (%)", point.Dissolve * 100, 0, 100, (p,v) => p with { Dissolve = v / 100 }, true);
            EditValue("Helligkeit (%)", "Brightness (%)", point.Brightness * 100, 0, 400, (p,v) => p with { Brightness = v / 100 }, true);
            view.Pose = point; view.InvalidateVisual();
        }
        // Dragging in the preview stops playback and commits the pose just like a field edit.
        view.Edited += point => { StopPlayback(); SavePoint(point); };
        list.SelectionChanged += (_, _) => { if (!sync && !recording) { StopPlayback(); LoadSelected(); } };
        cursor.ValueChanged += (_, _) => { if (!sync && !recording) { StopPlayback(); ShowPose(); } };
        repeat.SelectionChanged += (_, _) => { if (!sync) motion = CurrentSettings(); };
        easing.SelectionChanged += (_, _) => { if (!sync) motion = CurrentSettings(); };
        // Unlike the other settings this has no sync guard, and it needs none because Select never
        // sets the checkbox.
        reverse.Click += (_, _) => motion = CurrentSettings();
        // Ticks about 30 times a second. A playback cycle is duration ÷ speed, doubled for
        // ping-pong: 2 s at 0.5× ping-pong gives 8 s. Once-only playback clamps at the end and
        // stops; the other modes wrap with a modulo.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) =>
        {
            if (recording)
            {
                stamp.Text = UiStrings.T("Aufnahme: ", "Recording: ") + watch.Elapsed.TotalSeconds.ToString("0.00") + " s";
                // Ends the capture at the same 1999-frame limit where SavePoint stops adding
                // frames.
                if (captured.Count >= 1999) FinishRecording();
            }
            else if (playing)
            {
                var cycle = motion.Duration / motion.Speed * (motion.Repeat == MotionRepeat.PingPong ? 2 : 1);
                var elapsed = playbackWatch.Elapsed.TotalSeconds;
                if (motion.Repeat == MotionRepeat.Once && elapsed >= cycle) { elapsed = cycle; playing = false; playbackWatch.Stop(); }
                else if (motion.Repeat != MotionRepeat.Once) elapsed %= cycle;
                view.Pose = motion.At(elapsed); view.InvalidateVisual(); stamp.Text = $"{elapsed:0.000} s · {motion.Speed:0.##}×";
            }
        };
        // Stops the timer on close so its ticks no longer drive the preview after the dialog is
        // gone.
        timer.Start(); dialog.Closed += (_, _) => timer.Stop();
        dialog.Text(UiStrings.T("Eigene Animationen bleiben lokal. Zum Teilen exportieren und freiwillig an share@animations.example senden; eine Aufnahme in die offizielle Bibliothek erfolgt erst nach Prüfung.", "Custom animations stay local. To share, export and optionally email share@animations.example; official library inclusion requires review."));
        // Saves the current settings without closing the dialog, so editing can continue.
        dialog.Button(UiStrings.T("Als eigene Vorlage speichern", "Save as custom preset"), () => { FinishRecording(); savePreset(CurrentSettings()); notice.Text = UiStrings.T("In deiner Animationsbibliothek gespeichert.", "Saved in your animation library."); });
        dialog.InlineActions(
            dialog.Button(UiStrings.T("Animation exportieren …", "Export animation …"), () =>
            {
                FinishRecording();
                // Errors from writing, from access rights or from invalid data are shown in the
                // notice instead of closing the dialog.
                var export = new Microsoft.Win32.SaveFileDialog { Filter = "Animation|*.palkasanimation", FileName = "animation.palkasanimation" };
                if (export.ShowDialog(dialog) == true)
                    try { AnimationFile.Write(export.FileName, CurrentSettings()); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { notice.Text = ex.Message; }
            }),
            dialog.Button(UiStrings.T("Animation importieren …", "Import animation …"), () =>
            {
                var open = new Microsoft.Win32.OpenFileDialog { Filter = "Animation|*.palkasanimation" };
                if (open.ShowDialog(dialog) != true) return;
                // The controls take the file's settings before Select, so later calls to
                // CurrentSettings keep the imported repeat, reverse and easing.
                try { FinishRecording(); var item = AnimationFile.Read(open.FileName); name.Text = item.Name; repeat.SelectedIndex = (int)item.Repeat; reverse.IsChecked = item.Reverse; easing.SelectedItem = item.Easing; Select(item); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { notice.Text = ex.Message; }
            }));
        dialog.FixedActions(
            dialog.Button(UiStrings.T("Übernehmen", "Apply"), () => { FinishRecording(); result = CurrentSettings(); MotionAnimation.Validate(result); dialog.DialogResult = true; }),
            dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close));
        // Validates the initial animation and fills the list, fields and preview before the dialog
        // appears.
        Select(motion);
        dialog.ShowDialog();
        return result;
    }
}
