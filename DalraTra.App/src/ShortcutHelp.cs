using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// The keyboard and mouse reference, and the search rule every filtered studio list shares.
/// </summary>
internal static class ShortcutHelp
{
    /// <summary>
    /// A blank query matches everything. Otherwise every word of the query must appear, ignoring
    /// case, in the gesture, the text or the category, so "ctrl s" finds "Ctrl+S".
    /// </summary>
    public static bool Matches(string query, string gesture, string text, string category)
    {
        var fields = new[] { gesture, text, category };
        return query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(term =>
            fields.Any(field => CultureInfo.InvariantCulture.CompareInfo.IndexOf(field ?? "", term, CompareOptions.IgnoreCase) >= 0));
    }

    /// <summary>
    /// Keyboard rows show the current keymap, so the page is built anew after the shortcuts
    /// change. Mouse rows are grouped by their section in the order the table lists them.
    /// </summary>
    public static UIElement Create()
    {
        var page = new StackPanel();
        page.Children.Add(Heading(UiStrings.T("Tastatur", "Keyboard")));
        foreach (var shortcut in StudioShortcuts.All)
            page.Children.Add(Row(StudioShortcuts.Gesture(shortcut.Command) is { Length: > 0 } gesture ? gesture : UiStrings.T("Nicht belegt", "Unassigned"), UiStrings.T(shortcut.German, shortcut.English)));
        foreach (var section in StudioPointerBindings.All.GroupBy(binding => binding.Section))
        {
            page.Children.Add(Heading(UiStrings.T("Maus · ", "Mouse · ") + section.Key switch
            {
                "Timeline" => UiStrings.T("Zeitleiste", "Timeline"),
                "Tracks" => UiStrings.T("Spuren", "Tracks"),
                "Preview" => UiStrings.T("Vorschau", "Preview"),
                _ => section.Key
            }));
            foreach (var binding in section) page.Children.Add(Row(binding.Gesture, UiStrings.T(binding.German, binding.English)));
        }
        return page;
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) };

    private static DockPanel Row(string gesture, string text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var key = new TextBlock { Text = gesture, Width = 170, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(key, Dock.Left);
        row.Children.Add(key);
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        return row;
    }
}
