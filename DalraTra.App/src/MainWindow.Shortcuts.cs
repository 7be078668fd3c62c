using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private static string KeymapPath => Path.Combine(SettingsDirectory, "keymap.json");

    /// <summary>
    /// A damaged keymap leaves the default shortcuts in place and says so in the status line.
    /// </summary>
    private void LoadKeymap()
    {
        try { StudioShortcuts.Keymap.Load(KeymapPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        { Status = UiStrings.T("Eigene Tastaturbelegung konnte nicht geladen werden: ", "Custom shortcuts could not be loaded: ") + error.Message; }
        UpdateShortcutHints();
    }

    /// <summary>
    /// Tooltips that name a key and the global capture keys follow the current keymap and language,
    /// so a changed shortcut shows and works at once.
    /// </summary>
    private void UpdateShortcutHints()
    {
        Application.Current.Resources["UiText55"] = UiStrings.T("Rückgängig · ", "Undo · ") + StudioShortcuts.Gesture("Undo");
        Application.Current.Resources["UiText56"] = UiStrings.T("Wiederholen · ", "Redo · ") + StudioShortcuts.Gesture("Redo");
        RefreshCaptureHotkeys();
    }

    /// <summary>
    /// Key presses are read in the preview phase, so a key button that is recording never turns
    /// Space or Enter into a click of its own.
    /// </summary>
    private void ConfigureShortcuts()
    {
        StudioDialog dialog = new(this, UiStrings.T("Tastaturbelegung ändern", "Customize shortcuts"), 700);
        dialog.Text(UiStrings.T("Auf eine Taste klicken und die neue Kombination drücken. ↺ stellt die Standardbelegung wieder her.", "Click a key and press the new combination. ↺ restores the default."));
        ShortcutEditor editor = new()
        {
            owner = this,
            dialog = dialog,
            rows = new StackPanel(),
            search = new TextBox { ToolTip = UiStrings.T("Befehl oder Taste suchen", "Search command or key"), Margin = new Thickness(0, 0, 0, 8) }
        };
        dialog.Body.Children.Add(editor.search);
        dialog.Body.Children.Add(editor.rows);
        editor.search.TextChanged += editor.OnSearchChanged;
        dialog.PreviewKeyDown += editor.OnKeyDown;
        dialog.FixedActions(
            dialog.Button(UiStrings.T("Importieren …", "Import …"), editor.ImportKeymap),
            dialog.Button(UiStrings.T("Exportieren …", "Export …"), editor.ExportKeymap),
            dialog.Button(UiStrings.T("Alle zurücksetzen …", "Reset all …"), editor.ResetKeymap),
            dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close));
        editor.Rebuild();
        dialog.ShowDialog();
    }
}
