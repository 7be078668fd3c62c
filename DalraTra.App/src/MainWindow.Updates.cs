/*
 * Shows the result of an update in a modal dialog with an optional button to restore the previous
 * beta. The button appears only when that release is older than the running version. Clicking it
 * only sets a flag and closes the dialog, and the rollback flow runs after the dialog has
 * returned.
 */
using System.Windows;

namespace DalraTra.App;

public partial class MainWindow
{
    // A rollback is deliberately optional at every update-result dialog.
    private System.Windows.Controls.Button? RollbackButton(StudioDialog dialog, Action choose)
    {
        // Returns null when there is nothing older to restore, so callers simply get no button.
        if (!RollbackRelease.IsOlderThan(AppVersion)) return null;
        return dialog.Button(UiStrings.T("Vorherige Beta wiederherstellen …", "Restore previous beta …"), choose, isDefault: false);
    }

    private async Task ShowUpdateResultAsync(string title, string message)
    {
        var result = new StudioDialog(this, title, 600);
        result.Text(message);
        bool rollback = false;
        RollbackButton(result, () => { rollback = true; result.Close(); });
        result.Button(UiStrings.T("Schließen", "Close"), result.Close, isDefault: true);
        result.ShowDialog();
        if (rollback) await ShowRollbackAsync();
    }
}
