/*
 * Builds two WPF pieces: a progress panel for a video export, and a font picker.
 * ExportStageProgress stacks three label and bar pairs. The caller drives it with BeginLayer,
 * ReportLayer and CompleteLayer for each layer, then BeginRender, ReportRender, Finalizing and
 * Complete. FontBrowserView filters a font list from FontCatalog, keeps a favourites set that it
 * reads from and writes back to a FontFavorites store, previews sample text and raises
 * SelectionUpdated after each preview refresh. FontBrowser.Show hosts that view in a modal
 * StudioDialog, ties the apply button to CanApply, and returns the chosen font, or null on cancel
 * or on the caught I/O, JSON or data errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Shows current-layer, overall-preparation and render progress, all on 0–100 bars; counts come
/// from the layer total given to the constructor.
/// </summary>
internal sealed class ExportStageProgress : StackPanel
{
    /// <summary>
    /// Expected number of layers; zero makes the preparation bar show 100 at once.
    /// </summary>
    private readonly int count;
    /// <summary>
    /// Layers finished so far; raised only by CompleteLayer and used in every "n / count" text.
    /// </summary>
    private int completed;
    /// <summary>
    /// True only between BeginLayer and CompleteLayer, so stray ReportLayer calls are ignored and a
    /// repeated CompleteLayer cannot count a layer twice.
    /// </summary>
    private bool active;
    internal TextBlock CurrentLabel { get; } = Label();
    internal TextBlock PreparationLabel { get; } = Label();
    internal TextBlock RenderLabel { get; } = Label();
    internal ProgressBar Current { get; } = Bar();
    internal ProgressBar Preparation { get; } = Bar();
    internal ProgressBar Render { get; } = Bar();

    internal ExportStageProgress(int layerCount)
    {
        count = layerCount;
        Children.Add(CurrentLabel);
        Children.Add(Current);
        Children.Add(PreparationLabel);
        Children.Add(Preparation);
        Children.Add(RenderLabel);
        Children.Add(Render);
        CurrentLabel.Text = UiStrings.T("Aktuelle Ebene · wartet auf Vorbereitung", "Current layer · waiting for preparation");
        RenderLabel.Text = UiStrings.T("Video rendern · wartet auf Ebenen", "Render video · waiting for layers");
        Preparation.ToolTip = UiStrings.T("Fortschritt nach Ebenenanzahl. Jede Ebene zählt gleich; daraus wird keine Gesamtrestdauer geschätzt.", "Progress by layer count. Every layer has equal weight; this does not estimate total remaining time.");
        // Sets the preparation bar and label before any layer starts, for example 0 / 3, or 100
        // with the no-layers text when count is 0.
        UpdatePreparation(0);
    }

    /// <summary>
    /// Shows the 1-based number of the layer about to run: with 2 of 5 done it reads "3 / 5". It
    /// does not change completed.
    /// </summary>
    internal void BeginLayer(string name)
    { active = true; Current.Value = 0; CurrentLabel.Text = UiStrings.T($"Aktuelle Ebene {completed + 1} / {count}: ", $"Current layer {completed + 1} / {count}: ") + name; }
    /// <summary>
    /// Uses the caller's index and total, not count, and never touches active. The fraction is
    /// clamped to 0..1, so 0.456 gives 45.6 on the bar and "46 %" in the text.
    /// </summary>
    internal void SourceVerification(int index, int total, string name, double fraction) { Current.Value = Math.Clamp(fraction, 0.0, 1.0) * 100; CurrentLabel.Text = UiStrings.T($"Quelldatei prüfen · {index} / {total} · {Current.Value:0} %: ", $"Checking source file · {index} / {total} · {Current.Value:0} %: ") + name; RenderLabel.Text = UiStrings.T("Video rendern · wartet auf Quellenprüfung", "Render video · waiting for source verification"); }
    internal void ReportLayer(double fraction)
    {
        if (!active) return;
        // Capping at 0.99 keeps a layer bar below 100 until CompleteLayer. It also keeps completed
        // + fraction below the next whole layer in the overall bar.
        fraction = Math.Clamp(fraction, 0, 0.99);
        Current.Value = fraction * 100;
        UpdatePreparation(fraction);
    }
    internal void CompleteLayer()
    {
        if (!active) return;
        active = false;
        completed++;
        Current.Value = 100;
        UpdatePreparation(0);
    }
    private void UpdatePreparation(double fraction)
    {
        // Each layer weighs the same: with count 4, completed 1 and fraction 0.5, the bar shows (1
        // + 0.5) / 4 × 100 = 37.5.
        Preparation.Value = count == 0 ? 100 : (completed + fraction) / count * 100;
        PreparationLabel.Text = count == 0
            ? UiStrings.T("Gesamtvorbereitung · keine zusätzlichen Ebenen", "Overall preparation · no additional layers")
            : UiStrings.T($"Gesamtvorbereitung der Ebenen · {completed} / {count} abgeschlossen", $"Overall layer preparation · {completed} / {count} complete");
    }
    internal void BeginRender()
    {
        CurrentLabel.Text = UiStrings.T("Ebenenvorbereitung abgeschlossen", "Layer preparation complete");
        Current.Value = 100;
        // Clears any indeterminate state left from an earlier Finalizing, then resets the render
        // bar to 0 through ReportRender. Neither active nor completed is checked here.
        Render.IsIndeterminate = false;
        ReportRender(0);
    }
    /// <summary>
    /// Clamps to 0..99, so 0.5 shows 50 % and 1.0 shows 99 %; only Complete sets 100.
    /// </summary>
    internal void ReportRender(double fraction) { Render.Value = Math.Clamp(fraction * 100, 0, 99); RenderLabel.Text = UiStrings.T($"Video rendern · {Render.Value:0} %", $"Render video · {Render.Value:0} %"); }
    internal void Finalizing()
    {
        // Switches to a moving indeterminate bar, because no fraction is reported while the file
        // is finalized; Complete switches it back.
        Render.IsIndeterminate = true;
        RenderLabel.Text = UiStrings.T("Videodatei fertigstellen …", "Finalizing video file …");
    }
    internal void Complete()
    {
        Render.IsIndeterminate = false;
        Render.Value = 100;
        RenderLabel.Text = UiStrings.T("Videoexport abgeschlossen · 100 %", "Video export complete · 100 %");
    }
    /// <summary>
    /// Factory methods used by the property initializers, so each label and bar property gets its
    /// own control.
    /// </summary>
    private static TextBlock Label() => new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private static ProgressBar Bar() => new() { Minimum = 0, Maximum = 100, Height = 10, Margin = new(0, 7, 0, 9) };
}

/// <summary>
/// Wraps a StudioFont for list binding. Name and Origin are public because the row template binds
/// to them by name. Id may be null, and then the entry can never be a favourite.
/// </summary>
internal sealed class FontBrowserEntry
{
    public FontBrowserEntry(StudioFont font) { Font = font; Id = FontCatalog.FavoriteId(font); }
    internal StudioFont Font { get; }
    internal string? Id { get; }
    public string Name => Font.Name;
    public string Origin => FontCatalog.SourceLabel(Font);
}

internal sealed class FontBrowserView : StackPanel
{
    private readonly Core.FontFavorites storage;
    /// <summary>
    /// Favourite ids compared ordinally; the whole set is replaced only after a successful write.
    /// </summary>
    private HashSet<string> favorites;
    /// <summary>
    /// Unfiltered entries that Refresh filters; Add rebuilds this array.
    /// </summary>
    private FontBrowserEntry[] all;
    private readonly CueStyle style;
    internal TextBox Search { get; } = new() { MaxLength = 200, MinWidth = 100 };
    internal ComboBox Source { get; } = new() { MinWidth = 150 };
    internal CheckBox FavoritesOnly { get; } = new() { Margin = new(0, 8, 0, 8) };
    internal ListBox Fonts { get; } = new() { Height = 190, MinHeight = 100 };
    internal TextBox Sample { get; } = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 1000, Height = 56, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    internal TextBlock Preview { get; } = new() { FontSize = 28, TextWrapping = TextWrapping.Wrap, Margin = new(10) };
    internal TextBlock Information { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    internal TextBlock Count { get; } = new() { Margin = new(0, 5, 0, 5) };
    internal Button Favorite { get; } = new() { Margin = new(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
    internal StudioFont? Selected => (Fonts.SelectedItem as FontBrowserEntry)?.Font;
    /// <summary>
    /// Set only by UpdatePreview from the font inspection, so it is false while nothing is
    /// selected.
    /// </summary>
    internal bool CanApply { get; private set; }
    /// <summary>
    /// Raised at the end of every UpdatePreview, both with and without a selection.
    /// </summary>
    internal event Action? SelectionUpdated;

    internal FontBrowserView(StudioFont? selected, CueStyle style, string sample, Core.FontFavorites storage, IEnumerable<StudioFont>? choices = null)
    {
        this.style = style;
        this.storage = storage;
        // Favourites are read once here; later changes come only from ToggleFavorite.
        favorites = storage.Read().ToHashSet(StringComparer.Ordinal);
        // Explicit choices replace the catalog listing.
        all = (choices ?? FontCatalog.Browse(selected)).Select(f => new FontBrowserEntry(f)).ToArray();
        Children.Add(new TextBlock { Text = UiStrings.T("Schrift suchen", "Find a font"), Margin = new(0, 0, 0, 4) });
        Grid filter = new();
        filter.ColumnDefinitions.Add(new());
        filter.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Search.ToolTip = UiStrings.T("Nach Schriftname suchen", "Search by font name");
        filter.Children.Add(Search);
        // Refresh compares SelectedIndex 1 to 3 directly with the number returned by
        // FontCatalog.Source, and index 0 means no filter, so reordering these items changes what
        // each one filters.
        Source.ItemsSource = new[] { UiStrings.T("Alle Quellen", "All sources"), UiStrings.T("Mitgeliefert", "Included"), UiStrings.T("Installiert", "Installed"), UiStrings.T("Eigene / Downloads", "Custom / downloads") };
        Source.SelectedIndex = 0;
        Source.Margin = new(8, 0, 0, 0);
        Source.ToolTip = UiStrings.T("Schriftquelle filtern", "Filter font sources");
        Grid.SetColumn(Source, 1);
        filter.Children.Add(Source);
        Children.Add(filter);
        FavoritesOnly.Content = UiStrings.T("★ Nur Favoriten", "★ Favourites only");
        Children.Add(FavoritesOnly);
        Fonts.SetResourceReference(BackgroundProperty, "StudioBackground");
        Fonts.SetResourceReference(Control.ForegroundProperty, "StudioText");
        Fonts.SetResourceReference(Control.BorderBrushProperty, "StudioLine");
        Fonts.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "FontBrowserItem");
        ScrollViewer.SetHorizontalScrollBarVisibility(Fonts, ScrollBarVisibility.Disabled);
        // Recycling virtualization builds containers only for visible rows. CanContentScroll must
        // be true for the ScrollViewer to virtualize.
        VirtualizingPanel.SetIsVirtualizing(Fonts, true);
        VirtualizingPanel.SetVirtualizationMode(Fonts, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(Fonts, true);
        // Each row is a stack with the font name, trimmed with an ellipsis and shown in full as a
        // tooltip, above a smaller, faded source label.
        FrameworkElementFactory rowFactory = new(typeof(StackPanel));
        rowFactory.SetValue(MarginProperty, new Thickness(4));
        FrameworkElementFactory nameFactory = new(typeof(TextBlock));
        nameFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(FontBrowserEntry.Name)));
        nameFactory.SetBinding(ToolTipProperty, new Binding(nameof(FontBrowserEntry.Name)));
        nameFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        rowFactory.AppendChild(nameFactory);
        FrameworkElementFactory originFactory = new(typeof(TextBlock));
        originFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(FontBrowserEntry.Origin)));
        originFactory.SetValue(TextBlock.FontSizeProperty, 11d);
        originFactory.SetValue(OpacityProperty, 0.7);
        rowFactory.AppendChild(originFactory);
        Fonts.ItemTemplate = new DataTemplate { VisualTree = rowFactory };
        Children.Add(Fonts);
        Children.Add(Count);
        Children.Add(Favorite);
        Children.Add(new TextBlock { Text = UiStrings.T("Vorschautext · ändert deinen Cue nicht", "Preview text · does not change your cue"), Margin = new(0, 0, 0, 4) });
        // Cuts the sample to the box's 1000-character limit. If character 1000 is a high
        // surrogate, the cut moves back to 999 so a surrogate pair is not split.
        int length = Math.Min(1_000, sample.Length);
        if (length > 0 && length < sample.Length && char.IsHighSurrogate(sample[length - 1])) length--;
        // Empty or whitespace-only text falls back to a fixed sample with umlauts and digits.
        Sample.Text = string.IsNullOrWhiteSpace(sample) ? "Albenia Universe · ÄÖÜ äöü ß · 0123456789" : sample[..length];
        Children.Add(Sample);
        Children.Add(new Border { Background = Brushes.Black, Margin = new(0, 8, 0, 0), Child = new ScrollViewer { Content = Preview, Height = 105, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Preview.Foreground = Brushes.White;
        Children.Add(Information);
        Children.Add(new TextBlock { Text = UiStrings.T("Zeichenprüfung ist keine Garantie für jede Ligatur oder Schriftkombination. Vorschau kontrollieren. Nutzungs- und Weitergaberechte richten sich nach der Schriftlizenz.", "Character coverage does not guarantee every ligature or script combination. Check the preview. Font licensing governs usage and redistribution."), TextWrapping = TextWrapping.Wrap, Opacity = 0.75, Margin = new(0, 8, 0, 0) });
        // Filter changes rebuild the list; selection and sample changes only redraw the preview.
        Search.TextChanged += (_, _) => Refresh();
        Source.SelectionChanged += (_, _) => Refresh();
        FavoritesOnly.Checked += (_, _) => Refresh();
        FavoritesOnly.Unchecked += (_, _) => Refresh();
        Fonts.SelectionChanged += (_, _) => UpdatePreview();
        Sample.TextChanged += (_, _) => UpdatePreview();
        Favorite.Click += (_, _) => ToggleFavorite();
        // Runs after the handlers are attached, so the initial selection, preview and CanApply are
        // set before the dialog subscribes to SelectionUpdated.
        Refresh(selected);
    }

    internal void Refresh(StudioFont? preferred = null)
    {
        // With no font given, the current selection is kept if it still passes the filters;
        // otherwise the selection becomes empty.
        preferred ??= Selected;
        string query = Search.Text.Trim();
        // A font stays only if all three tests pass: its name contains the query, ignoring case
        // under the current culture (an empty query matches every name); its source matches,
        // unless index 0 is chosen; and, when favourites-only is checked, it has a non-null Id in
        // the set.
        FontBrowserEntry[] visible = all.Where(e => e.Font.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            && (Source.SelectedIndex <= 0 || (int)FontCatalog.Source(e.Font) == Source.SelectedIndex)
            && (!FavoritesOnly.IsChecked.GetValueOrDefault() || e.Id is not null && favorites.Contains(e.Id))).ToArray();
        Fonts.ItemsSource = visible;
        // Fonts are matched with ==; if none matches, the selection is cleared.
        Fonts.SelectedItem = visible.FirstOrDefault(e => e.Font == preferred);
        Count.Text = visible.Length == 0 ? UiStrings.T("Keine passenden Schriften. Suche oder Filter ändern.", "No matching fonts. Change the search or filter.") : visible.Length + UiStrings.T(" Schriften", " fonts");
        // Called directly so the preview and CanApply update even when the selected item did not
        // change.
        UpdatePreview();
    }
    internal void Add(StudioFont font)
    {
        // Rebuilds the list from FontCatalog.Browse with the new font and clears all filters, so
        // the loaded font is visible and selected.
        all = FontCatalog.Browse(font).Select(f => new FontBrowserEntry(f)).ToArray();
        Search.Text = "";
        Source.SelectedIndex = 0;
        FavoritesOnly.IsChecked = false;
        Refresh(font);
    }

    internal void ToggleFavorite()
    {
        // Works only on a selected entry that has an Id and passes inspection, just as the
        // button's enabled state requires.
        if (Fonts.SelectedItem is not FontBrowserEntry { Id: { } id } || !CanApply) return;
        // Edits a copy, so the live set and list change only after storage.Write succeeds; if the
        // write fails, the error stays in Information and the favourites stay as they were.
        HashSet<string> next = new(favorites, StringComparer.Ordinal);
        if (!next.Remove(id)) next.Add(id);
        try { storage.Write(next); favorites = next; Refresh(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { Information.Text = UiStrings.T("Favorit konnte nicht gespeichert werden: ", "Could not save favourite: ") + ex.Message; }
    }

    private void UpdatePreview()
    {
        // Resets both flags first, so every path below starts from the disabled state.
        CanApply = false;
        Favorite.IsEnabled = false;
        if (Fonts.SelectedItem is not FontBrowserEntry entry)
        {
            Preview.Text = "";
            Information.Text = UiStrings.T("Bitte eine Schrift auswählen.", "Please select a font.");
            Favorite.Content = UiStrings.T("☆ Als Favorit merken", "☆ Add to favourites");
            SelectionUpdated?.Invoke();
            return;
        }
        var inspection = FontCatalog.Inspect(entry.Font, style, Sample.Text);
        CanApply = inspection.Available;
        // Resolves the family from a copy of the style with this font's name and file. An
        // unavailable font falls back to Segoe UI so the text still shows.
        Preview.FontFamily = inspection.Available ? FontCatalog.Resolve(style with { Font = entry.Font.Name, FontFile = entry.Font.File }) : new("Segoe UI");
        Preview.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
        Preview.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        Preview.Text = Sample.Text;
        Information.Text = inspection.Message;
        // Fonts without an Id, or that fail inspection, cannot be toggled as favourites.
        Favorite.IsEnabled = CanApply && entry.Id is not null;
        Favorite.Content = entry.Id is not null && favorites.Contains(entry.Id) ? UiStrings.T("★ Aus Favoriten entfernen", "★ Remove from favourites") : UiStrings.T("☆ Als Favorit merken", "☆ Add to favourites");
        SelectionUpdated?.Invoke();
    }
}

/// <summary>
/// Modal entry point for picking a font for a cue style.
/// </summary>
internal static class FontBrowser
{
    internal static StudioFont? Show(Window owner, CueStyle style, string text, string settingsDirectory)
    {
        try
        {
            StudioDialog dialog = new(owner, UiStrings.T("Schriften durchsuchen", "Browse fonts"), 750);
            // Favourites are kept in font-favorites.json inside the settings directory, and the
            // starting font comes from FontCatalog.EnsureChoice.
            var view = new FontBrowserView(FontCatalog.EnsureChoice(style), style, text, new(Path.Combine(settingsDirectory, "font-favorites.json")));
            dialog.Body.Children.Add(view);
            // Set only by the apply action, so any other way of closing returns null.
            StudioFont? result = null;
            // FontCatalog.Load uses the dialog as owner; a null result adds nothing.
            Button import = dialog.Button(UiStrings.T("TTF / OTF laden …", "Load TTF / OTF …"), () => { var font = FontCatalog.Load(dialog); if (font is not null) view.Add(font); }, secondary: true);
            // Starts from the view's current CanApply, because the view's first SelectionUpdated
            // ran before this button existed. The click checks CanApply and the selection again
            // before closing.
            var apply = dialog.Button(UiStrings.T("Schrift übernehmen", "Use font"), () => { if (view.CanApply && view.Selected is { } font) { result = font; dialog.DialogResult = true; } }, enabled: view.CanApply);
            Button cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, secondary: true);
            view.SelectionUpdated += () => apply.IsEnabled = view.CanApply;
            dialog.FixedActions(import, apply, cancel);
            dialog.Loaded += (_, _) => view.Search.Focus();
            // ShowDialog returns true only when the apply action set DialogResult; Cancel and the
            // window close give null.
            return dialog.ShowDialog() == true ? result : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.IO.InvalidDataException)
        {
            // Covers exceptions from anywhere in the try block, including reading the favourites
            // file and listing fonts while the view is built, and reports them instead of opening
            // the picker.
            StudioDialog.Info(owner, "Video Studio", UiStrings.T("Schriften konnten nicht geöffnet werden: ", "Could not open fonts: ") + ex.Message);
            return null;
        }
    }
}
