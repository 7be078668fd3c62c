/*
 * Builds the personal-history asset page: it reads the personal preset library, filters it by a
 * search box and lists each preset with buttons to apply, save as a file or delete it, plus
 * export, import and clear commands. Applying a preset places or restyles timeline clips at the
 * preview position on the target track, depending on the preset kind. The same partial class hosts
 * the playback-speed dialog, which asks before later cues are pushed back, and two dialogs for the
 * preview frame cache: one preloads frames around the playhead with cancellable progress, the
 * other deletes cached preview copies. The remaining members are small state properties: the
 * localized project name with undo recording, the unsaved-content check, preference saving and the
 * settings folder.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Packaging;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Gives the localized category label used both as the search category and in row tooltips; any
    /// kind without its own case gets the "Visual appearance" label.
    /// </summary>
    static string PresetCategory(PresetKind kind) => kind switch
    {
        PresetKind.Text => UiStrings.T("Texte", "Text"),
        PresetKind.VideoEffect => UiStrings.T("Videoeffekte", "Video effects"),
        PresetKind.AudioEffect => UiStrings.T("Audioeffekte", "Audio effects"),
        PresetKind.Animation => UiStrings.T("Eigene Animationen", "Custom animations"),
        PresetKind.Graphic => UiStrings.T("Grafiken", "Graphics"),
        _ => UiStrings.T("Bildgestaltung", "Visual appearance")
    };

    /// <summary>
    /// Replaces the asset page with a freshly built view on every call. StoreHistory runs on the
    /// current selection before the library is first read for the list.
    /// </summary>
    void ShowPersonalHistory()
    {
        StoreHistory(Timeline.Selection);
        DockPanel root = new() { Margin = new(10) };
        assetPage.Content = root;
        StackPanel top = new(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiStrings.T("Historie · eigene Vorlagen", "History · personal presets"), FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) });
        top.Children.Add(new TextBlock { Text = UiStrings.T("Beim Verlassen einer Cue-Auswahl wird die letzte Gestaltung lokal gespeichert. Projekte und Zeitmarken bleiben getrennt. Regelmäßig sichern.", "The final design is saved locally when leaving a cue selection. Projects and timings stay separate. Back up regularly."), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new(0, 0, 0, 8) });
        TextBox query = new() { ToolTip = UiStrings.T("Name, Kategorie oder Stichwort suchen", "Search name, category or tag"), Margin = new(0, 0, 0, 8) };
        top.Children.Add(query);
        WrapPanel commands = new(); top.Children.Add(commands);
        StackPanel list = new(); root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Rebuilds every row from ReadPersonalLibrary on each call, so the list is re-read after
        // each search keystroke, delete, import and clear. Matching uses the trimmed search text
        // against the name, text and tags joined by spaces, with the category passed separately
        // and an empty second argument.
        void refresh()
        {
            list.Children.Clear();
            string term = query.Text.Trim();
            foreach (StudioPreset preset in ReadPersonalLibrary().Where(preset => ShortcutHelp.Matches(term, "", preset.Name + " " + preset.Text + " " + string.Join(' ', preset.Tags), PresetCategory(preset.Kind))))
            {
                Border row = new() { Style = (Style)FindResource("AppRowBorder"), Margin = new(0, 3, 0, 3) };
                DockPanel content = new(); row.Child = content;
                // The preview position and target track are read when the button is clicked, not
                // when the row is built. StoreHistory then runs on the selection the preset
                // produced. The label shows the save time in local time, short general format.
                Button use = Button(preset.Name + " · " + preset.SavedAt.ToLocalTime().ToString("g"), () => { ApplyPersonalPreset(preset, Preview.Position, Timeline.TargetTrack); StoreHistory(Timeline.Selection); });
                use.ToolTip = PresetCategory(preset.Kind) + " · " + string.Join(", ", preset.Tags);
                content.Children.Add(use);
                Button save = Button(UiStrings.T("Speichern", "Save"), () =>
                {
                    SaveFileDialog dialog = new() { Filter = UiStrings.T("Vorlage|*.pvspreset", "Preset|*.pvspreset"), FileName = preset.Name + ".pvspreset" };
                    // A preset file is a library file holding this one preset; the file the user
                    // chose to replace is removed first, so nothing else is merged into it.
                    if (dialog.ShowDialog() == true) { File.Delete(dialog.FileName); new PersonalLibrary(dialog.FileName).Put(preset); }
                });
                DockPanel.SetDock(save, Dock.Right); content.Children.Add(save);
                // Deletion only happens when Delete is chosen; Cancel or closing the dialog leaves
                // the preset in place.
                Button remove = Button("×", () =>
                {
                    if (ChoiceDialog(UiStrings.T("Aus der Historie löschen?", "Delete from history?"), preset.Name, (UiStrings.T("Löschen", "Delete"), () =>
                    {
                        // The removal is written to the library file at once, so the history
                        // survives a crash without a separate save step.
                        personalLibrary.Delete(preset.Id);
                        refresh();
                    })))
                        return;
                });
                DockPanel.SetDock(remove, Dock.Right); content.Children.Add(remove);
                list.Children.Add(row);
            }
        }
        // Adds a button to the command bar, wrapped by the same exception guard as the row
        // buttons.
        Action<string, Action> command = (label, action) => commands.Children.Add(Button(label, action));
        command(UiStrings.T("Exportieren", "Export"), () =>
        {
            // Only the file the user picks in the dialog receives the export; the default name is
            // just a suggestion.
            SaveFileDialog dialog = new() { Filter = UiStrings.T("Personal Preset-Paket|*.pvsources", "Personal preset pack|*.pvsources"), FileName = "albenia-personal-presets.pvsources" };
            if (dialog.ShowDialog() == true)
            {
                personalLibrary.Export(dialog.FileName);
                StudioDialog.Info(this, Title, UiStrings.T("Personal Preset-Paket exportiert.", "Personal preset pack exported."));
            }
        });
        command(UiStrings.T("Importieren", "Import"), () =>
        {
            OpenFileDialog dialog = new() { Filter = UiStrings.T("Personal Preset-Paket|*.pvsources|Vorlage|*.pvspreset", "Personal preset pack|*.pvsources|Preset|*.pvspreset") };
            if (dialog.ShowDialog() != true) return;
            // Packs and single presets share the library format. Presets whose content is already
            // in the history are skipped, so importing the same file twice adds nothing.
            personalLibrary.Import(dialog.FileName);
            refresh();
        });
        // Both the clear and the list refresh run only when Delete is chosen in the confirmation.
        command(UiStrings.T("Leeren …", "Clear …"), () =>
        {
            if (ChoiceDialog(UiStrings.T("Persönliche Historie leeren?", "Clear personal history?"), UiStrings.T("Die Liste wird hier und in den Einstellungen gelöscht.", "The list is cleared here and in Settings."), (UiStrings.T("Löschen", "Delete"), () => { personalLibrary.Clear(); refresh(); })))
                return;
        });
        // The handler is attached before the first refresh, so typing re-filters from then on and
        // the initial call fills the list once.
        query.TextChanged += (_, _) => refresh();
        refresh();

        // Every button is guarded like the history view's file actions, so a refused preset or a
        // bad pack is shown instead of escaping the click handler.
        Button Button(string label, Action action)
        {
            // Each button built here carries its own click handler; the label is plain text
            // content.
            Button button = new() { Content = label, FontSize = 11, Margin = new(2), Padding = new(5) };
            button.Click += (_, _) =>
            {
                // Only the listed exception types are caught and passed to ShowProjectError; any
                // other exception still leaves the click handler.
                try { action(); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or InvalidDataException) { ShowProjectError(error); }
            };
            return button;
        }

        // Offers the given choices plus Cancel and runs the chosen one; true when a choice ran.
        bool ChoiceDialog(string title, string message, params (string Label, Action Run)[] choices)
        {
            // Cancel is appended after the given labels, so an index equal to choices.Length means
            // Cancel and a negative index means the dialog was dismissed. With one choice, 0 runs
            // it and 1 returns false.
            int chosen = StudioDialog.Choose(this, title, message, [.. choices.Select(choice => choice.Label), UiStrings.T("Abbrechen", "Cancel")]);
            if (chosen < 0 || chosen >= choices.Length) return false;
            choices[chosen].Run();
            return true;
        }
    }

    /// <summary>
    /// Validate runs before any timeline change, so a rejected preset leaves the project untouched.
    /// Each branch ends by selecting the clips it created or changed.
    /// </summary>
    void ApplyPersonalPreset(StudioPreset preset, double time, TimelineTrack? target)
    {
        PersonalLibrary.Validate(preset);
        switch (preset.Kind)
        {
            case PresetKind.Text:
                MediaAsset title = new("title://" + Guid.NewGuid().ToString("N"), MediaKind.Title, 0, Duration: TimeSpan.FromSeconds(preset.Duration ?? 5), TextDocument: new TextDocument([new(0, preset.Duration ?? 5, preset.Text)], "albenia-history"));
                TimelineClip clip = timeline.AddOnOwnTrack(title);
                // The time offset makes the clip start at the requested time. The row offset moves
                // it onto the target only for a text track: target index 3 and new clip row 5 give
                // −2; any other target keeps the clip on its own new track.
                timeline.MoveGroup([clip], time - clip.Start, target?.Kind == TrackKind.Text ? timeline.Tracks.ToList().IndexOf(target) - timeline.RowOf(clip) : 0);
                timeline.EditText(clip, preset.Text, preset.Style);
                if (preset.Appearance is { } textAppearance) timeline.SetAppearance([clip], _ => textAppearance);
                Timeline.SelectClips([clip]);
                break;
            case PresetKind.Graphic:
                // With no target or a non-graphic one, a new graphic track is created to hold the
                // generated clip.
                if (target?.Kind != TrackKind.Graphic) target = timeline.AddGraphicTrack();
                Timeline.SelectClips([timeline.AddGenerated(target!, time, preset.Duration ?? 5, preset.Appearance, preset.Text)]);
                break;
            case PresetKind.VideoEffect:
            case PresetKind.Animation:
                // An effect track is resolved to its parent track, so the new layer is added
                // beside it instead of nested; First throws if no track has that id.
                if (target?.Kind == TrackKind.Effect) target = timeline.Tracks.First(t => t.Id == target.ParentId);
                if (target is null || target.Kind is TrackKind.Audio or TrackKind.Subtitle) throw new InvalidOperationException(UiStrings.T("Eine Video-, Text- oder Grafikspur auswählen.", "Select a video, text or graphic track."));
                // Animation presets build fixed effect settings that carry the preset's motion,
                // looping when its repeat mode is Loop; video-effect presets reuse the effect
                // stored in their appearance.
                EffectSettings effect = preset.Kind == PresetKind.Animation
                    ? new(EffectKind.Animation, 1, 0, 1.2, 0, EffectEasing.Smooth, 1, 1.3, 0.5, 0.5, 0.7, 0.4, 8, 0.25, 0, false, false, 24, 1, "#000000", null, preset.Motion.Repeat == MotionRepeat.Loop, 0, "#FFFFFF", preset.Motion)
                    : preset.Appearance.Effect;
                TimelineTrack layer = timeline.AddEffectTrack(target);
                // Length: with a motion, its duration divided by its speed (3 s at speed 1.5 gives
                // 2 s); otherwise the preset duration, or the larger of 2 s and fade-in plus
                // fade-out (0.5 + 0.5 gives 2 s).
                Timeline.SelectClips([timeline.AddGenerated(layer, time, preset.Motion is { } m ? m.Duration / m.Speed : preset.Duration ?? Math.Max(2, effect.FadeIn + effect.FadeOut), new(1, 1, 0, 0, 1, 1, 0, 0, 0, 0, 0, effect))]);
                break;
            default:
                // Appearance and audio presets change existing clips: first the selected clips on
                // the target row, with clips whose row is negative left out.
                TimelineClip[] selected = Timeline.Selection
                    .Where(c => timeline.RowOf(c) >= 0 && timeline.Tracks[timeline.RowOf(c)] == target).ToArray();
                // Without such a selection, the clips under the time on the target are used, start
                // inclusive and end exclusive, so a clip ending exactly at the time is not hit.
                if (selected.Length == 0 && target is not null)
                    selected = target.Clips.Where(c => c.Start <= time && time < c.End).ToArray();
                // Audio-effect presets keep only clips that have audio; the others keep only video
                // and image clips.
                selected = selected.Where(c => preset.Kind == PresetKind.AudioEffect
                    ? ProjectTimeline.HasAudio(c)
                    : c.Source.Kind is MediaKind.Video or MediaKind.Image).ToArray();
                if (selected.Length == 0) throw new InvalidOperationException(UiStrings.T("Passende Audio- oder Bild-/Video-Cues auf der Zielspur auswählen.", "Select compatible audio or image/video cues on the target track."));
                // Visual presets replace the appearance but keep each clip's own playback
                // settings. Audio presets keep the clip's appearance (or the default) and swap in
                // the preset's audio with the clip's own rate and reverse flag, so speed and
                // direction stay as they were.
                timeline.SetAppearance(selected, c => preset.Kind != PresetKind.AudioEffect
                    ? preset.Appearance with { Playback = c.Appearance?.Playback }
                    : (c.Appearance ?? AppearanceRules.Default) with { Playback = preset.Audio with { Rate = c.PlaybackRate, Reverse = c.IsReversed } });
                Timeline.SelectClips(selected);
                break;
        }
    }

    /// <summary>
    /// Returns false when the user declines to move later cues, which keeps the speed dialog open.
    /// Only choice 0 (Move) goes on; when no cues shift, no question is asked. The message shows
    /// the count and the largest shift.
    /// </summary>
    bool ApplyPlaybackRate(TimelineClip clip, double rate, Window owner)
    {
        var selected = CompatibleSelection(clip);
        var shifts = timeline.PlaybackRateShifts(selected, rate);
        if (shifts.Count > 0 && StudioDialog.Choose(owner, UiStrings.T("Platz für langsamere Wiedergabe", "Make room for slower playback"), UiStrings.T($"{shifts.Count} nachfolgende Cues werden um bis zu {shifts.Values.Max():0.###} s nach hinten verschoben. Fortfahren?", $"Move {shifts.Count} following cues later by up to {shifts.Values.Max():0.###} s?"), UiStrings.T("Verschieben", "Move"), UiStrings.T("Abbrechen", "Cancel")) != 0)
            return false;
        // The ripple has been confirmed above, or no cue needs to move.
        timeline.SetPlaybackRate(selected, rate, rippleConfirmed: true);
        return true;
    }

    /// <summary>
    /// The combo box only fills the percent field; the field's text is what Apply reads and checks.
    /// </summary>
    void ChoosePlaybackRate(TimelineClip clip)
    {
        StudioDialog dialog = new(this, UiStrings.T("Wiedergabegeschwindigkeit", "Playback speed"), 600);
        dialog.Text(UiStrings.T("Nur Video und Audio. Verankerter Ton folgt mit; beim Beschleunigen bleibt die entstehende Lücke bestehen.", "Video and audio only. Linked audio follows; speeding up leaves the resulting gap in place."));
        ComboBox presets = new()
        {
            ItemsSource = new double[] { .25, .33, .5, .66, .75, 1, 2, 3, 4 }.Select(v => new KeyValuePair<double, string>(v, v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + "×")).ToArray(),
            DisplayMemberPath = nameof(KeyValuePair<double, string>.Value), SelectedValuePath = nameof(KeyValuePair<double, string>.Key), SelectedValue = clip.PlaybackRate
        };
        dialog.Body.Children.Add(presets);
        TextBox value = new() { Text = (clip.PlaybackRate * 100).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture), Margin = new(0, 10, 0, 10), ToolTip = "25–400 %" };
        dialog.Body.Children.Add(value);
        // Choosing a preset such as 0.75 writes "75" into the field in the current culture's
        // format.
        presets.SelectionChanged += (_, _) => { if (presets.SelectedValue is double v) value.Text = (v * 100).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); };
        dialog.Button(UiStrings.T("Übernehmen", "Apply"), () =>
        {
            // Commas become dots before an invariant-culture parse, so "75,5" reads as 75.5 and
            // becomes rate 0.755. Values that are not finite or lie outside 25–400 get the hint
            // message instead.
            if (double.TryParse(value.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double percent) && double.IsFinite(percent) && percent is >= 25 and <= 400)
            {
                // The dialog closes only when the rate was applied; an InvalidDataException is
                // shown inside the dialog, which stays open.
                try { if (ApplyPlaybackRate(clip, percent / 100, dialog)) dialog.Close(); }
                catch (InvalidDataException ex) { StudioDialog.Info(dialog, "Video Studio", ex.Message); }
            }
            else StudioDialog.Info(dialog, "Video Studio", UiStrings.T("Bitte 25 bis 400 Prozent eingeben.", "Enter 25 to 400 percent."));
        });
        dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close);
        dialog.ShowDialog();
    }

    void PreloadFrames_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while the preview cannot be changed.
        if (!CanChangePreview) return;
        StudioDialog dialog = new(this, UiStrings.T("Vorschaupuffer", "Preview buffer"), 680);
        dialog.Text(UiStrings.T("Beim Navigieren werden Nachbarbilder automatisch vorausgeladen. Für große Sprünge wird direkt am Ziel angesetzt. Optional kannst du hier bis zu 5 Sekunden vor und nach dem Zeitkopf vorbereiten. Schneiden und Verschieben verwenden dieselben Quellbilder weiter.", "Navigation automatically preloads nearby frames. Large jumps seek directly to the destination. Optionally prepare up to 5 seconds before and after the playhead here. Cuts and moves reuse the same source frames."));
        dialog.Text(UiStrings.T("Der Bildpuffer nutzt höchstens 1 GiB RAM; mindestens 20 % des gesamten RAM werden als Reserve eingeplant. Bei Speicherdruck werden ältere Bilder freigegeben. Kein vollständiges Vorladen des Projekts, keine zusätzlichen Cache-Dateien. Originale und Exportqualität bleiben unverändert. Beim Exportstart wird der Puffer geleert.", "The frame buffer uses at most 1 GiB of RAM, reserving at least 20% of total RAM. Older frames are released under memory pressure. No whole-project preload or additional cache files. Originals and export quality stay unchanged. Export start clears the buffer."));
        TextBlock text = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 75 };
        dialog.Body.Children.Add(text);
        ProgressBar bar = new()
        {
            Height = 8,
            Minimum = 0,
            Maximum = 100,
            Margin = new(0, 12, 0, 12),
            ToolTip = UiStrings.T("Belegung des Bildspeichers", "Frame memory usage")
        };
        dialog.Body.Children.Add(bar);
        (long cachedBytes, long ramLimit, int cachedFrames) = Preview.FrameCacheUsage;
        text.Text = UiStrings.T("Bisher geladen: ", "Currently cached: ") + FormatSize(cachedBytes) + $" · {cachedFrames:N0}" + UiStrings.T(" Bilder", " frames");
        dialog.Text(UiStrings.T("Gepufferte Bereiche · Projektzeiten · aktuelle Vorschauauflösung", "Buffered ranges · project times · current preview resolution"));
        TextBlock ranges = new() { TextWrapping = TextWrapping.Wrap, Text = Preview.FrameCacheCoverage() };
        dialog.Body.Children.Add(new ScrollViewer { Content = ranges, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The token source is replaced for each preload run; the finally block disposes whichever
        // one is current when the dialog closes.
        CancellationTokenSource cancel = new();
        try
        {
            bool running = false;
            // Start and clear get empty actions here and their handlers are attached below,
            // because those handlers refer to all three buttons.
            Button start = dialog.Button(UiStrings.T("Um den Zeitkopf vorladen", "Preload around playhead"), () => { });
            Button clear = dialog.Button(UiStrings.T("Bildpuffer leeren", "Clear frame buffer"), () => { });
            Button stop = dialog.Button(UiStrings.T("Schließen", "Close"), () => { cancel.Cancel(); dialog.Close(); });
            foreach (Button button in new[] { start, clear, stop }) SetWrappedContent(button, (string)button.Content);
            clear.Click += (_, _) =>
            {
                Preview.ClearFrameCache();
                bar.Value = 0;
                long after = Preview.FrameCacheUsage.Item1;
                text.Text = UiStrings.T("Gespeicherter Bildpuffer: ", "Saved frame buffer: ") + FormatSize(after);
            };
            start.Click += async (_, _) =>
            {
                // While a preload is running, the start button acts as Stop and only cancels.
                if (running) { cancel.Cancel(); return; }
                // A cancelled source cannot be reused, so each run gets a new one. Clear and Close
                // are disabled so the cache and dialog stay as they are during the run.
                cancel.Dispose(); cancel = new(); running = true;
                foreach (Button button in new[] { clear, stop }) button.IsEnabled = false;
                start.Content = UiStrings.T("Anhalten", "Stop");
                // Progress reports update the bar, the text and the covered ranges on the thread
                // that created the Progress object.
                IProgress<(double, string)> progress = new Progress<(double, string)>(p => { bar.Value = p.Item1; text.Text = p.Item2; ranges.Text = Preview.FrameCacheCoverage(); });
                // Preloads from 5 seconds before to 5 seconds after the playhead. Cancellation and
                // failures end up as status text, and the finally block always re-enables the
                // buttons and relabels start.
                try { await Preview.PreloadRegionAsync(-5, 5, cancel.Token, progress); }
                catch (OperationCanceledException) { text.Text = UiStrings.T("Vorladen angehalten.", "Preloading stopped."); }
                catch (Exception ex) { text.Text = UiStrings.T("Vorladen nicht möglich: ", "Preloading failed: ") + ex.Message; }
                finally { running = false; foreach (Button button in new[] { clear, stop }) button.IsEnabled = true; start.Content = UiStrings.T("Erneut ab Zeitkopf vorladen", "Preload again around playhead"); }
            };
            dialog.InlineActions(start, clear, stop);
            // Closing while a preload runs needs confirmation: result 1 cancels the preload and
            // lets the window close, and any other result keeps the window open.
            dialog.Closing += (_, just) => { if (running) { if (StudioDialog.Confirm(dialog, "Video Studio", UiStrings.T("Vorladevorgang abbrechen?", "Cancel preload?"), UiStrings.T("Zurück zum Bildpuffer", "Back to preview buffer"), UiStrings.T("Vorladen abbrechen", "Cancel preload")) != 1) { just.Cancel = true; return; } cancel.Cancel(); } };
            dialog.ShowDialog();
        }
        finally { cancel?.Dispose(); }
    }
    void PreviewCache_Click(object sender, RoutedEventArgs e) => ShowPreviewCache();
    /// <summary>
    /// Refuses while busy and while a live capture is armed, reporting the capture case in the
    /// status line.
    /// </summary>
    void ShowTemporaryFiles(Window? owner = null)
    {
        if (IsBusy) return;
        if (armedCapture is not null) { Status = UiStrings.T("Vorschaukopien nach Ende der Live-Capture-Session löschen.", "Delete preview copies after ending the live capture session."); return; }
        StudioDialog dialog = new(owner ?? this, UiStrings.T("Temporäre Studio-Dateien", "Temporary studio files"), 600);
        dialog.Text(UiStrings.T("Bereits angezeigte Aufnahmebilder werden für Wiedergabe und Zeitsprünge gemeinsam zwischengespeichert. Schneiden und Verschieben ändern ihre Zuordnung auf der Timeline; unveränderte Quelldaten bleiben verwendbar. Der Bildspeicher ist begrenzt und passt sich dem verfügbaren Arbeitsspeicher an. Tonänderungen lassen unveränderte Videoplayer bestehen. Gespeicherte Vorschaukopien gehören nicht zum Projektpaket. Originalmedien, Projekte und Exporte bleiben beim Löschen der Vorschaukopien erhalten.", "Displayed capture frames share a cache for playback and seeking. Cutting and moving remap them on the timeline; unchanged source data stays reusable. The frame cache is bounded and adapts to available system memory. Audio edits preserve unchanged video players. Saved preview copies are not part of project packages. Clearing preview copies retains original media, projects and exports."));
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        dialog.Body.Children.Add(status);
        // Shows the current cache size each time it is called: on open and after a clear finishes.
        Action refresh = () => status.Text = UiStrings.T("Gespeicherte Vorschaukopien: ", "Saved preview copies: ") + FormatSize(Preview.FrameCacheUsage.Item1) + Environment.NewLine + UiStrings.T("Löschen beginnt mit dem neuesten Bild und räumt aus Wiedergabe/Suchen wieder frei.", "Clearing starts with the newest frame and releases files as playback and seeking let go.");
        refresh();
        bool clearing = false;
        Button remove = dialog.Button(UiStrings.T("Vorschaukopien löschen", "Delete preview copies"), () => { });
        remove.Click += async (_, _) =>
        {
            // Repeated clicks during a clear and clicks with an empty cache are ignored.
            if (clearing || Preview.FrameCacheUsage.Item1 == 0) return;
            if (StudioDialog.Choose(dialog, UiStrings.T("Vorschaukopien jetzt löschen?", "Delete preview copies now?"), UiStrings.T("Quellaufnahmen und Projektdateien bleiben unverändert. Wiedergabe oder Zeitsprung beginnt danach erneut aus den Originalaufnahmen.", "Source recordings and project files stay unchanged. Playback or seeking will rebuild the copies from original captures afterward."), UiStrings.T("Löschen", "Delete"), UiStrings.T("Abbrechen", "Cancel")) != 0) return;
            clearing = true; remove.IsEnabled = false; status.Text = UiStrings.T("Vorschaukopien werden gelöscht …", "Deleting preview copies …");
            // The button is re-enabled and the size shown again only after the asynchronous clear
            // completes.
            await Preview.ClearFrameCacheAsync(); clearing = false; remove.IsEnabled = true; refresh();
        };
        Button legacyBackups = dialog.Button(UiStrings.T("Alte Sicherungen …", "Old backups …"), () => ShowRecoveryCleanup(dialog));
        Button close = dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close);
        dialog.InlineActions(remove, legacyBackups, close);
        // While deleting, closing asks first; only result 1 lets the window close.
        dialog.Closing += (_, just) => { if (clearing && StudioDialog.Confirm(dialog, "Video Studio", UiStrings.T("Löschvorgang abbrechen?", "Cancel deletion?"), UiStrings.T("Fenster offen lassen", "Keep window open"), UiStrings.T("Löschen abbrechen", "Cancel deletion")) != 1) just.Cancel = true; };
        dialog.ShowDialog();
    }

    /// <summary>
    /// The stored default German name is shown in the current UI language; any other name is shown
    /// as stored.
    /// </summary>
    public string ProjectName
    {
        get => projectName == "Unbenanntes Projekt" ? UiStrings.T(projectName, "Untitled project") : projectName;
        set
        {
            // Ignored while busy, for blank input, or when the value equals the displayed name.
            // The current project is captured for undo before the trimmed name replaces it.
            if (!IsBusy && !string.IsNullOrWhiteSpace(value) && value != ProjectName)
            {
                Remember(CaptureProject());
                projectName = value.Trim();
                Notify(nameof(ProjectName));
                NotifyHistory();
            }
        }
    }

    /// <summary>
    /// An empty project never counts as unsaved; otherwise the signature of the current project is
    /// compared with the one recorded at the last save.
    /// </summary>
    bool HasUnsavedContent => !EmptyProject && ProjectContent.Signature(CaptureProject()) != savedSignature;

    void SavePreferences()
    {
        // A failed save is reported in the status line instead of being thrown.
        try { preferences.Save(Path.Combine(SettingsDirectory, "preferences.json")); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Status = UiStrings.T("Einstellungen konnten nicht gespeichert werden: ", "Could not save preferences: ") + error.Message; }
    }

    /// <summary>
    /// Returns the path only when it names an existing directory, otherwise null.
    /// </summary>
    static string? ExistingFolder(string? path) => path is not null && Directory.Exists(path) ? path : null;

    /// <summary>
    /// An import is in progress exactly while its cancellation source exists.
    /// </summary>
    public bool IsImporting => importCancellation is not null;

    /// <summary>
    /// The per-user local application data folder, in a "DalraTra" subfolder.
    /// </summary>
    static string SettingsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraTra");

    /// <summary>
    /// Undo is unavailable while a capture is armed, while busy, or when the undo stack is empty.
    /// </summary>
    public bool CanUndo => armedCapture is null && !IsBusy && undo.Count > 0;
}
