/*
 * Keeps a rolling internal backup of the session, offers to recover a backup left by a session
 * that did not close normally, and lets the user delete old backups. An exclusively opened
 * ".running" file marks this session as live, and the Closed handler disposes it and writes a
 * ".closed" marker next to the recovery file. Timer ticks call SaveRecoveryAsync, which captures
 * the session together with its save origin and writes it through recoveryCheckpoint into
 * WriteRecoveryAsync; during a capture the same state is also mirrored into the media folder.
 * recoveryReady blocks every save until the startup scan has run, and an export pauses autosave
 * through ConfirmExportCheckpointAsync.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private void InitializeRecovery()
    {
        recoveryTimer.Tick += async (_, _) =>
        {
            // A tick is skipped while anything is mid-edit or paused, or autosave is off; the next
            // tick tries again.
            if (recoveryReady && preferences.AutosaveEnabled && !IsBusy && !restoring && !choosingColour && !Preview.IsEditing && !Timeline.IsInteracting && !recoveryCheckpoint.IsPaused) await SaveRecoveryAsync();
        };
        Closed += (_, _) =>
        {
            // The timer stops first so no save runs during shutdown; the marker holds a round-trip
            // "O" timestamp, and file errors are ignored so closing is never blocked.
            recoveryTimer.Stop();
            recoveryLease?.Dispose();
            try { if (File.Exists(recoveryPath)) File.WriteAllText(recoveryPath + ".closed", DateTime.Now.ToString("O")); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    // Any unfinished temporary backup is recovered into a blank project. A
    // distinct active owner lease protects sessions that are already running.
    private async Task StartRecoveryAsync()
    {
        var directory = Path.GetDirectoryName(recoveryPath)!;
        try
        {
            Directory.CreateDirectory(directory);
            // CreateNew with FileShare.None throws IOException if this lease file already exists;
            // the catch then shows a status message, and recoveryReady stays false with the timer
            // stopped, so this session never autosaves.
            recoveryLease = new FileStream(recoveryPath + ".running", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // At startup only this session's own recovery file is passed in, whereas RecoveryFiles
            // also passes the loaded recovery file and the project path.
            var backups = new RecoveryBackupFiles(directory, [recoveryPath]);
            string? previous = null; FileStream? retained = null;
            // The first backup that is neither closed nor active and can be leased is taken, and
            // the loop stops there; later candidates are not offered in this run.
            foreach (var backup in backups.Scan().Where(b => !b.Closed && !b.Active))
                if ((retained = backups.TryLease(backup.Path, true)) is not null) { previous = backup.Path; break; }
            // The lease on the chosen backup is held through the dialog and the load, and the
            // using block releases it afterwards; a null lease is allowed. Choosing Later writes
            // no marker.
            using (retained)
                if (previous is not null && StudioDialog.Choose(this, UiStrings.T("Projekt wiederherstellen", "Recover project"), UiStrings.T("Eine automatische Sicherung aus einer nicht regulär geschlossenen Sitzung ist vorhanden. Wiederherstellen?", "An automatic backup from a session that did not close normally is available. Recover it?"), UiStrings.T("Wiederherstellen", "Recover"), UiStrings.T("Später", "Later")) == 0)
                    if (await LoadProjectPathAsync(previous, true))
                    { recoveryReady = true; await SaveRecoveryAsync(true); if (File.Exists(recoveryPath)) File.WriteAllText(previous + ".closed", "Recovered into " + recoveryPath); }
            // Set whatever the user chose, so autosave runs even when nothing was recovered.
            recoveryReady = true;
            recoveryTimer.Start();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status = UiStrings.T("Automatische Sicherung nicht verfügbar: ", "Automatic backup unavailable: ") + ex.Message; }
    }

    /// <summary>
    /// The recovery timer runs only while autosave is on, and only after the startup recovery scan
    /// has started it once.
    /// </summary>
    private void StartAutosave()
    {
        if (recoveryReady && preferences.AutosaveEnabled) recoveryTimer.Start();
        else recoveryTimer.Stop();
    }

    private StudioProject CaptureRecoveryProject()
    {
        // Stores the current save path, save options and saved signature with the content, so a
        // load of this backup can restore where and whether the project was saved.
        var project = CaptureSession() with
        {
            Recovery = new ProjectRecoveryOrigin(currentProjectPath, currentSaveOptions, savedSignature),
        };
        if (armedCapture == null) return project;
        // Only an open title capture is embedded in restore metadata.
        double end = Preview.Position;
        // Slots without a title take or a timeline start are skipped; each take is finished at its
        // requested end, or else at the preview position.
        return ProjectRecovery.IncludeTitles(project, captureSlots.Where(s => s.TitleTake != null && s.HasTimelineStart)
            .Select(s => new RecoverableTitles(s.Track.Id, s.Track.CaptureSessionId!.Value, s.Input.Id,
                s.Input.TitleStyle ?? MediaTitleDialog.DefaultStyle, s.Input.Layout, s.TitleTake!.Finish(s.RequestedEnd ?? end))));
    }

    private async Task WriteRecoveryAsync(StudioProject project)
    {
        // Serialising and writing run on a worker thread so the UI stays responsive.
        await Task.Run(() => ProjectRecovery.SaveAsync(recoveryPath, project));
        // Capture projects also keep the exact current state next to the media
        // folder. Internal AppData remains a second durability boundary when
        // that external drive is removed or replaced during the recording.
        if (armedCapture != null && (recoveryMirror is null || recoveryMirror.IsCompleted))
            recoveryMirror = MirrorRecoveryAsync(Path.Combine(CaptureWriteFolder, "Wiederherstellung.palkasvideo.json"), project);
    }

    private async Task SaveRecoveryAsync(bool force = false)
    {
        // An empty project with no capture and no existing recovery file writes nothing, so a
        // blank session leaves no backup; once a recovery file exists, an emptied project is still
        // saved so the file reflects it.
        if (!recoveryReady || (!force && !preferences.AutosaveEnabled) || recoveryCheckpoint.IsPaused || (EmptyProject && armedCapture == null && !File.Exists(recoveryPath))) return;
        try
        {
            var project = CaptureRecoveryProject();
            if (!await recoveryCheckpoint.SaveAsync(project, WriteRecoveryAsync)) return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A failed write only updates the status line, and the timer keeps running.
            Status = UiStrings.T("Automatische Sicherung: ", "Automatic backup: ") + ex.Message;
        }
    }

    /// <summary>
    /// Autosave pauses for the whole export. Changes since the last backup are written first; with
    /// no lease nothing can be written, and a failed write is not hidden either: the user then
    /// decides whether to export without a current backup. A null pause stops the export.
    /// </summary>
    private async Task<RecoveryCheckpoint.Pause?> ConfirmExportCheckpointAsync()
    {
        // The pause is taken before anything else; every path that goes on with the export returns
        // it to the caller, and only the cancel path disposes it here.
        var pause = await recoveryCheckpoint.PauseAsync();
        var project = CaptureRecoveryProject();
        // With no changes since the last backup nothing is written and no question is asked.
        if (!recoveryCheckpoint.HasChanges(project, savedSignature)) return pause;
        try
        {
            // The write has to go through the pause, because SaveRecoveryAsync returns early while
            // the checkpoint is paused. Without a lease, execution falls through to the question.
            if (recoveryLease is not null) { await pause.SaveAsync(project, WriteRecoveryAsync); return pause; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Status = UiStrings.T("Automatische Sicherung: ", "Automatic backup: ") + ex.Message;
        }
        // Choice 0 is "Export anyway"; any other answer cancels.
        if (StudioDialog.Choose(this, UiStrings.T("Ohne aktuelle Sicherung exportieren?", "Export without a current backup?"),
            UiStrings.T("Die Änderungen seit der letzten automatischen Sicherung konnten nicht gesichert werden. Während des Exports pausiert die automatische Sicherung.", "Changes since the last automatic backup could not be saved. Automatic backup pauses during the export."),
            UiStrings.T("Trotzdem exportieren", "Export anyway"), UiStrings.T("Abbrechen", "Cancel")) == 0) return pause;
        pause.Dispose();
        return null;
    }

    private async Task MirrorRecoveryAsync(string path, StudioProject project)
    {
        try
        {
            await Task.Run(() => ProjectRecovery.SaveAsync(path, project));
            // A success clears the remembered warning, so the next failure is reported again.
            recoveryWarning = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The internal checkpoint has already been written; keep capture and
            // polling responsive instead of blocking them on a failed folder copy.
            if (recoveryWarning != ex.Message)
            {
                recoveryWarning = ex.Message;
                Status = UiStrings.T("Medienordner nicht erreichbar. Wiederherstellung bleibt intern gesichert: ", "Media folder unavailable. Recovery remains saved internally: ") + recoveryPath;
            }
        }
    }

    private async Task SaveCompletedCaptureAsync(string folder)
    {
        // Preserve the complete timeline before opening the per-take archive.
        await SaveRecoveryAsync(true);
        // Path and options are read before the checkpoint so it works from the state that existed
        // when the session ended.
        var project = CaptureSession(); var priorPath = currentProjectPath; var priorOptions = currentSaveOptions;
        try
        {
            var save = Task.Run(() => CaptureProjectCheckpoint.SaveAsync(project, folder, priorPath, priorOptions));
            completedCaptureBackup = save;
            // After 10 seconds WaitAsync throws TimeoutException, which the catch below reports;
            // the save itself keeps running and stays reachable through completedCaptureBackup.
            var result = await save.WaitAsync(TimeSpan.FromSeconds(10));
            currentProjectPath = result.ProjectPath; currentSaveOptions = result.SaveOptions;
            // The saved signature moves only when the project itself was written; a backup alone
            // leaves it unchanged.
            if (result.ProjectSaved) savedSignature = ProjectContent.Signature(project);
            // Bring the internal recovery state up to date only after a single
            // canonical project owns the take paths.
            await SaveRecoveryAsync(true);
            Status = result.ProjectSaved
                ? UiStrings.T("Session beendet · Gesamtes Projekt automatisch gesichert: ", "Session finished · complete project automatically saved: ") + result.ProjectPath
                : UiStrings.T("Session beendet · Gesamtes Projekt zusätzlich gesichert: ", "Session finished · complete project additionally backed up: ") + result.BackupPath + UiStrings.T(" · Der Speicherort deines Projektpakets bleibt unverändert.", " · Your project package location remains unchanged.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            // The dialog names the internal recovery file when it exists, and otherwise asks for a
            // manual save.
            StudioDialog.Info(this, UiStrings.T("Aufnahmesicherung", "Recording backup"), UiStrings.T("Die Sicherung im Medienordner konnte noch nicht bestätigt werden.\n", "The media-folder backup could not yet be confirmed.\n") + (File.Exists(recoveryPath) ? UiStrings.T("Interne Wiederherstellung: ", "Internal recovery: ") + recoveryPath : UiStrings.T("Bitte das Projekt jetzt manuell auf einem erreichbaren Laufwerk speichern.", "Please save the project manually to an available drive now.")) + "\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// The current recovery file, the loaded recovery file and the project path are handed over,
    /// with any null entries dropped by OfType.
    /// </summary>
    private RecoveryBackupFiles RecoveryFiles() => new(Path.GetDirectoryName(recoveryPath)!,
        new[] { recoveryPath, loadedRecoveryPath, currentProjectPath }.OfType<string>().ToArray());

    private void ShowRecoveryCleanup(Window owner)
    {
        if (IsBusy || armedCapture is not null) return;
        var dialog = new StudioDialog(owner, UiStrings.T("Temporäre Wiederherstellungssicherungen", "Temporary recovery backups"), 600);
        dialog.Text(UiStrings.T("Hier kannst du alte interne Zustandssicherungen entfernen. Die aktuelle Sicherung und Sicherungen anderer laufender Studio-Sitzungen bleiben geschützt. Aufnahmen, gespeicherte Projekte und Exporte bleiben erhalten.", "Remove old internal state backups here. The current backup and backups of other running studio sessions stay protected. Recordings, saved projects and exports are kept."));
        // Closed sessions are selected by default; unrecovered backups must be selected on
        // purpose.
        var closed = new System.Windows.Controls.CheckBox { IsChecked = true, Margin = new Thickness(0, 8, 0, 12) };
        var unrecovered = new System.Windows.Controls.CheckBox { IsChecked = false, Margin = new Thickness(0, 0, 0, 12) };
        dialog.Body.Children.Add(closed);
        dialog.Body.Children.Add(unrecovered);
        var status = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        dialog.Body.Children.Add(status);
        var backups = Array.Empty<RecoveryBackup>();
        bool clearing = false;
        // The empty action is a placeholder; the real delete handler is attached to Click further
        // down.
        var remove = dialog.Button(UiStrings.T("Ausgewählte Sicherungen löschen", "Delete selected backups"), () => { }, isDefault: true);
        var close = dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close, null, true);
        dialog.InlineActions(remove, close);
        void UpdateActions()
        {
            bool selected = closed.IsChecked == true || unrecovered.IsChecked == true;
            // Delete is enabled only when a box is checked, no scan or delete is running, and at
            // least one non-active backup exists.
            remove.IsEnabled = selected && !clearing && backups.Any(b => !b.Active);
        }
        async Task ScanAsync()
        {
            // clearing also covers scans, so actions and closing the dialog are blocked until the
            // scan finishes.
            clearing = true; UpdateActions(); status.Text = UiStrings.T("Sicherungen werden geprüft …", "Scanning backups …");
            var files = RecoveryFiles();
            backups = await Task.Run(files.Scan);
            var removable = backups.Where(b => !b.Active).ToArray();
            long size = removable.Sum(b => b.Bytes);
            clearing = false;
            // Both counts include only removable backups, never active ones.
            closed.Content = UiStrings.T($"Im Hintergrund beendete Sitzungen löschen ({removable.Count(b => b.Closed)})", $"Delete closed background sessions ({removable.Count(b => b.Closed)})");
            unrecovered.Content = UiStrings.T($"Zusätzlich nicht wiederhergestellte Sicherungen löschen ({removable.Count(b => !b.Closed)})", $"Also delete unrecovered backups ({removable.Count(b => !b.Closed)})");
            status.Text = removable.Length == 0
                ? UiStrings.T("Keine bereinigbaren Wiederherstellungssicherungen gefunden.", "No removable recovery backups were found.")
                : UiStrings.T($"{removable.Length} Sicherung(en), {size / 1024.0 / 1024.0:0.#} MB Platz werden bei Bedarf frei.", $"{removable.Length} backup(s), {size / 1024.0 / 1024.0:0.#} MB can be freed.");
            UpdateActions();
        }
        // Each checkbox click rescans, so the counts and the Delete button follow the current
        // files.
        closed.Click += async (_, _) => await ScanAsync();
        unrecovered.Click += async (_, _) => await ScanAsync();
        remove.Click += async (_, _) =>
        {
            clearing = true; UpdateActions(); status.Text = UiStrings.T("Ausgewählte Sicherungen werden gelöscht …", "Deleting selected backups …");
            bool removeClosed = closed.IsChecked == true, removeUnrecovered = unrecovered.IsChecked == true;
            // Closed and unrecovered backups follow their own checkbox; Clear checks the lease again
            // for every file just before it is deleted.
            int deleted = await Task.Run(() => RecoveryFiles().Clear(backups.Where(b => !b.Active && (b.Closed ? removeClosed : removeUnrecovered)), removeUnrecovered).removed);
            status.Text = UiStrings.T($"{deleted} Sicherung(en) gelöscht. Aktuelle und laufende Sitzungen bleiben geschützt.", $"{deleted} backup(s) deleted. Current and running sessions remain protected.");
            // The rescan afterwards refreshes the counts and resets clearing.
            await ScanAsync();
        };
        // The first scan starts without waiting, so the dialog opens at once while the scan runs.
        _ = ScanAsync();
        // The dialog cannot close while a scan or delete is running.
        dialog.Closing += (_, args) => args.Cancel = clearing;
        dialog.ShowDialog();
    }
}
