/*
 * Keeps a personal history of cue designs, builds the history and media library panels, and shows
 * the preview cache dialog for the studio window. StoreHistory captures a preset from each given
 * cue and writes it to the personal library only when its design differs from the one last stored
 * for that cue id. UpdatePersonalHistorySelection feeds it the cues being left whenever the
 * selection changes. Both panels rebuild their button lists in a local Populate on every search or
 * filter change, and each button drags its item or adds it at the playhead. The cache dialog is
 * shown modally above its opener and cannot be closed while clearing runs.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Keeps the current design of each selected cue in the personal history. A cue whose design
    /// is unchanged since it was last stored is skipped, so saving or closing twice adds nothing.
    /// </summary>
    void StoreHistory(IEnumerable<TimelineClip> selection)
    {
        foreach (var clip in selection)
        {
            // Cues for which RowOf returns a negative row are skipped, as are cues for which
            // Capture yields no preset.
            if (timeline.RowOf(clip) < 0 || PersonalLibrary.Capture(clip) is not { } preset) continue;
            // The state is compared without the fresh id and save time Capture gives each preset.
            var state = JsonSerializer.Serialize(preset with { Id = Guid.Empty, SavedAt = default });
            // storedHistoryStates maps a cue id to the serialized design last written, so a second
            // save with the same design stops here.
            if (storedHistoryStates.TryGetValue(clip.Id, out var stored) && stored == state) continue;
            // The state is recorded only after Put returns, so a failed write leaves the old entry
            // and the same design is tried again on the next call.
            try { personalLibrary.Put(preset); storedHistoryStates[clip.Id] = state; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            { Status = UiStrings.T("Historie konnte nicht gespeichert werden: ", "History could not be saved: ") + error.Message; }
        }
    }

    /// <summary>
    /// The timeline view also changes on scrolling and zooming; only a changed selection stores
    /// the designs of the cues being left.
    /// </summary>
    void UpdatePersonalHistorySelection()
    {
        // SequenceEqual is order-sensitive, so the same cues selected in another order count as a
        // change and store history.
        if (historySelection.SequenceEqual(Timeline.Selection)) return;
        // The previous selection is stored, not the new one, so the designs kept are those of the
        // cues the user just left.
        StoreHistory(historySelection);
        // The spread copies the current selection into a new collection, which is the baseline for
        // the next comparison.
        historySelection = [.. Timeline.Selection];
    }

    FrameworkElement PersonalHistoryView()
    {
        var list = new StackPanel();
        var query = new TextBox { Margin = new Thickness(0, 0, 0, 6) };

        void Populate()
        {
            list.Children.Clear();
            // The search matches name, text and tags against the query, with the category as a
            // further field. GroupBy keeps the order in which each kind first appears in the
            // library.
            foreach (var group in ReadPersonalLibrary().Where(preset => ShortcutHelp.Matches(query.Text, "", preset.Name + " " + preset.Text + " " + string.Join(' ', preset.Tags), PresetCategory(preset.Kind))).GroupBy(preset => preset.Kind))
            {
                var content = new StackPanel();
                // Groups open on their own only while a search is typed. With an empty query they
                // start collapsed and show just their counts.
                list.Children.Add(new Expander { Header = $"{PresetCategory(group.Key)} ({group.Count()})", Content = content, IsExpanded = query.Text.Length > 0, Margin = new Thickness(0, 6, 0, 6) });
                foreach (var preset in group)
                {
                    var row = new DockPanel();
                    var delete = new Button { Content = "×", Padding = new Thickness(6), ToolTip = UiStrings.T("Vorlage löschen", "Delete preset") };
                    DockPanel.SetDock(delete, Dock.Right);
                    row.Children.Add(delete);
                    // Each loop pass gets its own preset, so the handler deletes the preset of its
                    // own row.
                    void DeletePreset()
                    {
                        try
                        {
                            personalLibrary.Delete(preset.Id);
                            // The whole list is rebuilt from the library rather than removing one
                            // row, so group counts and the empty message stay correct.
                            Populate();
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { ShowProjectError(error); }
                    }
                    delete.Click += (_, _) => DeletePreset();
                    var use = new Button { Content = new TextBlock { Text = preset.Name, TextWrapping = TextWrapping.Wrap }, HorizontalContentAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 2, 4, 2), ToolTip = UiStrings.T("Ziehen oder am Zeitkopf verwenden", "Drag or use at playhead") };
                    row.Children.Add(use);
                    content.Children.Add(row);
                    WireAssetDrag(use, preset);
                    use.Click += (_, _) => AddAssetAt(preset, Timeline.Playhead, Timeline.ActiveRow);
                }
            }
            // After filtering, an empty list gets a single message instead of staying blank.
            if (list.Children.Count == 0) list.Children.Add(new TextBlock { Text = UiStrings.T("Noch keine passenden Vorlagen.", "No matching presets yet."), TextWrapping = TextWrapping.Wrap });
        }

        // Wraps a button action so that file, access and JSON errors are shown through
        // ShowProjectError. Other exceptions still propagate.
        RoutedEventHandler Guarded(Action action) => (_, _) =>
        {
            try { action(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { ShowProjectError(error); }
        };

        // Every text change rebuilds all groups and rereads the library through
        // ReadPersonalLibrary.
        query.TextChanged += (_, _) => Populate();

        var save = new Button { Content = UiStrings.T("Historie exportieren …", "Export history …"), Margin = new Thickness(0, 4, 0, 4) };
        save.Click += Guarded(() =>
        {
            var dialog = new SaveFileDialog { Filter = "Studio history|*.palkashistory", FileName = "DalraTra-History.palkashistory" };
            // ShowDialog returns a nullable bool, so only an explicit true exports. Cancel or
            // closing leaves the library untouched.
            if (dialog.ShowDialog(this) == true) personalLibrary.Export(dialog.FileName);
        });
        var load = new Button { Content = UiStrings.T("Historie importieren …", "Import history …"), Margin = new Thickness(0, 4, 0, 4) };
        load.Click += Guarded(() =>
        {
            var dialog = new OpenFileDialog { Filter = "Studio history|*.palkashistory;*.json" };
            if (dialog.ShowDialog(this) != true) return;
            // Import returns the count of presets added, which is what the status line reports.
            int added = personalLibrary.Import(dialog.FileName);
            Status = UiStrings.T($"{added} Vorlagen ergänzt.", $"{added} presets added.");
            Populate();
        });
        var clear = new Button { Content = UiStrings.T("Historie leeren …", "Clear history …"), Margin = new Thickness(0, 4, 0, 4) };
        clear.Click += Guarded(() =>
        {
            // StudioDialog.Choose returns the index of the pressed button. Only index 1, the clear
            // button, proceeds.
            if (StudioDialog.Choose(this, UiStrings.T("Historie leeren?", "Clear history?"), UiStrings.T("Alle persönlichen Vorlagen und Animationen aus der lokalen Historie löschen? Bereits verwendete Cues und exportierte Sicherungen bleiben erhalten.", "Delete every personal preset and animation from local history? Existing cues and exported backups remain available."), [UiStrings.T("Abbrechen", "Cancel"), UiStrings.T("Historie leeren", "Clear history")]) == 1)
            {
                personalLibrary.Clear();
                // Emptying the tracked selection means the cues selected before clearing are not
                // written back when the selection next changes.
                historySelection = [];
                Populate();
            }
        });

        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(query);
        panel.Children.Add(save);
        panel.Children.Add(load);
        panel.Children.Add(clear);
        panel.Children.Add(list);
        // The list is filled once before the panel is returned. Later fills come from the event
        // handlers.
        Populate();
        return panel;
    }

    static string MediaCategory(MediaAsset asset) => new MediaItem(asset).KindLabel;

    static string AssetDetail(MediaAsset asset) => new MediaItem(asset).Summary;

    static string PlainDuration(double? seconds) => MediaItem.FormatTime(seconds is { } value ? TimeSpan.FromSeconds(value) : null);

    /// <summary>
    /// Media kinds come first, in the order the media list labels them; preset categories follow.
    /// </summary>
    static int MediaCategoryOrder(string category) =>
        Array.IndexOf(new[] { "Video", "Audio", UiStrings.T("Bild", "Image"), UiStrings.T("Lyrics / Untertitel", "Lyrics / subtitles"), UiStrings.T("Eigener Text", "Custom text") }, category) is var index and >= 0 ? index : 5;

    FrameworkElement MediaLibraryView()
    {
        // Each distinct source of a timeline clip and each personal preset except video effects
        // becomes one item. The items are sorted by MediaCategoryOrder and then by title, for
        // example Video before Audio before any preset category, which gets 5. The array is a
        // snapshot taken when the view is built.
        var assets = Timeline.Clips.Select(c => c.Source).Distinct().Select(asset => (Payload: (object)asset, Title: new MediaItem(asset).Name, Category: MediaCategory(asset), Detail: AssetDetail(asset)))
            .Concat(ReadPersonalLibrary().Where(item => item.Kind != PresetKind.VideoEffect).Select(preset => (Payload: (object)preset, Title: preset.Name, Category: PresetCategory(preset.Kind), Detail: $"{preset.Appearance?.Graphic?.Width}×{preset.Appearance?.Graphic?.Height} · {PlainDuration(preset.Duration)}")))
            .OrderBy(item => MediaCategoryOrder(item.Category)).ThenBy(item => item.Title).ToArray();
        var list = new StackPanel { MinWidth = 360 };
        var query = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        var categories = new ComboBox { MinWidth = 170 };
        categories.Items.Add(UiStrings.T("Alle Kategorien", "All categories"));
        // Categories enter the combo box in that sorted order, after the "all categories" entry at
        // index 0.
        foreach (var category in assets.Select(a => a.Category).Distinct()) categories.Items.Add(category);
        categories.SelectedIndex = 0;

        void Populate()
        {
            list.Children.Clear();
            // Index 0 disables the category filter. Otherwise Equals compares the selected
            // category string with the item's category.
            foreach (var group in assets.Where(a => (categories.SelectedIndex == 0 || Equals(categories.SelectedItem, a.Category)) && ShortcutHelp.Matches(query.Text, "", a.Title + " " + a.Detail, a.Category)).GroupBy(a => a.Category))
            {
                // Each group gets a bold heading instead of an expander, so all matches stay
                // visible.
                list.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
                foreach (var asset in group)
                {
                    var use = new Button { Content = asset.Title, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2), ToolTip = UiStrings.T("Ziehen oder am Zeitkopf hinzufügen", "Drag or add at playhead") };
                    list.Children.Add(use);
                    WireAssetDrag(use, asset.Payload);
                    // The payload is either a media asset or a preset, and AddAssetAt receives it
                    // as an object either way.
                    use.Click += (_, _) => AddAssetAt(asset.Payload, Timeline.Playhead, Timeline.ActiveRow);
                }
            }
            if (list.Children.Count == 0) list.Children.Add(new TextBlock { Text = UiStrings.T("Keine passenden Einträge.", "No matching items.") });
        }

        query.TextChanged += (_, _) => Populate();
        categories.SelectionChanged += (_, _) => Populate();

        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(query);
        panel.Children.Add(categories);
        panel.Children.Add(list);
        Populate();
        return panel;
    }

    /// <summary>The studio dialog still open above the window, if any, so a tool opened from it stays in front of it.</summary>
    static StudioDialog? FindOwnedDialog(Window owner) => owner.OwnedWindows.OfType<StudioDialog>().LastOrDefault(window => window.IsVisible);

    StudioDialog Dialog(string title) => new(this, title, 520);

    /// <summary>
    /// Shows the dialog as a child of the dialog it was opened from, or of the studio, and hands
    /// its content back once it has closed.
    /// </summary>
    FrameworkElement ShowOwnedChild(StudioDialog? opener, Window dialog, FrameworkElement content)
    {
        // Ownership keeps the child in front of the dialog it was opened from. With no opener, the
        // studio window owns it.
        dialog.Owner = opener ?? (Window)this;
        // ShowDialog blocks until the dialog closes, so the content is handed back only
        // afterwards.
        dialog.ShowDialog();
        return content;
    }

    public void ShowPreviewCache(StudioDialog? opener = null)
    {
        // Without an explicit opener, the topmost visible studio dialog owned by the window
        // becomes the opener.
        opener ??= FindOwnedDialog(this);
        // The limit is divided by 1024 twice in integer arithmetic, so 536,870,912 bytes shows as
        // 512 MB and fractions are dropped.
        var dialog = Dialog(UiStrings.T($"{Preview.FrameCacheUsage.Limit / 1024L / 1024L} MB Vorschau-Bildcache", $"{Preview.FrameCacheUsage.Limit / 1024L / 1024L} MB preview image cache"));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        bool clearing = false;
        void Refresh()
        {
            try
            {
                var memory = Preview.FrameCacheUsage;
                // The text lists frame memory as the first value over the second with the frame
                // count, then preview file size, then the summed size of the recovery backups. Any
                // file or access error replaces the whole text with its message.
                status.Text = UiStrings.T("Bildspeicher: ", "Frame memory: ") + FormatSize(memory.Item1) + " / " + FormatSize(memory.Item2) + $" · {memory.Item3:N0}" + UiStrings.T(" Bilder", " frames")
                    + Environment.NewLine + UiStrings.T("Vorschaudateien: ", "Preview files: ") + FormatSize(MediaPreviewProxy.CacheSize())
                    + Environment.NewLine + UiStrings.T("Interne Wiederherstellungssicherungen: ", "Internal recovery backups: ")
                    + FormatSize(RecoveryFiles().Scan().Sum(b => b.Bytes));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { status.Text = error.Message; }
        }
        Refresh();
        var remove = new Button { Content = UiStrings.T("Preview-Bildcache löschen", "Delete preview image cache") };
        remove.Click += async (_, _) =>
        {
            // The flag blocks a second click from starting another clear, and it also keeps the
            // dialog from closing.
            if (clearing) return;
            remove.IsEnabled = false;
            clearing = true;
            // The project is marked busy for the whole clear and unmarked in the finally block.
            SetProjectBusy(true);
            try
            {
                status.Text = UiStrings.T("Vorbereitung wird beendet und Speicher freigegeben …", "Stopping preparation and clearing storage …");
                var result = await Preview.ClearCacheAsync();
                // The first value is reported as bytes freed. A second value above zero adds a
                // note on files that were in use and could not be deleted.
                status.Text = FormatSize(result.Item1) + UiStrings.T(" freigegeben.", " freed.") + (result.Item2 > 0 ? UiStrings.T($" {result.Item2} gerade verwendete Dateien konnten nicht gelöscht werden.", $" {result.Item2} files currently in use could not be deleted.") : "");
                await RefreshStorageAsync();
                Status = UiStrings.T("Vorschaukopien gelöscht. Aufnahmen werden bei Play direkt gelesen; andere benötigte Kopien werden neu erstellt.",
                    "Preview copies deleted. Captures are read directly during playback; other required copies are recreated.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { status.Text = error.Message; }
            finally
            {
                // The finally block runs on success and on caught or uncaught failure, so the busy
                // state, flag and button are always restored.
                SetProjectBusy(false);
                clearing = false;
                remove.IsEnabled = true;
            }
        };
        var details = new Button { Content = UiStrings.T("Wiederherstellungssicherungen …", "Recovery backups …") };
        // This dialog is passed as the opener so the cleanup tool stays in front of it. The totals
        // are refreshed after the call returns.
        details.Click += (_, _) => { ShowRecoveryCleanup(dialog); Refresh(); };
        details.ToolTip = UiStrings.T("Entfernt Prüfpunkte ausschließlich aus DalraTra. Aufnahmen in Camtasia oder Datei-Explorer bleiben unberührt.",
            "Removes checkpoints from DalraTra only. Recordings in Camtasia or File Explorer are never touched.");
        // Closing is cancelled for as long as a clear is running.
        dialog.Closing += (_, args) => args.Cancel = clearing;
        dialog.Content = new StackPanel { Margin = new Thickness(16), Children = { status, remove, details } };
        // ShowOwnedChild returns the same content after the dialog closes, so the assignment
        // leaves the content unchanged.
        dialog.Content = ShowOwnedChild(opener, dialog, (FrameworkElement)dialog.Content);
    }
}
