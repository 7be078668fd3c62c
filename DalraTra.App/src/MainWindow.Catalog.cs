using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private void PluginStore_Click(object sender, RoutedEventArgs e)
    {
        var url = "https://video." + (UiStrings.English ? "studio-en" : "studio-de") + ".example/intro/";
        OpenLink(url);
    }

    private async Task ShowCatalog(CatalogKind kind, string title)
    {
        var manifest = new AssetManifest(1, Array.Empty<CatalogAsset>());
        var local = assetCatalog.Installed(kind);
        var categories = new ComboBox();
        var items = new StackPanel();
        var query = new TextBox { Margin = new Thickness(0, 6, 0, 6) };
        // The font view is used only for the font catalog and only when the "included-fonts"
        // override is set. It decides the sample lines, the included badges and the empty-list
        // text.
        var fonts = kind == CatalogKind.Fonts &&
            CatalogOverride.Enabled(SettingsStore.Load(), "included-fonts");
        var info = new TextBlock { Foreground = (System.Windows.Media.Brush)FindResource("StudioMuted"), TextWrapping = TextWrapping.Wrap };
        var refresh = new Button { Content = UiStrings.T("Bibliothek aktualisieren", "Refresh library"), Width = 132, VerticalAlignment = VerticalAlignment.Center, ToolTip = UiStrings.T("Serverkatalog laden; bestehende Downloads bleiben erhalten.", "Refresh the server catalog; existing downloads remain intact.") };
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(query);
        Grid.SetColumn(refresh, 1);
        header.Children.Add(refresh);
        // Server entries come first, so when an id exists both on the server and locally,
        // DistinctBy keeps the server copy. Before the first successful refresh the manifest is
        // empty and only installed assets are shown.
        IEnumerable<CatalogAsset> Visible() => manifest.Assets.Concat(local.Select(l => l.Asset)).DistinctBy(a => a.Id).OrderBy(a => a.Name).ToArray();
        void RebuildCategories()
        {
            // Index 0 is always the "all categories" entry, so the filter treats SelectedIndex <=
            // 0 as no filter. Resetting the selection here raises SelectionChanged, which redraws
            // the list.
            categories.ItemsSource = new[] { UiStrings.T("Alle Kategorien", "All categories")}.Concat(Visible().Select(a => a.Category).Distinct().Order()).ToArray();
            categories.SelectedIndex = 0;
        }
        void Display()
        {
            items.Children.Clear();
            // The search term is compared with the name, description, tags and category together.
            // The separate category filter must also match.
            var term = query.Text.Trim();
            foreach (var asset in Visible().Where(a =>
                ShortcutHelp.Matches(term, "", a.Name + " " + a.Description + " " + string.Join(' ', a.Tags ?? []), a.Category) &&
                (categories.SelectedIndex <= 0 || Equals(categories.SelectedItem, a.Category))))
            {
                var includedFont = fonts && FontCatalog.IsIncludedAsset(asset);
                var supported = AssetCatalog.Supports(asset, AppVersion);
                // Matches on id and version together, so an older local copy of an updated asset
                // counts as not installed. That disables the use, play-to-add and drag actions
                // until the new version is downloaded.
                var installed = local.FirstOrDefault(l => l.Asset.Id == asset.Id && l.Asset.Version == asset.Version);
                // The card's own actions use, import and play a sample of this asset.
                var catalogCard = new CatalogCard { window = this, kind = kind, asset = asset, local = local, info = info };
                var card = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                var border = new Border { Padding = new Thickness(9), CornerRadius = new CornerRadius(7),
                    Background = (Brush)FindResource("StudioRaised"), Child = card, Margin = new Thickness(0, 0, 0, 5) };
                items.Children.Add(border);
                card.Children.Add(new TextBlock { Text = asset.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = asset.Category + " · " + FormatSize(asset.Files.Sum(f => f.Size)) + (asset.Duration is { } d ? " · " + d.ToString("0.##") + " s" : ""), FontSize = 10, Margin = new Thickness(0, 5, 0, 5) });
                card.Children.Add(new TextBlock { Text = asset.Description, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 3, 0, 7) });
                if (!supported) card.Children.Add(new TextBlock { Text = UiStrings.T("Update erforderlich · ab Studio ", "Update required · Studio ")+asset.MinimumVersion, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gold });
                if (fonts) {
                    var sample = new TextBlock {
                        Text = asset.PreviewText ?? "The quick brown fox jumps over the lazy dog.\nABC abc 0123456789",
                        TextWrapping = TextWrapping.Wrap, FontSize = 18, Margin = new Thickness(0, 6, 0, 8) };
                    // An installed font is resolved from its own file at Paths[0]. Otherwise only
                    // a family the system already has gets a live preview.
                    if (installed is not null)
                        sample.FontFamily = FontCatalog.Resolve(new CueStyle(asset.Family, 48, "#FFFFFF", "#B0000000",
                            false, false, false, 50, 90, "center", "auto", "center", 94, installed.Paths[0], false));
                    else if (FontCatalog.Choices.Any(f => f.Name == asset.Family))
                        sample.FontFamily = FontCatalog.Resolve(new CueStyle(asset.Family, 48, "#FFFFFF", "#B0000000",
                            false, false, false, 50, 90, "center", "auto", "center", 94));
                    else sample.ToolTip = UiStrings.T("Vorschau der Schrift nach dem Download verfügbar.", "Font preview is available after download.");
                    card.Children.Add(sample);
                }
                var actions = new WrapPanel { Orientation = Orientation.Horizontal }; card.Children.Add(actions);
                var licenseButton = new Button { Content = asset.License + " ↗", FontSize = 10, Padding = new Thickness(4), ToolTip = UiStrings.T("Lizenzbedingungen öffnen", "Open license terms") };
                licenseButton.Click += (_, _) => OpenLink(asset.LicenseUrl); actions.Children.Add(licenseButton);
                if (includedFont) card.Children.Add(new TextBlock { Text = UiStrings.T("Mitgeliefert · bereits verfügbar", "Included · already available"), FontSize = 11, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap });
                // A font that ships with the studio can never be downloaded. An asset that needs a
                // newer app version is also disabled.
                var download = new Button { Content = includedFont || installed?.Asset.Version == asset.Version ? "✓" : "↓", ToolTip = includedFont ? UiStrings.T("Diese Schrift ist bereits im Studio enthalten.", "This font is already included in the studio.") : UiStrings.T("Lokal herunterladen · offline nutzbar", "Download locally · available offline"), Width = 30, Padding = new Thickness(2), Margin = new Thickness(4, 0, 0, 0), IsEnabled = supported && !includedFont };
                actions.Children.Add(download);
                download.Click += async (_, _) => {
                    // The button is disabled while a download runs to stop a second click from
                    // starting a parallel download. It is enabled again only on failure, because
                    // success rebuilds every card.
                    download.IsEnabled = false;
                    try { await assetCatalog.DownloadAsync(asset, kind,
                            new Progress<double>(p => info.Text = UiStrings.T("Download: ", "Downloading: ") + asset.Name + " · " + p.ToString("P0")), updateLifetime.Token);
                        // Reloads the installed list before calling Display, because the captured
                        // local list drives the ✓ marks and the use buttons. RegisterLocalFonts
                        // runs first so a new font can be previewed when the cards are rebuilt.
                        local = assetCatalog.Installed(kind); RegisterLocalFonts(); info.Text = UiStrings.T("Lokal verfügbar.", "Available locally."); Display();
                    } catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or UnauthorizedAccessException or InvalidDataException)
                    { info.Text = UiStrings.T("Download fehlgeschlagen: ", "Download failed: ")+ex.Message; download.IsEnabled = true; }
                };
                if ((kind is CatalogKind.Templates or CatalogKind.Presets) && installed is not null && supported) {
                    var use = new Button { Content = UiStrings.T(kind == CatalogKind.Templates ? "Als neues Projekt öffnen" : "Voreinstellungen anzeigen", kind == CatalogKind.Templates ? "Open as new project" : "Show presets"), Margin = new Thickness(4, 0, 0, 0) };
                    actions.Children.Add(use);
                    // A preset pack lists its presets; a generator is used as the project's content.
                    if (kind == CatalogKind.Presets) use.Click += (_, _) => OpenPreset(installed);
                    else use.Click += catalogCard.Use;
                }
                if (kind == CatalogKind.Sounds)
                {
                    var play = new Button { Content = "▶", Width = 30, Padding = new Thickness(2), Margin = new Thickness(4, 0, 0, 0), ToolTip = UiStrings.T("Hörprobe abspielen / stoppen", "Play / stop sample") };
                    actions.Children.Add(play);
                    // The play button is added even when nothing is installed; the sample then comes
                    // from the library and is deleted again after playing.
                    play.Click += catalogCard.Preview;
                    if (installed is not null)
                    {
                        var add = new Button { Content = "+", Width = 30, Padding = new Thickness(2), Margin = new Thickness(4, 0, 0, 0),
                            ToolTip = UiStrings.T("Als Audiospur hinzufügen oder in die Zeitleiste ziehen", "Add audio track or drag into timeline") };
                        actions.Children.Add(add);
                        add.Click += catalogCard.Import;
                        WireAssetDrag(border, installed.Paths[0]);
                    }
                }
            }
            // A placeholder is shown when nothing matches, so the scroll area never looks blank.
            if (items.Children.Count == 0) items.Children.Add(new TextBlock { Text = UiStrings.T(fonts ? "Noch keine Schriften geladen. Bibliothek aktualisieren, sobald der Serverkatalog bereitsteht." : "Hier erscheinen verfügbare Downloads. Bibliothek aktualisieren, um neue Inhalte zu laden.", fonts ? "No fonts loaded yet. Refresh when the server catalog is available." : "Available downloads appear here. Refresh the library to load new content.") , TextWrapping = TextWrapping.Wrap});
        }
        async Task RefreshCatalog()
        {
            refresh.IsEnabled = false;
            info.Text = UiStrings.T("Bibliothek wird geladen …", "Loading library …");
            // The manifest is replaced only when the refresh succeeds. On failure the previous
            // manifest and the local files stay visible.
            try { manifest = await assetCatalog.RefreshAsync(kind, UiStrings.English, updateLifetime.Token); RebuildCategories(); Display(); info.Text = UiStrings.T("Bibliothek aktualisiert.", "Library refreshed."); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or InvalidDataException)
            { info.Text = UiStrings.T("Server nicht erreichbar oder Katalog ungültig. Lokale Dateien bleiben verfügbar.", "Server unavailable or invalid catalog. Local files remain available."); }
            finally { refresh.IsEnabled = true; }
        }
        // Each refresh replaces the manifest and then rebuilds both the categories and the cards.
        refresh.Click += async (_, _) => await RefreshCatalog();
        query.TextChanged += (_,_) => Display(); categories.SelectionChanged += (_,_) => Display();
        RebuildCategories();
        Modal(title, new FrameworkElement[] { header, categories, new ScrollViewer { Content = items, Height = 330 }, info }, labels: true);
        // Modal is called before the refresh is awaited, so locally installed items show straight
        // away while the server catalog loads.
        await RefreshCatalog();
    }

    /// <summary>
    /// An installed preset pack opens as the list of its presets on the asset page; picking one
    /// places it like a personal preset.
    /// </summary>
    private void OpenPreset(InstalledAsset installed)
    {
        var rows = new PresetRows { installed = installed };
        try { ShowLocalAssets(installed.Paths.SelectMany(PersonalLibrary.ReadFile).Select(rows.ToRow).ToArray()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        { Status = UiStrings.T("Voreinstellungen konnten nicht gelesen werden: ", "Could not read presets: ") + error.Message; }
    }

    /// <summary>
    /// Shows the content in an owned dialog without waiting for it to close, so the caller can
    /// go on filling it. With labels, text blocks in the content wrap like dialog text.
    /// </summary>
    private void Modal(string title, FrameworkElement[] content, bool labels = false)
    {
        var dialog = new StudioDialog(this, title, 620);
        foreach (var element in content)
        {
            if (labels && element is TextBlock label) { label.TextWrapping = TextWrapping.Wrap; label.Margin = new Thickness(0, 0, 0, 10); }
            dialog.Body.Children.Add(element);
        }
        dialog.FixedActions(dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close));
        dialog.Show();
    }
}
