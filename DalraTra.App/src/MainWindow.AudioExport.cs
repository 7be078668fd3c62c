using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalraTra.Core;
using MessageBox = System.Windows.MessageBox;

namespace DalraTra.App;

public partial class MainWindow : INotifyPropertyChanged
{
    private void ShowGraphicAssets()
    {
        // LightTrail, Spotlight, KineticText and EnergyOrbit are listed only once, with no
        // animation. Draw is offered only for kinds ordered at or after Checkmark in the
        // enum, so enum order decides that set.
        var graphics = Enum.GetValues<GraphicKind>()
            .SelectMany(kind => Enum.GetValues<GraphicAnimation>().Where(animation =>
                kind is GraphicKind.LightTrail or GraphicKind.Spotlight or GraphicKind.KineticText or GraphicKind.EnergyOrbit
                    ? animation == GraphicAnimation.None
                    : kind >= GraphicKind.Checkmark || animation != GraphicAnimation.Draw)
                .Select(animation =>
                {
                    object source = new GraphicAsset(kind, animation);
                    string label = GraphicLabel(kind) +
                        (animation == GraphicAnimation.None ? "" : " · " + GraphicAnimationName(animation));
                    // Spotlight without animation counts as static. The other three special kinds
                    // are labelled animated even though they list only None.
                    bool staticVisual = animation == GraphicAnimation.None &&
                        kind is not (GraphicKind.LightTrail or GraphicKind.KineticText or GraphicKind.EnergyOrbit);
                    // The keywords hold the enum names, so a search also matches the untranslated
                    // identifiers.
                    return (source, label, staticVisual ? UiStrings.T("Statisch", "Static") : UiStrings.T("Animiert", "Animated"), kind + " " + animation);
                }));
        ShowLocalAssets([.. graphics]);
    }

    private void ShowLocalAssets((object Source, string Label, string Type, string Keywords)[] assets)
    {
        var grid = new DockPanel { Margin = new Thickness(10) };
        assetPage.Content = grid;
        var search = new StackPanel();
        DockPanel.SetDock(search, Dock.Top);
        grid.Children.Add(search);
        search.Children.Add(new TextBlock { Text = UiStrings.T("Suchen", "Search"), Margin = new(0, 0, 0, 4) });
        var query = new TextBox { Margin = new(0, 0, 0, 7) };
        search.Children.Add(query);
        var categories = new ComboBox
        {
            ItemsSource = new[] { UiStrings.T("Alle Kategorien", "All categories") }
                .Concat(assets.Select(asset => asset.Type).Distinct()).ToArray(),
            SelectedIndex = 0,
            Margin = new(0, 0, 0, 8)
        };
        search.Children.Add(categories);
        StackPanel list = new();
        grid.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        void Show()
        {
            list.Children.Clear();
            string[] words = query.Text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // Index 0 is the "all categories" entry and means no filter.
            string? type = categories.SelectedIndex <= 0 ? null : categories.SelectedItem?.ToString();
            // All words must match, each one in the label or the keywords, ignoring case. An empty
            // query matches everything. At most 180 entries are built per refresh.
            foreach (var asset in assets.Where(asset => (type == null || asset.Type == type) &&
                words.All(word => asset.Label.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                asset.Keywords.Contains(word, StringComparison.OrdinalIgnoreCase))).Take(180))
            {
                TextBlock title = new() { Text = asset.Label, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
                TextBlock meta = new() { Text = asset.Type, Opacity = .75, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 1, 0, 0) };
                StackPanel label = new() { Children = { title, meta } };
                Button button = new()
                {
                    Content = label,
                    Tag = asset.Source,
                    Height = 52,
                    Width = double.NaN,
                    AllowDrop = true,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Padding = new(10, 6, 10, 6),
                    Margin = new(0, 0, 0, 5)
                };
                button.Click += (_, _) => AddAsset_Click(button, new());
                button.MouseEnter += (_, _) => Preview.Preview(button.Tag);
                button.MouseLeave += (_, _) => Preview.StopPreview();
                // Handlers are registered with handledEventsToo, because Button marks the
                // mouse-down and mouse-up events handled and ordinary handlers would never see
                // them.
                button.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) => Preview.Preview(button.Tag)), true);
                button.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => Preview.StopPreview()), true);
                WireAssetDrag(button, button.Tag);
                list.Children.Add(button);
            }
        }
        query.TextChanged += (_, _) => Show();
        categories.SelectionChanged += (_, _) => Show();
        Show();
    }

    /// <summary>An asset button carries its asset in Tag; a click places it at the playhead.</summary>
    private void AddAsset_Click(object sender, RoutedEventArgs e) =>
        AddAssetAt(((FrameworkElement)sender).Tag, Timeline.Playhead, Timeline.ActiveRow);

    private static void WireAssetDrag(FrameworkElement source, object data)
    {
        // The press point is remembered so a drag starts only after the pointer moves at least 6
        // device-independent pixels. A plain click therefore still reaches Click.
        Point? down = null;
        source.PreviewMouseLeftButtonDown += (_, e) =>
            down = e.GetPosition(source);
        source.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // Releasing the button clears the press point, so a later move without a new press
                // never starts a drag.
                down = null;
                return;
            }
            if (down is not { } start || (e.GetPosition(source) - start).Length < 6)
                return;
            // The press point is cleared before the blocking DoDragDrop call, so moves after the
            // drop do not start a second drag.
            down = null;
            DragDrop.DoDragDrop(source, new DataObject(AssetDragFormat, data), DragDropEffects.Copy);
            e.Handled = true;
        };
    }

#if LEGACY_ASSET_BROWSER // An older asset browser, written against a catalog API that stands nowhere; ShowCatalog is the live one.
    private void ShowRemoteAssets(bool fonts)
    {
        ShowRemoteAssets(fonts ? CatalogKind.Fonts : CatalogKind.Sounds);
    }

    private void ShowRemoteAssets(CatalogKind kind)
    {
        bool fonts = kind == CatalogKind.Fonts;
        var local = assetCatalog.Installed(kind);
        var manifest = assetCatalog.Cached(kind);
        var grid = new DockPanel { Margin = new Thickness(10) };
        assetPage.Content = grid;
        var side = new StackPanel();
        DockPanel.SetDock(side, Dock.Top);
        grid.Children.Add(side);
        side.Children.Add(new TextBlock
        {
            Text = UiStrings.T("Suchen · Name, Kategorie oder Stichwort", "Search · name, category or tag"),
            Margin = new(0, 0, 0, 5),
            TextWrapping = TextWrapping.Wrap
        });
        var query = new TextBox { ToolTip = UiStrings.T("Bibliothek durchsuchen", "Search library"), Margin = new(0, 0, 0, 5) };
        side.Children.Add(query);
        var categories = new ComboBox { Margin = new(0, 0, 0, 5) };
        side.Children.Add(categories);
        var refresh = new Button { Content = UiStrings.T("Bibliothek aktualisieren", "Refresh library"), Margin = new(0, 0, 0, 8) };
        side.Children.Add(refresh);
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8), FontSize = 11 };
        side.Children.Add(info);
        if (kind is CatalogKind.Templates)
        {
            var help = new Button { Content = UiStrings.T("Intro-Anleitung mit Bildern ↗", "Illustrated intro guide ↗"), Margin = new(0, 0, 0, 8) };
            help.Click += (_, _) => OpenLink("https://docs.example/DalraTra/OPENING_CREDITS_GUIDE.de.md");
            side.Children.Add(help);
        }
        StackPanel list = new();
        grid.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            info.Text = UiStrings.T("Lade Bibliothekskatalog …", "Loading library catalog …");
            var result = await assetCatalog.LoadAsync(kind, false);
            // The catalog load can finish after the page was replaced. Both results then change
            // nothing in the UI.
            if (!grid.CheckAccess())
                return;
            // Only a non-null result rebuilds the category list. After a failure the list stays
            // empty and every item is shown.
            if (fonts) assetCatalog.FontPack = result; else assetCatalog.Manifest = result;
            manifest = result?.Assets.ToArray();
            // Categories are filled only once, on the first successful load, so a refresh keeps
            // the user's current choice.
            if (manifest != null && categories.SelectedIndex < 0)
            {
                categories.ItemsSource = new[] { UiStrings.T("Alle Kategorien", "All categories") }
                    .Concat(manifest.SelectMany(a => a.Categories).Distinct(StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                categories.SelectedIndex = 0;
            }
            Show();
            refresh.IsEnabled = true;
        };
        query.TextChanged += (_, _) => Show();
        // Setting ItemsSource fires SelectionChanged with index -1. That event is skipped, since
        // SelectedIndex = 0 right after triggers the redraw.
        categories.SelectionChanged += (_, _) => { if (categories.SelectedIndex > -1) Show(); };
        Show();
        // With no cached manifest, the load is started by raising Click on the refresh button.
        // Otherwise the cached data is shown and only thumbnails are fetched.
        if (manifest == null)
            refresh.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else
            LoadThumbnailsAsync();

        void Show()
        {
            list.Children.Clear();
            var identifiers = local;
            int remoteCount = 0;
            int localCount = 0;
            string[] words = query.Text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (manifest != null)
            {
                string? category = categories.SelectedIndex <= 0 ? null : categories.SelectedItem?.ToString();
                foreach (var item in manifest.Where(item =>
                    (category == null || item.Categories.Contains(category, StringComparer.OrdinalIgnoreCase)) &&
                    words.All(word => item.SearchText.Contains(word, StringComparison.OrdinalIgnoreCase))).Take(160))
                {
                    // Installed items add to the timeline. The rest queue the official download
                    // and preview remotely.
                    bool installed = identifiers.Contains(item.Id, StringComparer.OrdinalIgnoreCase);
                    remoteCount++; localCount += installed ? 1 : 0;
                    var assetLabel = new StackPanel();
                    var assetImage = new Image { Width = 92, Height = 52, Stretch = Stretch.UniformToFill, Margin = new(0, 0, 0, 2) };
                    assetLabel.Children.Add(assetImage);
                    assetLabel.Children.Add(new TextBlock
                    {
                        Text = item.Title + "\n" + string.Join(", ", item.Categories) + " · " +
                            UiStrings.T("offizieller Download", "official download"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new(4, 0, 0, 0)
                    });
                    Button button = new() { Content = assetLabel, Tag = item, ToolTip = item.ToolTip, Height = 76, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new(0, 0, 0, 5) };
                    if (installed)
                    {
                        button.Click += (_, _) => AddAsset_Click(button, new());
                        button.MouseEnter += (_, _) => PreviewInstalledAsset(button, item);
                        button.MouseLeave += (_, _) => Preview.StopPreview();
                        button.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((_, _) => PreviewInstalledAsset(button, item)), true);
                        button.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => Preview.StopPreview()), true);
                    }
                    else
                    {
                        button.Click += (_, _) => QueueOfficialDownload(item);
                        button.MouseEnter += (_, _) => PreviewRemoteAsset(button, item);
                        button.MouseLeave += (_, _) => Preview.StopPreview();
                        button.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((_, _) => PreviewRemoteAsset(button, item)), true);
                        button.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => Preview.StopPreview()), true);
                    }
                    // Tag is always the manifest item here, so dragging works for installed and
                    // remote entries alike.
                    WireAssetDrag(button, button.Tag!);
                    list.Children.Add(button);
                }
            }
            // The counts report what the current filter produced: shown, total in the manifest,
            // and how many of the shown items are installed.
            info.Text = manifest == null
                ? local.Message + " " + UiStrings.T("Offizieller Bibliothekskatalog konnte nicht geladen werden.", "Official library catalog could not be loaded.")
                : UiStrings.T($"{remoteCount} angezeigt · {manifest.Count()} verfügbar · {localCount} auf diesem Computer vorhanden · {local.Message}",
                    $"{remoteCount} shown · {manifest.Count()} available · {localCount} present on this computer · {local.Message}");
        }
    }
#endif

    private static string GraphicLabel(GraphicKind kind)
    {
        return kind switch
        {
            GraphicKind.KineticText => UiStrings.T("Fragment-Schrift", "Fragment title"),
            GraphicKind.EnergyOrbit => UiStrings.T("Energie-Orbit", "Energy orbit"),
            GraphicKind.Spotlight => UiStrings.T("Bühnenstrahler", "Stage spotlight"),
            GraphicKind.LightTrail => UiStrings.T("Leuchtspur", "Light trail"),
            GraphicKind.Heart => UiStrings.T("Herz", "Heart"),
            GraphicKind.Smiley => "Smiley",
            GraphicKind.Star => UiStrings.T("Stern", "Star"),
            GraphicKind.Arrow => UiStrings.T("Pfeil", "Arrow"),
            GraphicKind.Circle => UiStrings.T("Kreis", "Circle"),
            GraphicKind.Rectangle => UiStrings.T("Rechteck", "Rectangle"),
            GraphicKind.SpeechBubble => UiStrings.T("Sprechblase", "Speech bubble"),
            GraphicKind.Checkmark => UiStrings.T("Häkchen", "Checkmark"),
            GraphicKind.Cross => UiStrings.T("Kreuz", "Cross"),
            GraphicKind.DrawCircle => UiStrings.T("Kreislinie", "Circle outline"),
            GraphicKind.DrawArrow => UiStrings.T("Linienpfeil", "Line arrow"),
            GraphicKind.Underline => UiStrings.T("Unterstreichung", "Underline"),
            GraphicKind.Marker => UiStrings.T("Marker", "Marker"),
            GraphicKind.Handwrite => UiStrings.T("Handschrift-Kontur", "Handwriting outline"),
            _ => UiStrings.T("Gedankenblase", "Thought bubble")
        };
    }

    private void AddGraphic_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new() { PlacementTarget = (FrameworkElement)sender };
        foreach (var kind in Enum.GetValues<GraphicKind>())
        {
            MenuItem item = new() { Header = GraphicLabel(kind) };
            // The playhead and active row are read at click time, not when the menu opens.
            item.Click += (_, _) => AddAssetAt(kind, Timeline.Playhead, Timeline.ActiveRow);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private async Task ExportAudioAsync()
    {
        StudioDialog export = new(this, UiStrings.T("Audio exportieren", "Export audio"), 600);
        export.Text(UiStrings.T("Exportiert den fertigen Audiomix einschließlich Video-Ton, Pegeln, Stummschaltung, Blenden und Effekten. Die Vorschaulautstärke beeinflusst den Export nicht.", "Export the finished mix including video audio, levels, mute states, fades and effects. Preview volume does not affect export."));
        ComboBox format = new()
        {
            ItemsSource = new[] { "WAV · 24 Bit / 48 kHz", "MP3 · 192 kbit/s", "FLAC · verlustfrei / lossless" },
            SelectedIndex = 0
        };
        export.Body.Children.Add(format);
        CheckBox range = new()
        {
            Content = UiStrings.T("Nur festgelegten Bereich exportieren", "Export a defined range only"),
            Margin = new(0, 12, 0, 8)
        };
        export.Body.Children.Add(range);
        export.Text(UiStrings.T("In / Out in Sekunden", "In / Out in seconds"));
        TextBox from = new() { Text = "0", IsEnabled = false };
        TextBox to = new() { Text = timeline.End.ToString("0.###", CultureInfo.CurrentCulture), IsEnabled = false };
        export.Body.Children.Add(from);
        export.Body.Children.Add(to);
        range.Click += (_, _) => from.IsEnabled = to.IsEnabled = range.IsChecked == true;
        export.Button(UiStrings.T("In auf Zeitkopf setzen", "Set In to playhead"), () => from.Text = Timeline.Playhead.ToString("0.###", CultureInfo.CurrentCulture), null, true);
        export.Button(UiStrings.T("Out auf Zeitkopf setzen", "Set Out to playhead"), () => to.Text = Timeline.Playhead.ToString("0.###", CultureInfo.CurrentCulture), null, true);
        // Without a range the full timeline, 0 to End, is exported. The parsed values are read
        // after the dialog closes.
        double start = 0, end = timeline.End;
        export.Button(UiStrings.T("Datei speichern …", "Save file …"), () =>
        {
            try
            {
                if (range.IsChecked == true)
                {
                    start = double.Parse(from.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
                    end = double.Parse(to.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
                }
                // Start and end must form a non-empty span. A parse error and an inverted or equal
                // range both take the catch path, which marks both boxes.
                if (end <= start) throw new FormatException();
                from.ClearValue(BorderBrushProperty); to.ClearValue(BorderBrushProperty);
                export.DialogResult = true;
                export.Close();
            }
            catch { export.Mark(from); export.Mark(to); }
        }, null, true);
        export.Button(UiStrings.T("Abbrechen", "Cancel"), export.Close, null, true);
        if (export.ShowDialog() != true) return;
        // The index matches the order of the format list above, WAV, MP3, FLAC. Reordering one
        // without the other changes the chosen format.
        string extension = new[] { "wav", "mp3", "flac" }[format.SelectedIndex];
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Filter = extension.ToUpperInvariant() + "|*." + extension,
            DefaultExt = "." + extension,
            AddExtension = true,
            FileName = new string(ProjectName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + "." + extension,
            InitialDirectory = ExistingFolder(preferences.ExportFolder)
        };
        if (dialog.ShowDialog(this) != true) return;
        string final = Path.GetFullPath(dialog.FileName);
        string root = Path.GetDirectoryName(final)!;
        // The extension is checked again because the dialog accepts a typed name with a different
        // extension. The renderer is given this extension explicitly.
        if (!Path.GetExtension(final).Equals("." + extension, StringComparison.OrdinalIgnoreCase))
        {
            StudioDialog.Info(this, "Video Studio", UiStrings.T("Dateiendung passt nicht zum Format.", "Filename extension does not match the format."));
            return;
        }
        // A null pause means the checkpoint was not confirmed, and the export stops before
        // anything is written. A pause that is returned stays held until the method ends.
        using var checkpointPause = await ConfirmExportCheckpointAsync();
        if (checkpointPause == null) return;
        // Rendering uses a restored copy of the captured project, so edits made during the export
        // do not reach the worker thread.
        var project = CaptureProject();
        var copy = new ProjectTimeline();
        copy.Restore(project);
        ExportDelivery delivery;
        try
        {
            // The delivery is built before preferences change. An IOException here aborts with the
            // export folder left as it was.
            delivery = new(root, [Path.GetFileName(final)], project.Sources.Select(s => s.FilePath));
        }
        catch (IOException error)
        {
            ShowProjectError(error);
            return;
        }
        preferences = preferences with { ExportFolder = root };
        SavePreferences();
        // The staging name is random per run, so parallel or leftover exports in the same folder
        // never share a path.
        string staging = Path.Combine(root, ".albenia-audio-" + Guid.NewGuid().ToString("N"));
        int formatIndex = format.SelectedIndex;
        // Removal is confirmed or reported as an error, so a message never claims a deleted
        // partial file that is still there.
        async Task DiscardStagingAsync()
        {
            if (!await ExportTemporaryFiles.RemoveAsync(root, staging))
                throw new IOException(UiStrings.T("Temporärer Exportordner konnte nicht entfernt werden: ", "Temporary export folder could not be removed: ") + staging);
        }
        StudioDialog progressDialog = new(this, UiStrings.T("Audiomix exportieren", "Export audio mix"), 600);
        TextBlock text = new() { Text = UiStrings.T("Vorbereiten …", "Preparing …"), TextWrapping = TextWrapping.Wrap };
        progressDialog.Body.Children.Add(text);
        ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 12, Margin = new(0, 14, 0, 14) };
        progressDialog.Body.Children.Add(progress);
        using var cancel = new CancellationTokenSource();
        bool running = true;
        bool cleaning = false;
        bool cancelled = false;
        var close = progressDialog.Button(UiStrings.T("Abbrechen", "Cancel"), () =>
        {
            // A second click during a cancel or during cleanup does nothing, so Cancel is
            // requested at most once.
            if (cancelled)
                return;
            if (cleaning)
                return;
            cancelled = true;
            text.Text = UiStrings.T("Abbruch läuft …", "Cancelling …");
            cancel.Cancel();
        }, null, true);
        // This handler disables the button on its first click, so the user cannot queue repeated
        // cancel requests.
        close.Click += (_, _) => close.IsEnabled = false;
        // While the worker runs, closing the window is vetoed. The finally block clears the flag
        // before it closes the dialog itself.
        progressDialog.Closing += (_, closing) => closing.Cancel = running;
        SetProjectBusy(true);
        progressDialog.Loaded += async (_, _) =>
        {
            Stopwatch clock = Stopwatch.StartNew();
            Progress<ExportProgress> updates = new(value =>
            {
                // Progress callbacks are posted back through the synchronization context captured
                // when Progress was created. The access check drops any update that lands off the
                // dialog thread.
                if (!progressDialog.CheckAccess() || !text.CheckAccess() || !progress.CheckAccess())
                    return;
                // With TotalFrames 0 the bar stays at 0. Otherwise Frame/TotalFrames is capped at 100 %; 50 of
                // 200 frames gives 25.
                progress.Value = value.TotalFrames <= 0 ? 0 : Math.Min(100, 100.0 * value.Frame / value.TotalFrames);
                // The rate divides by at least 0.001 s and the remaining time by at least 0.001
                // frames/s, so a zero start neither divides by zero nor shows infinity. For
                // example, 100 of 400 frames after 10 s is 10 frames/s and about 30 s remaining.
                text.Text = UiStrings.T($"Frame {value.Frame} von {value.TotalFrames} · {(value.Frame / Math.Max(.001, clock.Elapsed.TotalSeconds)):0.#} Frames/s · ca. {Math.Max(0, (int)(value.TotalFrames - value.Frame) / Math.Max(.001, value.Frame / Math.Max(.1, clock.Elapsed.TotalSeconds))):0} Sekunden verbleibend",
                    $"Frame {value.Frame} of {value.TotalFrames} · {(value.Frame / Math.Max(.001, clock.Elapsed.TotalSeconds)):0.#} frames/s · approximately {Math.Max(0, (int)(value.TotalFrames - value.Frame) / Math.Max(.001, value.Frame / Math.Max(.1, clock.Elapsed.TotalSeconds))):0} seconds remaining");
            });
            try
            {
                // The worker returns true for a cancelled export and false for a published file. A
                // failure is rethrown, so the outer catch clauses choose the message from whether
                // cancellation was requested.
                if (await Task.Run(async () =>
                {
                    try
                    {
                        // FFmpeg renders the mix into the staging folder from the filter script the
                        // plan describes; only a finished file is moved to the chosen name, and a
                        // file it replaces is kept in the staging folder until then.
                        Directory.CreateDirectory(staging);
                        // The mix plan reads media only forwards, so reversed clips with sound are
                        // rendered into the staging folder first.
                        await PrepareReverseExportAsync(copy.AllClips.Where(ProjectTimeline.HasAudio), staging, cancel.Token,
                            (message, fraction) => progressDialog.Dispatcher.InvokeAsync(() => { text.Text = message; progress.Value = fraction * 100; }));
                        string script = Path.Combine(staging, "audio-mix.filter");
                        ExportPlan plan = AudioMix.Plan(copy, (AudioExportFormat)formatIndex, start, end, script, Path.Combine(staging, Path.GetFileName(final)));
                        await File.WriteAllTextAsync(script, plan.Filter, cancel.Token);
                        await VideoExport.RunAsync(MediaTools.Find("ffmpeg"), plan, updates, cancel.Token);
                        delivery.Publish(staging, Path.Combine(staging, "replaced"));
                        await ExportTemporaryFiles.RemoveAsync(root, staging);
                        return false;
                    }
                    catch (Exception) when (cancel.IsCancellationRequested)
                    {
                        await DiscardStagingAsync();
                        return true;
                    }
                    catch
                    {
                        // A publish whose rollback could not restore a replaced file leaves that
                        // file in the staging folder, so the folder is kept then.
                        if (!delivery.RecoveryRequired) await DiscardStagingAsync();
                        throw;
                    }
                }))
                {
                    StudioDialog.Info(progressDialog, UiStrings.T("Exportiert", "Exported"), UiStrings.T("Audioexport abgebrochen. Löschung der Teildatei ist bestätigt.", "Audio export cancelled. Deletion of the incomplete file is confirmed."));
                }
                else
                {
                    StudioDialog.Info(progressDialog, UiStrings.T("Exportiert", "Exported"), UiStrings.T($"Format: {extension.ToUpperInvariant()}\nDatei: {Path.GetFileName(final)}", $"Format: {extension.ToUpperInvariant()}\nFile: {Path.GetFileName(final)}"));
                }
            }
            catch (Exception) when (cancel.IsCancellationRequested)
            {
                try
                {
                    await DiscardStagingAsync();
                    StudioDialog.Info(progressDialog, UiStrings.T("Exportiert", "Exported"), UiStrings.T("Audioexport abgebrochen. Löschung der Teildatei ist bestätigt.", "Audio export cancelled. Deletion of the incomplete file is confirmed."));
                }
                catch (Exception cleanupError)
                {
                    StudioDialog.Info(progressDialog, UiStrings.T("Exportiert", "Exported"),
                        UiStrings.T("Der Export wurde bestätigt abgebrochen, aber die Teildatei konnte nicht endgültig entfernt werden: ", "Export cancellation was confirmed, but the incomplete file could not be removed: ") + cleanupError.Message);
                }
            }
            catch (Exception error)
            {
                cancel.Cancel();
                StudioDialog.Info(progressDialog, UiStrings.T("Exportiert", "Exported"), error.Message);
            }
            finally
            {
                running = false;
                cleaning = true;
                close.IsEnabled = false;
                SetProjectBusy(false);
                // DialogResult is set only for a user cancel or a run with no cancellation. When
                // the generic catch cancels the token itself, the dialog closes without a result.
                if (cancelled || !cancel.IsCancellationRequested)
                    progressDialog.DialogResult = true;
                // Closing is queued at Background priority so the Loaded handler unwinds first and
                // any pending progress updates drain before the window goes away.
                progressDialog.Dispatcher.InvokeAsync(progressDialog.Close, System.Windows.Threading.DispatcherPriority.Background);
            }
        };
        try
        {
            progressDialog.ShowDialog();
        }
        finally
        {
            Preview.ResumeAfterExport();
        }
        await Task.CompletedTask;
    }

    private void AddAudioLightButton(StackPanel body, TimelineClip clip, bool local, Action refresh)
    {
        Button button = new() { Content = UiStrings.T("Lichtkurve aus Audio …", "Light curve from audio …"), Margin = new(0, 6, 0, 4) };
        body.Children.Add(button);
        button.Click += (_, _) =>
        {
            // Locked or removed clips are ignored, and both checks run again after the modal
            // editor closes, because either can change while it is open.
            if (timeline.IsCaptureLocked(clip) || timeline.RowOf(clip) < 0) return;
            Preview.Pause();
            // Only unmuted tracks whose audio clips overlap this clip in time and have an existing
            // online file are offered.
            var sources = timeline.Tracks.Where(t => !t.IsMuted).SelectMany(t => t.Clips
                .Where(c => ProjectTimeline.HasAudio(c) && c.Start < clip.End && c.End > clip.Start &&
                    !c.Source.IsOffline && File.Exists(c.Source.FilePath))
                .Select(c => new AudioLightChoice($"{t.Name} · {c.Name} · {c.Start:0.###}–{c.End:0.###} s",
                    AudioLightSource.From(c)))).ToArray();
            double localSourceStart = local ? LocalHdrLight.SourceTime(clip, 0) : clip.SourceOffset;
            // For the local light the source time and speed follow the clip, with reversed
            // playback as a negative rate. The global light uses the offset at speed 1.
            double localSpeed = local ? clip.PlaybackRate * (clip.IsReversed ? -1 : 1) : 1;
            var result = AudioLightEditor.Show(Window.GetWindow(button) ?? this, sources, clip.Start, clip.Duration,
                localSourceStart, localSpeed);
            if (result == null || timeline.RowOf(clip) < 0 || timeline.IsCaptureLocked(clip)) return;
            timeline.SetAppearance([clip], c =>
            {
                // A clip without an appearance starts from the defaults before the curve is
                // applied.
                var appearance = c.Appearance ?? AppearanceRules.Default;
                return local ? appearance with { LocalLight = appearance.LocalLight with { Animation = result.Curve } } :
                    appearance with { HdrLight = result.Curve };
            });
            refresh();
        };
    }

    private void ShowStudioBackup()
    {
        StudioDialog dialog = new(this, UiStrings.T("Persönliche Studio-Daten sichern", "Back up personal studio data"), 600);
        dialog.Text(UiStrings.T("Sichert Tastaturbelegung, Historie, eigene Animationen, eigene Schriften, Fensteranordnung und Studio-Einstellungen. Projektdateien und Originalaufnahmen bitte separat sichern: „Projekt speichern unter“ kopiert keine Quelldateien. Offizielle Bibliotheksdateien bleiben über ihre Kennungen erneut herunterladbar.",
            "Includes shortcuts, history, custom animations and fonts, window layout and studio settings. Back up project files and original recordings separately: Save project as does not copy source files. Official library files are referenced by ID for downloading again."));
        dialog.Button(UiStrings.T("Studio-Einstellungen sichern …", "Back up studio settings …"), () =>
        {
            Microsoft.Win32.SaveFileDialog save = new()
            {
                Filter = "DalraTra studio backup|*.zip", DefaultExt = ".zip", AddExtension = true,
                FileName = "DalraTra-Einstellungen.zip", InitialDirectory = ExistingFolder(preferences.ExportFolder)
            };
            if (save.ShowDialog(this) == true)
                try
                {
                    StudioBackup.Export(SettingsDirectory, save.FileName);
                    StudioDialog.Info(dialog, "Video Studio", UiStrings.T("Studio-Einstellungen wurden gesichert.", "Studio settings were backed up."));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException) { ShowProjectError(error); }
        }, null, true);
        // Restoring is disabled while the project is busy or a capture is armed.
        dialog.Button(UiStrings.T("Studio-Einstellungen wiederherstellen …", "Restore studio settings …"), RestoreStudioBackup,
            null, !IsBusy && armedCapture == null);
        dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close, null, true);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The whole backup is checked before the user confirms. Shortcuts, font favourites and
    /// history are merged into the current ones; the restored files are then read again, because
    /// this session loaded its settings at start.
    /// </summary>
    private void RestoreStudioBackup()
    {
        Microsoft.Win32.OpenFileDialog open = new() { Filter = "DalraTra studio backup|*.zip", InitialDirectory = ExistingFolder(preferences.ExportFolder) };
        if (open.ShowDialog(this) != true) return;
        try
        {
            var manifest = StudioBackup.Inspect(open.FileName);
            if (StudioDialog.Choose(this, UiStrings.T("Studio-Einstellungen wiederherstellen", "Restore studio settings"),
                UiStrings.T($"Sicherung vom {manifest.Created.LocalDateTime:g} · {manifest.Files.Length} Dateien. Tastaturbelegung, Schriftfavoriten und Historie werden mit den vorhandenen zusammengeführt; Einstellungen und Sprache werden ersetzt.",
                    $"Backup from {manifest.Created.LocalDateTime:g} · {manifest.Files.Length} files. Shortcuts, font favourites and history are merged with the current ones; settings and language are replaced."),
                UiStrings.T("Wiederherstellen", "Restore"), UiStrings.T("Abbrechen", "Cancel")) != 0) return;
            StudioBackup.Restore(open.FileName, SettingsDirectory);
            preferences = StudioPreferences.Load(Path.Combine(SettingsDirectory, "preferences.json"));
            StudioAccent.Apply(preferences.Accent);
            ReadWorkspace();
            ApplyWorkspace();
            StartAutosave();
            LoadKeymap();
            UiStrings.LoadPreference();
            ChangeLanguage(UiStrings.English);
            StudioDialog.Info(this, "Video Studio", UiStrings.T("Studio-Einstellungen wurden wiederhergestellt.", "Studio settings were restored.")
                + (manifest.OfficialAssetIds.Length == 0 ? "" : "\n" + UiStrings.T("Erneut herunterzuladende Bibliotheksdateien: ", "Library files to download again: ") + string.Join(", ", manifest.OfficialAssetIds)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException) { ShowProjectError(error); }
    }

    private void CaptureProblem(CaptureSlot slot, string message)
    {
        string text = slot.Input.Name + ": " + message;
        // Each slot-and-message pair is recorded only once per session, so a repeated problem
        // neither repeats in the list nor grows the log.
        if (captureProblems.Contains(text)) return;
        captureProblems.Add(text);
        try
        {
            // The file is written only while a capture is armed. I/O and permission errors are
            // ignored so logging never breaks the capture.
            if (armedCapture != null)
                File.AppendAllText(Path.Combine(CaptureWriteFolder, "Capture-Hinweise.txt"),
                    DateTime.Now.ToString("HH:mm:ss") + " · " + text + Environment.NewLine);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private bool CaptureBusy => capturePreparing || captureFinishing || endingCapture;
    public bool HasCaptureSession => armedCapture != null;

    private void EndCapture_Click(object sender, RoutedEventArgs e) => RunCaptureAction(EndCaptureAsync);
    public bool CanChangePreview => CanImport && armedCapture == null;
    public bool CanPlay => importCancellation == null && !projectBusy && !captureFinishing && !endingCapture;
}
