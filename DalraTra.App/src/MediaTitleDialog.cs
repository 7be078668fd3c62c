/*
 * Shows a non-modal dialog where the user picks an application window whose media title is
 * recorded as text, and returns a task that completes when the dialog closes. Local functions
 * share the dialog's state: Refresh fills the window list, Draft builds a capture input from the
 * current controls and style, and Probe reads and displays the title that input would yield.
 * Selection changes, the artist checkbox and the re-check button all call Probe, and a request
 * counter discards results from older reads. The accept button validates the draft and its audio
 * choice against the existing sources before closing, and the Closed handler cancels pending reads
 * and completes the task.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal static class MediaTitleDialog
{
    /// <summary>
    /// Used when the previous input carries no title style; the text colour is white and the
    /// background colour has zero alpha.
    /// </summary>
    internal static readonly CueStyle DefaultStyle = new("Segoe UI", 32, "#FFFFFF", "#00000000", false, false, false, 3, 5, "left", "start", "start", 94, null, false, "#000000", 0, 0, null, null, null);
    internal static Task<CaptureSourceSelection?> PickAsync(Window owner, CaptureInput? previous,
        IEnumerable<CaptureInput>? sources = null)
    {
        var dialog = new StudioDialog(owner, UiStrings.T("Medientitel als Text", "Media title as text"), 650);
        var done = new TaskCompletionSource<CaptureSourceSelection?>();
        CaptureSourceSelection? selectedCapture = null;
        // Records are replaced with `with` on each edit, so Draft always reads the latest style
        // captured by these closures.
        var style = previous?.TitleStyle ?? DefaultStyle;
        var windows = new ComboBox { DisplayMemberPath = nameof(CaptureWindow.Title), Margin = new(0, 6, 0, 12) };
        var artist = new CheckBox { Content = UiStrings.T("Interpret anzeigen, falls verfügbar", "Include artist when available"), IsChecked = previous?.IncludeTitleArtist ?? true, Margin = new(0, 0, 0, 12) };
        var sample = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new(0, 0, 0, 6) };
        var origin = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
        var lifetime = new CancellationTokenSource();
        var reader = new MediaTitleReader();
        // Each probe takes a new number; a read that finishes after a newer one started is
        // ignored.
        int request = 0;
        // Snapshot of the other capture sources, used later for audio conflict checks.
        CaptureInput[] existing = sources is null ? [] : [.. sources];
        var audioChoice = new CaptureAudioChoice(CaptureInputKind.Window, existing, previous?.IncludeApplicationAudio);
        async Task Probe()
        {
            // The audio option is kept in step with the window currently selected before any title
            // is read.
            audioChoice.SetContext(windows.SelectedItem as CaptureWindow, null, windows.ItemsSource as CaptureWindow[] ?? []);
            int current = ++request;
            origin.Text = ""; var candidate = Draft();
            if (candidate is null) { sample.Text = ""; return; }
            sample.Text = UiStrings.T("Titel wird gelesen …", "Reading title …");
            try
            {
                var value = await reader.ReadAsync(candidate, lifetime.Token);
                // For example, two quick selection changes set request to 2, so the read that
                // started with number 1 leaves the text alone when it finishes.
                if (current != request || lifetime.IsCancellationRequested) return;
                sample.Text = value.Text;
                origin.Text = value.FromMedia
                    ? UiStrings.T("Quelle: Medienangaben der Anwendung. Ohne gemeldeten Interpreten erscheint nur der Titel.",
                        "Source: the application's media information. If no artist is provided, only the title appears.")
                    : UiStrings.T("Quelle: Fenstertitel als Ersatz; keine eindeutigen Medienangaben verfügbar.",
                        "Source: window title as fallback; no unambiguous media information available.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Errors are shown in the sample text only if this read is still the latest one
                // and the dialog is still open.
                if (current == request && !lifetime.IsCancellationRequested) sample.Text = ex.Message;
            }
        }
        void Refresh()
        {
            var items = CaptureDesktop.Windows(false, true);
            windows.ItemsSource = items;
            // The previously used window is reselected by handle when it still exists, otherwise
            // the first one; changing the selection triggers a new probe through the
            // SelectionChanged handler.
            windows.SelectedItem = items.FirstOrDefault(w => w.Handle == previous?.Screen?.WindowHandle) ?? items.FirstOrDefault();
        }
        CaptureInput? Draft()
        {
            if (windows.SelectedItem is not CaptureWindow window) return null;
            // Reusing the previous Id keeps the source's identity when it is edited; the label is
            // cut to at most 480 characters of the window title.
            return new(previous?.Id ?? Guid.NewGuid(), CaptureInputKind.MediaTitle,
                UiStrings.T("Titel · ", "Title · ") + window.Title[..Math.Min(480, window.Title.Length)],
                "window:" + window.Handle,
                window.Options(30, false), null, null,
                [new(window.Handle, window.ProcessId)], null, null, null, previous?.Layout, style, artist.IsChecked == true,
                window.ExecutablePath, audioChoice.Mode.SelectedValue is CaptureAudioChoiceMode.Window);
        }
        dialog.Text(UiStrings.T("Liest den Medientitel der gewählten Anwendung. Fehlt eine eindeutige Medienangabe, wird der Titel des ausgewählten Fensters verwendet. Bei Browsern muss der Medientitel zum gewählten Fenstertitel passen; andere Tabs werden nicht durchsucht.", "Reads the chosen application's media title. When no unambiguous media information is available, the selected window title is used. Browser media titles must match the chosen window caption; other tabs are not searched."));
        dialog.Text(UiStrings.T("Anwendung / Fenster auswählen", "Choose application / window"));
        dialog.Body.Children.Add(windows);
        dialog.Body.Children.Add(artist);
        dialog.Text(UiStrings.T("Text für die Aufnahme", "Text to record"));
        dialog.Body.Children.Add(sample);
        dialog.Body.Children.Add(origin);
        dialog.Body.Children.Add(audioChoice);
        dialog.Text(UiStrings.T("Schriftgröße", "Font size"));
        // Font size is limited to 8–300 and the positions below to 0–100 percent; each change
        // replaces the style record.
        dialog.Body.Children.Add(LiveNumberInput.Create(style.Size, 8, 300, v => style = style with { Size = v }, () => { }));
        dialog.Button(UiStrings.T("Textfarbe auswählen …", "Choose text colour …"), () =>
        { string? selected = StudioColorPicker.Show(dialog, UiStrings.T("Textfarbe", "Text colour"), style.Color, _ => { }, true); if (selected is not null) style = style with { Color = selected }; });
        dialog.Text(UiStrings.T("Position X (%)", "Position X (%)"));
        dialog.Body.Children.Add(LiveNumberInput.Create(style.X, 0, 100, v => style = style with { X = v }, () => { }));
        dialog.Text(UiStrings.T("Position Y (%)", "Position Y (%)"));
        dialog.Body.Children.Add(LiveNumberInput.Create(style.Y, 0, 100, v => style = style with { Y = v }, () => { }));
        dialog.Text(UiStrings.T("Transparenter Hintergrund. Titelwechsel werden während der Aufnahme etwa jede halbe Sekunde geprüft und als einzelne Text-Cues gespeichert. Nach Session-Ende kannst du Text, Schrift, Farbe, Position und Animationen frei bearbeiten. Die Titelquelle zeichnet kein Bild auf. Anwendungston kannst du oben als eigene Tonspur mit erfassen.", "Transparent background. Title changes are checked about twice a second while recording and saved as individual text cues. After the session you can edit text, font, colour, position and animations. The title source records no picture. App audio can be included as a separate track using the option above."));
        // These async handlers do not await one another; overlapping reads are sorted out by the
        // request counter.
        windows.SelectionChanged += async (_, _) => await Probe();
        artist.Click += async (_, _) => await Probe();
        dialog.Button(UiStrings.T("Fensterliste aktualisieren", "Refresh windows"), Refresh);
        dialog.Button(UiStrings.T("Titel erneut prüfen", "Read title again"), async () => await Probe());
        var use = dialog.Button(UiStrings.T("Quelle übernehmen", "Use source"), () =>
        {
            try
            {
                var input = Draft(); if (input is null) return;
                input.Validate(Path.GetTempPath());
                // CreateAudio may return null, so the audio capture is validated only when one was
                // created.
                var capture = audioChoice.CreateAudio(input, () => SystemAudioCapture.DefaultDevice(false));
                capture?.Validate(Path.GetTempPath());
                CaptureSourceSelection selection = new(input, capture);
                // The conflict check applies the new selection to the existing sources; a conflict
                // is raised as an IOException so the catch below shows it and the dialog stays
                // open.
                var conflict = CaptureAudioRules.Conflict(selection.ApplyTo(existing));
                if (conflict is not CaptureAudioConflict.None) throw new IOException(UiStrings.T(CaptureAudioRules.Message(conflict, false), CaptureAudioRules.Message(conflict, true)));
                selectedCapture = selection;
                dialog.Close();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { sample.Text = ex.Message; }
        });
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close);
        dialog.FixedActions([use, cancel]);
        // Closing by any means cancels pending reads; the result is null unless the accept button
        // stored a selection.
        dialog.Closed += (_, _) => { lifetime.Cancel(); done.TrySetResult(selectedCapture); };
        Refresh();
        // Show returns at once, so callers await the returned task to get the result.
        dialog.Show();
        return done.Task;
    }
}
