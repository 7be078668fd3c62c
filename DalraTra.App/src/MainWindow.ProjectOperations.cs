/*
 * Opens a project file into the window, clears the project, and decides whether the window may
 * close. Loading reads the file on a worker thread, then on the UI thread frees the preview's
 * frame cache, restores the timeline, rebuilds undo and redo from the stored history, and takes
 * the save location, options and saved signature from the recovery location. SetProjectBusy
 * brackets the load, and the finally block resumes the preview and clears busy even when loading
 * fails. Closing cancels itself while a capture is armed, work is running or content is unsaved,
 * and re-issues Close later through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private async Task<bool> LoadProjectPathAsync(string path, bool recovering = false, bool template = false)
    {
        // Busy is set before any work so the preview pauses and bound commands update first; the
        // finally block always sets it back.
        SetProjectBusy(true);
        using var progress = new ProjectOperationProgress(this, false);
        try
        {
            // The read runs off the UI thread, and each source is resolved through captureRegistry
            // first and then through assetCatalog.
            var project = await Task.Run(() => DalraTra.Core.ProjectStorage.LoadAsync(
                path,
                Path.Combine(SettingsDirectory, "ProjectMedia"),
                progress: progress.Progress,
                resolveSource: source => assetCatalog.Resolve(captureRegistry.Resolve(source))));
            progress.Update(new("restore", null, 0, 0, 0, 0));
            // Yielding at Render priority lets the "restore" progress be drawn before the restore
            // blocks the UI thread.
            await Dispatcher.Yield(DispatcherPriority.Render);
            // The frame cache is released before the timeline is replaced; ResumeAfterExport in
            // the finally block pairs with it.
            await Preview.ReleaseFrameCacheForExportAsync();
            RestoreProject(project);
            // History is replaced, not merged; a project without stored history ends up with empty
            // undo and redo stacks.
            undo.Clear(); redo.Clear();
            undo.AddRange(ProjectContent.EditingHistory(project.History?.Undo ?? [], project));
            redo.AddRange(ProjectContent.EditingHistory(project.History?.Redo ?? [], project));
            var location = ProjectRecoveryLocation.Resolve(project, path, preferences, Path.GetDirectoryName(recoveryPath), recovering);
            // A recovered file keeps the signature from its recovery location; any other load
            // takes the signature of the state just restored, so it starts out matching the saved
            // state.
            savedSignature = location.IsRecovery ? location.SavedSignature : ProjectContent.Signature(CaptureProject());
            historyFeedback = null; NotifyHistory();
            currentProjectPath = location.ProjectPath; currentSaveOptions = location.SaveOptions;
            loadedRecoveryPath = location.IsRecovery ? Path.GetFullPath(path) : null;
            // A template opens as an untitled project: no path, default save options, no saved
            // signature, no recovery link, and stored preferences are left as they are.
            if (template)
            {
                currentProjectPath = null;
                currentSaveOptions = new(false, true, true, true, true, true);
                savedSignature = null;
                loadedRecoveryPath = null;
            }
            else
            {
                preferences = location.Preferences;
                SavePreferences();
            }
            // The dialog lists at most the first 12 offline source paths.
            if (project.Sources.Any(s => s.IsOffline))
                StudioDialog.Info(this, UiStrings.T("Quellen fehlen", "Missing sources"), UiStrings.T("Die Anordnung wurde vollständig geladen. Fehlende oder veränderte Quellen sind als offline markiert. Per Rechtsklick auf den Cue kannst du Bibliotheks-Sounds herunterladen oder die passende Datei zuordnen. Sounds werden nicht automatisch geladen.", "The full arrangement was loaded. Missing or changed sources are marked offline. Right-click a cue to download library sounds or relink the matching file. Sounds are never downloaded automatically.") + "\n\n" + string.Join("\n", project.Sources.Where(s => s.IsOffline).Take(12).Select(s => s.FilePath)));
            Status = !location.IsRecovery
                ? UiStrings.T("Projekt geöffnet: ", "Project opened: ") + path
                : currentProjectPath is string saveLocation
                    ? UiStrings.T("Projekt wiederhergestellt · Speicherort: ", "Project recovered · save location: ") + saveLocation
                    : UiStrings.T("Projekt wiederhergestellt. Beim nächsten Speichern einen Speicherort wählen.", "Project recovered. Choose a destination when you next save.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException)
        {
            // Only these exception types become an error dialog and a false result; any other
            // exception faults the returned task.
            ShowProjectError(ex);
            return false;
        }
        finally { Preview.ResumeAfterExport(); SetProjectBusy(false); }
    }

    private void ResetProject()
    {
        // Reset is refused while a capture is armed or work is running.
        if (armedCapture != null || IsBusy) return;
        if (StudioDialog.Choose(this, UiStrings.T("Projekt zurücksetzen", "Reset project"), UiStrings.T("Projekt leeren? Originaldateien bleiben erhalten. Undo kann dies rückgängig machen.", "Clear this project? Source files are kept. Undo can restore it."), UiStrings.T("Zurücksetzen", "Reset"), UiStrings.T("Abbrechen", "Cancel")) != 0) return;
        // The current state goes into history before the blank project replaces it, which is what
        // lets Undo bring it back.
        Remember(CaptureProject());
        RestoreProject(new ProjectTimeline().Capture("Unbenanntes Projekt", []));
        currentProjectPath = null; currentSaveOptions = null; savedSignature = null;
        Status = UiStrings.T("Projekt zurückgesetzt. Undo stellt es wieder her.", "Project reset. Undo restores it.");
    }

    private async void Project_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Pushes a pending edit of the name box into its binding so the unsaved check below sees
        // it.
        ProjectNameInput.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        // allowClose is only set after the user has confirmed, so the Close re-issued below passes
        // straight through.
        if (allowClose) return;
        if (armedCapture != null)
        {
            // Cancel must be set before the first await, because the window reads it as soon as
            // the handler returns there.
            e.Cancel = true;
            await EndCaptureAsync();
            // Close is queued again only if the capture has actually ended.
            if (armedCapture == null) Dispatcher.BeginInvoke(Close);
            return;
        }
        if (IsBusy)
        {
            e.Cancel = true;
            StudioDialog.Info(this, "Video Studio", UiStrings.T("Bitte den laufenden Vorgang zuerst beenden oder den Import abbrechen.", "Please finish the current operation or cancel the import first."));
            return;
        }
        StoreHistory(Timeline.Selection);
        if (!HasUnsavedContent) return;
        e.Cancel = true;
        // BeginInvoke queues the new Close until this Closing handler has finished instead of
        // calling Close from inside it.
        if (await ConfirmUnsavedAsync()) { allowClose = true; Dispatcher.BeginInvoke(Close); }
    }

    private void SetProjectBusy(bool busy)
    {
        if (busy) Preview.Pause();
        projectBusy = busy;
        NotifyHistory(); Notify(nameof(IsBusy)); Notify(nameof(CanImport)); Notify(nameof(HasSelection));
        Notify(nameof(CanPlay)); Notify(nameof(CanChangePreview));
    }

    private void ShowProjectError(Exception ex)
    {
        StudioDialog.Info(this, "Video Studio", UiStrings.T("Der Vorgang konnte nicht abgeschlossen werden.\n\n", "The operation could not be completed.\n\n") + UiStrings.Error(ex.Message));
    }
}
