/*
 * Shows a non-modal progress dialog while a project is saved or opened, and renders
 * ProjectStorageProgress reports into it. Reports arrive through Progress, which posts them to the
 * thread that created it. Dispose marks the work done, after which reports are ignored and the
 * dialog is closed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ProjectStorageProgress = DalraTra.Core.ProjectStorageProgress;

namespace DalraTra.App;

internal sealed class ProjectOperationProgress : IDisposable
{
    private readonly StudioDialog dialog;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar bar = new() { Height = 10, IsIndeterminate = true, Margin = new(0, 14, 0, 4), Maximum = 1 };
    private bool done;

    internal IProgress<ProjectStorageProgress> Progress { get; }

    internal ProjectOperationProgress(Window owner, bool saving)
    {
        dialog = new StudioDialog(owner,
            UiStrings.T(saving ? "Projekt wird gespeichert" : "Projekt wird geöffnet",
                saving ? "Saving project" : "Opening project"), 560);
        dialog.Text(UiStrings.T(
            "Bitte einen Moment Geduld. Große Mediendateien werden zur Inhaltsprüfung gelesen; dies kann auf externen Laufwerken länger dauern.",
            "Please wait. Large media files are read to verify their contents; external drives may take longer."));
        dialog.Body.Children.Add(status);
        dialog.Body.Children.Add(bar);
        // The user cannot close the dialog until Dispose sets done.
        dialog.Closing += (_, e) => { if (!done) e.Cancel = true; };
        // Because it is created here on the UI thread, reports from background work are posted
        // back to that thread.
        Progress = new Progress<ProjectStorageProgress>(Update);
        dialog.Show();
    }

    internal void Update(ProjectStorageProgress value)
    {
        if (done) return;
        string phase = value.Phase switch
        {
            "verify" => UiStrings.T("Medien prüfen", "Checking media"),
            "copy" => UiStrings.T("Medien einpacken", "Packaging media"),
            "extract" => UiStrings.T("Medien entpacken", "Extracting media"),
            "write" => UiStrings.T("Projektinformationen schreiben", "Writing project data"),
            "restore" => UiStrings.T("Timeline und Vorschau aufbauen", "Restoring timeline and preview"),
            _ => UiStrings.T("Projektinformationen lesen", "Reading project data")
        };
        // The counter shows the item in progress, capped at Total: with Completed 2 and Total 5 it
        // displays 3/5.
        status.Text = phase + (value.Total > 0 ? $" · {Math.Min(value.Completed + 1, value.Total)}/{value.Total}" : "") +
            (value.File is null ? "" : "\n" + Path.GetFileName(value.File));
        // With no known byte length the bar is indeterminate; otherwise it shows Bytes/Length as a
        // fraction, so 50 of 200 bytes gives 0.25.
        bar.IsIndeterminate = value.Length <= 0;
        bar.Value = value.Length > 0 ? (double)value.Bytes / value.Length : 0;
        if (value.Length > 0)
            status.Text += $"\n{value.Bytes / 1_048_576.0:0} / {value.Length / 1_048_576.0:0} MiB";
    }

    public void Dispose()
    {
        done = true;
        dialog.Close();
    }
}
