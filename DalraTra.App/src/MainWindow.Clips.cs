/*
 * Covers track linking, the text style dialog, adding and editing text clips, and relinking
 * offline media. TextOptions builds a StudioDialog whose controls are held by a TextClipEditor and
 * returns the confirmed text, style and duration, or null on cancel. EditText applies that result
 * to an existing clip. AddText writes it to a new text asset file, pastes it at the playhead and
 * records an undo step. RelinkAsync checks a chosen file's hash against the offline source,
 * rewrites every source with that hash, validates the project and restores it along with its own
 * undo and redo history. While the dialog is open, the clip being edited is hidden from Preview
 * through SuppressedClipId, and the restoring flag stays set while AddText pastes.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Unlinks when every chosen non-video track shares the same non-null LinkId; otherwise it
    /// links them, which needs at least two tracks.
    /// </summary>
    private void ToggleSelectedTrackLinks()
    {
        // Video tracks are left out, because their video/audio cues are unlinked through the clip
        // context menu instead.
        var chosen = Timeline.TrackSelection.Where(t => t.Kind != DalraTra.Core.TrackKind.Video).ToArray();
        if (chosen.Length == 0)
        {
            Status = UiStrings.T("Dieser Befehl gilt für am Spurnamen ausgewählte Spuren. Video/Ton-Cues lösen: Rechtsklick → Video und Ton lösen.",
                "This command applies to tracks selected at their names. Unlink video/audio cues: right-click → Unlink video and audio.");
            return;
        }
        // Example: two tracks that both have LinkId X give removing = true. One track with X and
        // one with no link give false, so the command links them instead.
        var removing = chosen[0].LinkId is not null && chosen.All(t => t.LinkId == chosen[0].LinkId);
        // A single track that carries a link can be unlinked on its own, but a single unlinked
        // track has nothing to link to.
        if (!removing && chosen.Length < 2)
        {
            Status = UiStrings.T("Zum Verankern mindestens zwei Spurnamen mit Strg+Klick auswählen.", "Ctrl+click at least two track names to link them.");
            return;
        }
        timeline.ToggleTrackLinks(chosen);
        Status = UiStrings.T(removing
                ? "Spurverankerung gelöst. Das Ankersymbol am Spurnamen ist entfernt."
                : "Spuren verankert. Das Ankersymbol am Spurnamen zeigt die Verbindung.",
            removing ? "Track link removed. The anchor beside the track name is gone." : "Tracks linked. The anchor beside the track name shows the connection.");
    }

    /// <summary>
    /// A null clip means new text. In that case the style starts from defaults and a duration field
    /// is offered; for an existing clip Seconds comes from the editor's result.
    /// </summary>
    private (string Text, DalraTra.Core.CueStyle Style, double Seconds)? TextOptions(DalraTra.Core.TimelineClip? clip)
    {
        var style = clip is not null ? DalraTra.Core.SubtitleAppearance.Read(clip, true) : new DalraTra.Core.CueStyle();
        var dialog = new StudioDialog(this, UiStrings.T("Text gestalten", "Style text"), 740);
        // The editor holds the dialog's controls and keeps the style and the design view in step
        // with them.
        var editor = new TextClipEditor { dialog = dialog, style = style, owner = this, clip = clip };
        var design = editor.design = new TextDesignView
        {
            FrameSource = Preview,
            CueAppearance = style,
            Text = clip is not null ? clip.TextOverride ?? clip.Cue?.Text ?? UiStrings.T("Dein Text", "Your text") : UiStrings.T("Dein Text", "Your text")
        };
        // Keeps the preview from drawing the clip being edited while the dialog is open. The
        // finally block below clears this again, even if the dialog throws.
        Preview.SuppressedClipId = clip?.Id;
        Preview.InvalidateVisual();
        dialog.Body.Children.Add(design);
        dialog.Text(UiStrings.T("Text in der Vorschau ziehen, um ihn zu positionieren.", "Drag the text in the preview to position it."));
        if (clip is not null && DalraTra.Core.SubtitleAppearance.UsesYouTube(clip))
            dialog.Text(UiStrings.T("Änderungen an Gestaltung oder Position werden als freies WebVTT gespeichert. Die ursprünglichen YouTube-Anker lassen sich danach für diesen Cue nicht unverändert exportieren.",
                "Style or position edits are saved as free WebVTT. This cue can no longer export its original YouTube anchors unchanged."));
        // The edit box falls back to an empty string, while the design view above falls back to a
        // placeholder text.
        var content = editor.content = new TextBox
        {
            Text = clip?.TextOverride ?? clip?.Cue?.Text ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 90,
            Margin = new(0, 0, 0, 10),
            ToolTip = UiStrings.T("Text eingeben", "Enter text")
        };
        // Parts returns word or character timings; only a non-empty list triggers the warning
        // about losing progressive reveal.
        if (clip is not null && DalraTra.Core.SubtitleTiming.Parts(clip).Count > 0)
            dialog.Text(UiStrings.T("Diese VTT enthält Wort-/Zeichenzeiten. Gestaltung und Position erhalten sie; wenn du den Text selbst änderst, entfällt die zeitweise Einblendung für diesen Cue.",
                "This VTT contains word/character timing. Styling and position changes preserve it; changing the actual text removes progressive reveal for this cue."));
        dialog.Body.Children.Add(content);
        var currentFont = FontCatalog.EnsureChoice(style);
        var font = editor.font = new ComboBox
        {
            ItemsSource = FontCatalog.ChoicesFor(currentFont),
            SelectedItem = currentFont,
            ToolTip = UiStrings.T("Mitgelieferte, installierte oder eigene Schrift wählen", "Choose included, installed or custom font"),
            Margin = new(0, 4, 0, 4)
        };
        dialog.Body.Children.Add(font);
        dialog.Button(UiStrings.T("Schriften durchsuchen …", "Browse fonts …"), editor.BrowseFonts, null, true);
        // The warning appears only for a named font with no font file that FontCatalog cannot
        // find.
        if (style.FontFile is null && !FontCatalog.Available(style.Font))
            dialog.Text(UiStrings.T("„" + style.Font + "“ ist nicht installiert. Bis du diese Schrift hinzufügst, wird Lato als Ersatz angezeigt.",
                "‘" + style.Font + "’ is not installed. Lato is displayed until you add this font."));
        dialog.Button(UiStrings.T("Eigene Schriftart laden …", "Load custom font …"), editor.LoadFontFile, null, true);
        dialog.Text(UiStrings.T("Mitgeliefert: Lato und PT Serif (SIL OFL). Für eigene Schriftdateien musst du die benötigten Nutzungsrechte selbst sicherstellen.",
            "Included: Lato and PT Serif (SIL OFL). You are responsible for the required usage rights for custom font files."));
        dialog.Button(UiStrings.T("Weitere Informationen zur Verwendung von Schriftarten", "More information about using fonts"), editor.ShowFontInfo, null, true);
        // Size is shown as a percentage of 48. Example: Size 24 gives "50" and Size 60 gives
        // "125", formatted in the current culture.
        var size = editor.size = editor.AddField(UiStrings.T("Schriftgröße (%)", "Font size (%)"), (style.Size / 48 * 100).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));
        var color = editor.color = editor.AddField(UiStrings.T("Textfarbe (#RRGGBB)", "Text colour (#RRGGBB)"), style.Color);
        // Background is stored as #AARRGGBB; the colour field shows RGB only and Opacity
        // is separate. Falls back to transparent when the token is unreadable.
        Color backgroundColour;
        // Example: "#80FF0000" gives A = 128, so the field shows "#FF0000", the checkbox is ticked
        // and the slider starts near 50.2. An unreadable token gives transparent, which leaves the
        // checkbox clear and opacity at 0.
        try { backgroundColour = (Color)ColorConverter.ConvertFromString(style.Background)!; }
        catch { backgroundColour = Colors.Transparent; }
        var background = editor.background = editor.AddField(UiStrings.T("Hintergrundfarbe (#RRGGBB)", "Background colour (#RRGGBB)"),
            $"#{backgroundColour.R:X2}{backgroundColour.G:X2}{backgroundColour.B:X2}");
        // The background checkbox is ticked only when the stored alpha is above zero.
        var bgEnabled = editor.bgEnabled = new CheckBox { Content = UiStrings.T("Texthintergrund verwenden", "Use text background"), IsChecked = backgroundColour.A > 0, Margin = new(0, 10, 0, 5) };
        dialog.Body.Children.Add(bgEnabled);
        // Opacity is the alpha (0..100) combined with the background RGB on save.
        var opacity = editor.opacity = new Slider { Minimum = 0, Maximum = 100, Value = backgroundColour.A / 255.0 * 100, TickFrequency = 1, IsSnapToTickEnabled = true, ToolTip = UiStrings.T("Deckkraft 0–100 %", "Opacity 0–100%") };
        var opacityLabel = editor.opacityLabel = new TextBlock();
        dialog.Body.Children.Add(opacity);
        dialog.Body.Children.Add(opacityLabel);
        editor.AddColorButton(color, "Textfarbe auswählen …", "Choose text colour …", false);
        editor.AddColorButton(background, "Hintergrundfarbe auswählen …", "Choose background colour …", true);
        // Only new text gets a duration field, with a default of 5 seconds. For existing clips the
        // field stays null.
        TextBox? duration = editor.duration = clip is null ? editor.AddField(UiStrings.T("Dauer in Sekunden", "Duration in seconds"), "5") : null;

        var options = editor.options = new WrapPanel { Margin = new(0, 10, 0, 10) };
        var bold = editor.bold = editor.AddOption("Fett", "Bold", style.Bold);
        var italic = editor.italic = editor.AddOption("Kursiv", "Italic", style.Italic);
        var underline = editor.underline = editor.AddOption("Unterstrichen", "Underline", style.Underline);
        dialog.Body.Children.Add(options);
        // Every edit in these four text fields goes to the same ContentChanged handler.
        foreach (var field in new[] { content, size, color, background })
            field.TextChanged += editor.ContentChanged;
        // The background switch and the three font options share one pair of check and uncheck
        // handlers.
        foreach (var box in new[] { bgEnabled, bold, italic, underline })
        {
            box.Checked += editor.OptionChecked;
            box.Unchecked += editor.OptionUnchecked;
        }
        opacity.ValueChanged += editor.OpacityChanged;
        font.SelectionChanged += editor.FontChanged;
        // Text fill has its own page; it is offered for new text and for text clips.
        if (clip is null || clip.Source.Kind == DalraTra.Core.MediaKind.Text)
        {
            dialog.Button(UiStrings.T("Textfüllung · Verlauf, Buchstaben, Shader …", "Text fill · gradient, letters, shader …"), editor.EditFill, null, true);
        }

        // Dragging the text in the preview moves its centre to the dropped position.
        design.PositionChanged += editor.MoveTo;
        // Apply checks the fields, keeps the edited style and closes the dialog with a result.
        var apply = dialog.Button(UiStrings.T("Übernehmen", "Apply"), editor.Confirm, null, true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
        dialog.InlineActions(apply, cancel);
        // Runs once before the dialog is shown, so the controls' starting values go through the
        // editor before any event fires.
        editor.ApplyStyle();
        // The editor's result is returned only when the dialog closes with DialogResult true;
        // closing with Cancel or the window button yields null.
        try { return dialog.ShowDialog() == true ? editor.result : null; }
        finally { Preview.SuppressedClipId = null; Preview.InvalidateVisual(); }
    }

    /// <summary>Font usage and licences are explained on the handbook's text page.</summary>
    private void ShowFontInformation(Window owner) => StudioHelp.Open(owner, "text");

    private void EditText(DalraTra.Core.TimelineClip clip)
    {
        // A cancelled dialog returns null and leaves the clip untouched.
        if (TextOptions(clip) is { } t) timeline.EditText(clip, t.Text, t.Style);
    }

    private void AddText()
    {
        // Does nothing while the window is busy. Playback is paused before the dialog opens.
        if (IsBusy)
            return;
        Preview.Pause();
        if (TextOptions(null) is not { } t)
            return;
        // Refuses text that would end after 604800 seconds (seven days) measured from the
        // timeline's start. Example: a playhead at 604798 with 5 seconds of text gives 604803.
        if (Timeline.Playhead + t.Seconds > 604800)
        {
            StudioDialog.Info(this, "Video Studio", UiStrings.T("Die Dauer ist zu groß.", "Duration is too large."));
            return;
        }
        // Each new text gets its own file under the settings folder. Its name is a GUID in "N"
        // format: 32 hex digits with no dashes.
        var folder = Path.Combine(SettingsDirectory, "TextAssets");
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".txt");
        // The snapshot is taken before anything changes, so Remember can later record the whole
        // insertion as one undo step.
        var before = CaptureProject();
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, t.Text);
            var cue = new DalraTra.Core.TextCue(0, t.Seconds, t.Text);
            var asset = new DalraTra.Core.MediaAsset(path, DalraTra.Core.MediaKind.Text, new FileInfo(path).Length,
                TimeSpan.FromSeconds(t.Seconds), null, null, null, "TEXT", TextDocument: new DalraTra.Core.TextDocument([cue], t.Text));
            // The flag stays set for the paste and the media list updates, and the finally block
            // clears it on every path.
            restoring = true;
            var group = new DalraTra.Core.ClipGroup([new DalraTra.Core.GroupClip(asset, cue, 0, t.Seconds, 0, 0, DalraTra.Core.TrackKind.Subtitle, t.Text, t.Style)]);
            // Takes the first subtitle track. When there is none, FindIndex returns -1 and the
            // paste creates new tracks instead.
            var target = timeline.Tracks.ToList().FindIndex(track => track.Kind == DalraTra.Core.TrackKind.Subtitle);
            var created = timeline.Paste(group, Timeline.Playhead, target, target < 0 ? DalraTra.Core.PasteMode.NewTracks : DalraTra.Core.PasteMode.Unchanged);
            MediaItems.Add(new MediaItem(asset));
            Remember(before);
            Timeline.SelectClips(created);
            SelectedItem = MediaItems.Last();
            // The library is created on first use, then seeded with the new asset.
            library ??= new DalraTra.Core.MediaLibrary(new());
            library.Seed([asset]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowProjectError(exception);
        }
        catch (InvalidOperationException exception)
        {
            // A text over another one is refused before the timeline changes; its file goes too.
            File.Delete(path);
            ShowProjectError(exception);
        }
        finally
        {
            restoring = false;
            Notify(nameof(Counts));
        }
    }

    private async Task RelinkAsync(DalraTra.Core.MediaAsset source)
    {
        // Relinking is refused while a capture is armed.
        if (armedCapture is not null)
        {
            Status = UiStrings.T("Quelldateien nach Ende der Aufnahme zuordnen.", "Relink media after ending the recording session.");
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = UiStrings.T("Originaldatei zuordnen", "Relink original file"), CheckFileExists = true };
        // Cancelling the file picker leaves the project and the busy state as they were.
        if (dialog.ShowDialog(this) != true)
            return;
        SetProjectBusy(true);
        try
        {
            var hash = await DalraTra.Core.ProjectStorage.HashAsync(dialog.FileName);
            // A source without a stored hash is always refused, because the match cannot be
            // proven. Hashes are compared ignoring case.
            if (source.ContentHash is null || !hash.Equals(source.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                StudioDialog.Info(this, "Video Studio", UiStrings.T("Diese Datei konnte nicht als identische Originaldatei bestätigt werden. Die vorhandenen Cues bleiben unverändert.",
                    "This file could not be verified as the identical original. Existing cues remain unchanged."));
                return;
            }
            // Every source with the same hash is pointed at the chosen file and marked online, not
            // just the one that was clicked.
            var candidateProject = DalraTra.Core.ProjectStorage.MapSources(CaptureSession(), s =>
                s.ContentHash == source.ContentHash ? s with { FilePath = dialog.FileName, IsOffline = false } : s);
            // Checked before the session is replaced: two identical sources would now share one path.
            DalraTra.Core.ProjectStorage.Validate(candidateProject);
            RestoreProject(candidateProject);
            // The undo and redo stacks are replaced with the candidate's stored history, so they
            // match the restored session rather than the old one.
            undo.Clear();
            redo.Clear();
            undo.AddRange(candidateProject.History?.Undo ?? []);
            redo.AddRange(candidateProject.History?.Redo ?? []);
            NotifyHistory();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowProjectError(exception);
        }
        finally
        {
            // Also runs after the early return for an unverified file, so the busy state is always
            // cleared.
            SetProjectBusy(false);
        }
    }
}
