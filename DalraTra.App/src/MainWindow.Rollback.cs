/*
 * Adds three groups of main-window actions, plus a picker for how a subtitle lane's WebVTT
 * positions are read. The first restores a pinned older release through the Velopack updater. The
 * second freezes one video frame into an inserted still-image cue. The third measures disk and
 * studio storage use and shows the result. The rollback path checks the feed and shows a dialog
 * whose one primary button first downloads and then confirms; only after that dialog closes does
 * it ask about unsaved changes, hand over to the updater and close the window. The still path
 * writes a PNG, then changes the timeline, media list and library while the restoring flag is set,
 * and deletes the PNG if insertion never happened.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using DalraTra.App;
using DalraTra.Core;
using Velopack;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs the whole rollback flow: guard, feed check, download dialog, then restart into the
    /// older release. It returns with no effect while a check is already running, while the studio
    /// is busy, once the update lifetime is cancelled, or when the pinned release is not older than
    /// the running version.
    /// </summary>
    private async Task ShowRollbackAsync()
    {
        if (checkingRollback || IsBusy || updateLifetime.IsCancellationRequested || !RollbackRelease.IsOlderThan(AppVersion))
            return;
        // A live capture blocks the rollback; the user is told through Status, and no feed is
        // contacted.
        if (armedCapture != null)
        {
            Status = UiStrings.T("Rollback nach Ende der Live-Capture-Session durchführen.",
                                 "End the live capture session before restoring a previous version.");
            return;
        }
        // Downgrades are enabled on this manager because the target release is older than the
        // running version.
        var manager = new UpdateManager(RollbackRelease.Feed(UiStrings.English), new UpdateOptions
        {
            AllowVersionDowngrade = true,
            MaximumDeltasBeforeFallback = -1
        });
        // When the running copy is not an installation the manager can replace, only a link to the
        // rollback downloads is offered, and nothing is checked or downloaded.
        if (!manager.IsInstalled)
        {
            var fresh = new StudioDialog(this, UiStrings.T("Geprüfter Aufnahme-Stand", "Verified capture version"), 600);
            fresh.Text(UiStrings.T("Der gesicherte Stand ist Version 0.7.0. Diese Entwicklungsversion wird nicht vom Updater ersetzt. Für den Rückwechsel einer installierten Version kannst du deren Updateprüfung verwenden.",
                                   "The saved version is 0.7.0. The updater does not replace this development build. Use the installed application's update check to restore its previous version."));
            fresh.Button(UiStrings.T(@"Rollback-Downloads ansehen ↗", @"View rollback downloads ↗"), () => OpenLink(RollbackRelease.Page(UiStrings.English)), null, true);
            fresh.Button(UiStrings.T("Schließen", "Close"), fresh.Close, null, true);
            fresh.ShowDialog();
            return;
        }

        // checkingRollback is the re-entry guard tested at the top. The finally below clears it on
        // every exit from the check, including cancellation and failure.
        checkingRollback = true;
        Status = UiStrings.T("Geprüfter Rückkehrpunkt wird abgefragt …", "Checking the verified restore point …");
        UpdateInfo? update;
        try
        {
            // The cancellation-capable UpdateManager API has no timeout parameter, so enforce its stated 15-second budget here.
            update = await manager.CheckForUpdatesAsync().WaitAsync(TimeSpan.FromSeconds(15), updateLifetime.Token);
            // A timeout surfaces as a TimeoutException and reaches the general catch. A result
            // that Matches rejects is turned into an IOException so that it takes the same path
            // and shows the same "unavailable" dialog.
            if (!RollbackRelease.Matches(update, AppVersion))
                throw new IOException("Pinned rollback package is not available.");
        }
        catch (OperationCanceledException) when (updateLifetime.IsCancellationRequested)
        {
            // Only cancellation of the window-wide update lifetime ends the flow silently, with no
            // dialog.
            return;
        }
        catch (Exception)
        {
            StudioDialog.Info(this,
                              UiStrings.T("Rollback nicht verfügbar", "Rollback unavailable"),
                              UiStrings.T("Der geprüfte Rückkehrpunkt ist noch nicht veröffentlicht oder gerade nicht erreichbar. Es wurde nichts heruntergeladen oder ersetzt. Versuche es später erneut.",
                                          "The verified restore point has not been published yet or cannot be reached right now. Nothing was downloaded or replaced. Please try again later."));
            return;
        }
        finally
        {
            checkingRollback = false;
            Status = UiStrings.T("Updateprüfung abgeschlossen.", "Update check finished.");
        }
        // State may have changed during the awaited check, so busy, capture and lifetime are
        // tested again before any dialog offers a download.
        if (IsBusy || armedCapture != null || updateLifetime.IsCancellationRequested)
            return;

        var dialog = new StudioDialog(this, UiStrings.T("Geprüften Aufnahme-Stand wiederherstellen", "Restore verified capture version"), 600);
        dialog.Text(UiStrings.T($"Installiert: {AppVersion} → Rückkehr zu 0.7.0 · geprüft am 07.10.2026.",
                                $"Installed: {AppVersion} → restore 0.7.0 · verified on 7 October 2026."));
        dialog.Text(UiStrings.T("Dieser Stand wurde mit Fenster- und Bereichsaufnahme, Mikrofon, Anwendungston und 4K/60-Export geprüft. Animationen und Effekte waren nicht Teil dieses langen Praxistests.",
                                $"This version was tested with window and region capture, microphone, application audio and 4K/60 export. Animation and effects were not part of that long practical test."));
        dialog.Text(UiStrings.T("Deine Projekte und Aufnahmen bleiben erhalten. Neuere Funktionen können in diesem älteren Stand fehlen. Vor dem Neustart werden ungespeicherte Änderungen abgefragt. Ein bereits heruntergeladenes neueres Update wird beim Rollback-Download verworfen.",
                                "Your projects and recordings are kept. Newer features may be absent in this older version. You will be asked about unsaved changes before restarting. Downloading the rollback discards any newer update package already downloaded."));
        // Every path on which the check failed has already returned, so update is the confirmed
        // pinned release here. The size shown is that of its full package.
        dialog.Text(UiStrings.T("Download: ", "Download: ") + FormatSize(update.TargetFullRelease.Size));
        // The checkbox is read only after the dialog closes, while the restart is being prepared;
        // it starts checked.
        var pauseChecks = new CheckBox { IsChecked = true, Content = new TextBlock { Text = UiStrings.T("Updatesuche beim Start vorerst ausschalten", "Turn off startup update checks for now"), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 8) };
        dialog.Body.Children.Add(pauseChecks);
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 10, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 8) };
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        dialog.Body.Children.Add(bar);
        dialog.Body.Children.Add(label);
        // The source is linked to the update lifetime, so either the dialog's own cancel or a
        // window-wide shutdown stops the download. It is disposed in the outer finally once the
        // dialog and restart steps are over.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
        try
        {
            // These flags form a small state machine driven by the one primary button: idle, then
            // downloading, then downloaded, with a failure returning to idle. Only the press after
            // a finished download sets install, and install is what lets the code after ShowDialog
            // go on.
            var downloading = false;
            var downloaded = false;
            var install = false;
            var open = true;
            // The button is created with an empty action, and its behaviour is attached below
            // through Click so that the handler can refer to both primary and close.
            var primary = dialog.Button(UiStrings.T("Rollback herunterladen", "Download rollback"), () => { }, null, true);
            var close = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
            primary.Click += async (_, _) =>
            {
                if (primary == null || close == null || manager == null || update == null)
                    return;
                // A second press after a completed download marks the choice to install and closes
                // the dialog; applying the package happens only after ShowDialog returns.
                if (downloaded)
                {
                    install = true;
                    dialog.Close();
                    return;
                }
                if (downloading)
                {
                    cancel.Cancel();
                    open = false;
                    downloading = false;
                    close.IsEnabled = true;
                    primary.IsEnabled = true;
                    primary.Content = UiStrings.T("Download fortsetzen", "Resume download");
                    primary.Visibility = Visibility.Visible;
                    bar.Visibility = Visibility.Collapsed;
                    label.Text = UiStrings.T("Download abgebrochen. Du kannst ihn fortsetzen.", "Download paused. You can resume it.");
                    dialog.DialogResult = false;
                    return;
                }
                // While downloading, both buttons are disabled and the primary one is hidden, so
                // the progress bar is the only feedback until DownloadUpdatesAsync finishes or
                // throws.
                downloading = true;
                close.IsEnabled = false;
                primary.IsEnabled = false;
                primary.Visibility = Visibility.Collapsed;
                bar.Visibility = Visibility.Visible;
                label.Text = UiStrings.T("Rollback-Paket wird geladen …", "Downloading rollback package …");
                try
                {
                    // Progress percentages go straight into the bar, whose range was set to 0–100.
                    await manager.DownloadUpdatesAsync(update, percent =>
                    {
                        bar.Value = percent;
                    }, cancel.Token);
                    // On success the primary button becomes the confirm button and Cancel becomes
                    // "Later". Closing through Later leaves install false, so nothing is applied.
                    downloading = false;
                    downloaded = true;
                    install = false;
                    close.IsEnabled = true;
                    close.Content = UiStrings.T("Später", "Later");
                    primary.IsEnabled = true;
                    primary.Content = UiStrings.T("Darauf zurücksetzen …", "Roll back …");
                    primary.Visibility = Visibility.Visible;
                    label.Text = UiStrings.T("Download komplett. Vor dem Neustart werden ungespeicherte Projektänderungen abgefragt.",
                                             "Download complete. You will be asked about unsaved project changes before restarting.");
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // Cancel already restored the controls.
                }
                catch (Exception exception)
                {
                    // Any other failure restores the controls for a retry and repeats the message
                    // in an info dialog owned by the rollback dialog.
                    downloading = false;
                    close.IsEnabled = true;
                    primary.IsEnabled = true;
                    primary.Content = UiStrings.T("Download erneut versuchen", "Retry download");
                    primary.Visibility = Visibility.Visible;
                    bar.Visibility = Visibility.Collapsed;
                    label.Text = $"{UiStrings.T("Download fehlgeschlagen", "Download failed")}: {exception.Message}";
                    StudioDialog.Info(dialog, UiStrings.T("Rollback fehlgeschlagen", "Rollback failed"), label.Text);
                }
            };
            // Closing the dialog during a download cancels it, so no download keeps running once
            // ShowDialog has returned.
            dialog.Closing += (_, closing) =>
            {
                if (downloading)
                {
                    cancel.Cancel();
                }
            };
            dialog.ShowDialog();
            open = false;
            // The restart goes ahead only if the user confirmed a finished download and no
            // shutdown or capture began while the dialog was open.
            if (!install || !downloaded || updateLifetime.IsCancellationRequested || armedCapture != null)
                return;

            // Make a pending project-name edit part of the confirmation and unchanged-project test.
            ProjectNameInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Declining the unsaved-changes prompt abandons the restart, and the studio stays
            // open.
            if (!await ConfirmUnsavedAsync())
                return;
            // The previous preference record is kept so that, if any step below throws, the
            // startup-check setting can be written back unchanged.
            var revert = preferences;
            try
            {
                if (pauseChecks.IsChecked == true)
                {
                    // The with-expression copies the record with only this flag changed. It is
                    // saved before the hand-over to the updater.
                    preferences = preferences with { CheckUpdatesOnStartup = false };
                    SavePreferences();
                }
                Preview.Pause();
                // The package is applied after this process exits, so the window is closed right
                // after the hand-over.
                manager.WaitExitThenApplyUpdates(update.TargetFullRelease);
                allowClose = true;
                Close();
            }
            catch (Exception)
            {
                // Restores and re-saves the earlier preferences, which undoes a paused startup
                // check.
                preferences = revert;
                SavePreferences();
                StudioDialog.Info(this, "Video Studio", UiStrings.T("Der Rückwechsel konnte nicht gestartet werden. Das Studio bleibt geöffnet.", "The restore could not be started. The studio will stay open."));
            }
        }
        finally
        {
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Freezes the frame under the playhead of one video cue into a PNG and inserts it as an image
    /// cue. Later cues on that video track, and on one optional audio track, shift later by the
    /// still's duration.
    /// </summary>
    private async void AddStill_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy || armedCapture != null) return;
        Preview.Pause();
        var at = Timeline.Playhead;
        var selectedVideos = Timeline.Selection.Where(item => item.Source.Kind == MediaKind.Video).ToArray();
        var trackVideos = timeline.AllClips.Where(item => item.Source.Kind == MediaKind.Video).ToArray();
        // A video cue is chosen only when it is unambiguous: exactly one selected video cue, or no
        // selected video cue and exactly one video cue on the whole timeline. Example: two
        // selected video cues give null; zero selected with three video cues on the timeline also
        // gives null.
        var video = selectedVideos.Length == 1 ? selectedVideos[0] : selectedVideos.Length == 0 && trackVideos.Length == 1 ? trackVideos[0] : null;
        if (video == null)
        {
            StudioDialog.Info(this, UiStrings.T("Standbild", "Still frame"),
                              UiStrings.T("Bitte den gewünschten Video-Cue auswählen und den Zeitkopf auf das einzufrierende Bild setzen.",
                                          "Select the video cue and place the playhead on the frame to freeze."));
            return;
        }
        var dialog = new StudioDialog(this, UiStrings.T("Standbild erzeugen", "Create still frame"), 650);
        dialog.Text($"{video.Name} · {VideoExport.Time(at, '.')}");
        dialog.Text(UiStrings.T(
            "Fügt das aktuelle Bild dieses Video-Cues als eigene Bild-Cue ein. Die folgenden Cues dieser Videospur und der unten gewählten Tonspur rücken weiter. Andere Spuren – auch Mikrofon, Texte und Effekte – bleiben an ihren bisherigen Zeitpositionen.",
            "Inserts this video cue’s current frame as its own image cue. Following cues on this video track and the audio track chosen below move later. Other tracks, including microphone, text and effects, keep their current timeline positions."));
        // The default still length is 10 s. The input's callback writes back into this local,
        // which is read after the dialog closes.
        double duration = 10;
        dialog.Text(UiStrings.T("Standbilddauer (Sekunden)", "Still duration (seconds)"));
        dialog.Body.Children.Add(LiveNumberInput.Create(duration, .001, 3600, value => duration = value, () => { }, null));
        // The candidates are worked out from the video cue and the playhead; the delegate reports
        // a capture input kind only for audio assets.
        var matches = timeline.StillAudioCandidates(video, at, asset => asset.Kind == MediaKind.Audio ? (CaptureInputKind?)asset.CaptureSource : null);
        // The first choice has no track and means no audio moves. The rest are audio tracks that
        // have cues, none of which came from the microphone.
        var choices = new[] { new StillAudioChoice(null, UiStrings.T("Keine Tonspur verschieben", "Do not move an audio track")) }
            .Concat(timeline.Tracks.Where(t => t.Kind == TrackKind.Audio && t.Clips.Count > 0 && !t.Clips.Any(c => c.Source.CaptureSource == CaptureSource.Microphone))
                                     .Select(t => new StillAudioChoice(t, t.Name))).ToArray();
        dialog.Text(UiStrings.T("Zugehöriger Anwendungston / Videoton", "Associated app / video audio"));
        var audioPicker = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(StillAudioChoice.Label), Margin = new Thickness(0, 4, 0, 12) };
        // Exactly one match preselects its track. Zero or several matches leave "no audio track"
        // selected, so no audio is shifted by guesswork.
        audioPicker.SelectedItem = matches.Length == 1 ? choices.First(choice => choice.Track?.Id == matches[0].Id) : choices[0];
        dialog.Body.Children.Add(audioPicker);
        dialog.Text(matches.Length == 1
            ? UiStrings.T("Diese Tonspur wurde eindeutig zugeordnet. Während des Standbilds entsteht dort eine Pause; der folgende Ton bleibt zum Video synchron.",
                          "This audio track was matched unambiguously. It pauses during the still; following audio stays synchronized with the video.")
            : UiStrings.T("Keine eindeutige Tonzuordnung verfügbar. Bei Bedarf die passende Tonspur ausdrücklich auswählen; andere Anwendungstöne werden nicht geraten.",
                          "No unambiguous audio match is available. Select the appropriate track if needed; other app audio is never guessed."));
        dialog.Text(UiStrings.T("Die rechte Kante des Standbild-Cues ändert später seine Dauer und verschiebt die anschließenden Abschnitte dieser beiden Spuren mit.",
                                "Drag the still cue’s right edge later to change its duration and move the following sections on these two tracks together."));
        var insert = dialog.Button(UiStrings.T("Standbild einfügen", "Insert still frame"), () => dialog.DialogResult = true, null, true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
        dialog.FixedActions([insert, cancel]);
        // Only the Insert button sets DialogResult to true; Cancel or closing the window returns
        // before any file is written.
        if (dialog.ShowDialog() != true) return;
        var chosenTrack = (audioPicker.SelectedItem as StillAudioChoice)?.Track;

        // The PNG goes into a Standbilder subfolder next to the project file, or next to the
        // source video while the project has no saved path.
        var folder = currentProjectPath != null ? Path.GetDirectoryName(currentProjectPath)! : Path.GetDirectoryName(video.Source.FilePath)!;
        // The timestamp keeps the files sortable, and the GUID keeps two stills created within the
        // same second from colliding.
        var path = Path.Combine(folder, "Standbilder",
            $"Standbild-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png");
        var inserted = false;
        SetProjectBusy(true);
        Status = UiStrings.T("Standbild aus dem Original wird erstellt …", "Creating still frame from the original …");
        // Frame extraction and insertion share a 45-second budget. When it expires, the
        // OperationCanceledException is turned by the catch below into a "not read in time"
        // IOException.
        var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        try
        {
            var asset = await StillFrameImage.CreateAsync(video, at, path, lifetime.Token);
            // The project snapshot is taken before InsertStill, so Remember receives the state
            // without the still.
            var project = CaptureProject();
            // restoring stays true while the timeline, media list, selection and library change.
            // The inner finally resets it and raises Counts even if one of those steps throws.
            restoring = true;
            try
            {
                var clip = timeline.InsertStill(video, at, duration, asset, chosenTrack);
                // This is set right after the timeline change: from here on the PNG belongs to the
                // project, and the outer finally must not delete it.
                inserted = true;
                MediaItems.Add(new MediaItem(asset));
                Remember(project);
                Timeline.SelectClips([clip]);
                // The library is created on first use and then seeded with every media item's
                // source, including the new image.
                library ??= new MediaLibrary(new MediaInspector());
                library.Seed(MediaItems.Select(item => item.Source));
                Preview.Seek(at);
                Timeline.CenterPlayhead();
                Status = UiStrings.T($"Standbild eingefügt · {duration:0.###} s · ", $"Still frame inserted · {duration:0.###} s · ") + path;
            }
            finally
            {
                restoring = false;
                Notify(nameof(Counts));
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            ShowProjectError(exception is OperationCanceledException
                ? new IOException(UiStrings.T("Das Standbild konnte nicht rechtzeitig gelesen werden. Das Projekt wurde nicht verändert.", "The still frame could not be read in time. The project was not changed."))
                : exception);
        }
        finally
        {
            // An image that was written but never inserted, for example after a failed insertion,
            // is removed. Delete failures are ignored because the project is unchanged either way.
            if (!inserted && File.Exists(path))
            {
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            SetProjectBusy(false);
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Folders are tried in this order: the armed capture's folder, then the capture-sources
    /// preference, then the capture preference, then a folder under the user's Videos directory.
    /// </summary>
    private string CaptureFolder => armedCapture?.Folder
        ?? preferences.CaptureSources?.Folder
        ?? preferences.Capture?.Folder
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Video Studio Captures");
    public string DiskHint
    {
        get
        {
            // The field is read once so that every part of the text comes from the same
            // measurement.
            var volume = storageVolume;
            if (volume == null) return UiStrings.T("Freier Speicher derzeit nicht ermittelbar.", "Free disk space currently unavailable.");
            return UiStrings.T("Aufnahmelaufwerk: ", "Recording drive: ") + volume.Path + "\n" + FormatSize(volume.Available) +
                   UiStrings.T(" frei von ", " free of ") + FormatSize(volume.Capacity) + $" ({volume.FreePercent:0.0} %)";
        }
    }
    /// <summary>
    /// The text is empty when no volume is known or the volume is not flagged low; the visibility
    /// property below uses the same test.
    /// </summary>
    public string StorageWarning => storageVolume is { Low: true } volume
        ? UiStrings.T($"⚠ Speicher knapp · {volume.FreePercent:0.0} % verbleiben", $"⚠ Low disk space · {volume.FreePercent:0.0} % remaining")
        : "";
    public Visibility StorageWarningVisibility => storageVolume?.Low == true ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Reads the volume of CaptureWriteFolder, not CaptureFolder, and raises change notifications
    /// for the three properties that depend on it.
    /// </summary>
    private void RefreshDiskSpace()
    {
        storageVolume = StorageVolume.Read(CaptureWriteFolder);
        Notify(nameof(DiskHint));
        Notify(nameof(StorageWarning));
        Notify(nameof(StorageWarningVisibility));
    }

    /// <summary>
    /// Both storage texts read storageUsage, which only RefreshStorageAsync replaces; they change
    /// on screen once it raises their notifications.
    /// </summary>
    public string StorageLabel => UiStrings.T("Studio-Daten: ", "Studio data: ") + FormatSize(storageUsage.Total);
    public string StorageHint =>
        UiStrings.T("Aufnahmen: ", "Recordings: ") + FormatSize(storageUsage.Recordings) + "\n" +
        UiStrings.T("Vorschaukopien: ", "Preview copies: ") + FormatSize(storageUsage.Previews) + "\n" +
        UiStrings.T("Projektdatei und Projektkopien: ", "Project file and project copies: ") + FormatSize(storageUsage.ProjectData) + "\n" +
        UiStrings.T("Bibliotheksdaten: ", "Library assets: ") + FormatSize(storageUsage.Assets) + "\n" +
        UiStrings.T("Studioübergreifend erfasste lokale Daten; importierte Originale und Exporte außerhalb der Studio-Ordner sind nicht mitgezählt. Aufnahmen bleiben auch ohne gespeichertes Projekt erhalten.",
                    "Tracked local studio data; imported originals and exports outside studio folders are not counted. Recordings are retained even without a saved project.");
    /// <summary>
    /// The timer's ticks refresh storage, Loaded starts the timer and measures at once, and Closed
    /// stops it so that no tick runs after the window is gone.
    /// </summary>
    private void InitializeStorage()
    {
        InitializeCaptureStorage();
        storageTimer.Tick += async (_, _) => await RefreshStorageAsync();
        Loaded += async (_, _) => { storageTimer.Start(); await RefreshStorageAsync(); };
        Closed += (_, _) => storageTimer.Stop();
    }

    private async Task RefreshStorageAsync()
    {
        // A refresh that starts while another is still measuring is dropped, not queued, so slow
        // scans do not pile up.
        if (measuringStorage) return;
        measuringStorage = true;
        RefreshDiskSpace();
        try
        {
            // When no capture-sources folder is set, both roots are the same folder.
            var roots = new[] { CaptureFolder, preferences.CaptureSources?.Folder ?? CaptureFolder };
            // The project path is copied before Task.Run so the background measurement uses the
            // path that was current when it started.
            var project = currentProjectPath;
            // The measurement runs on the thread pool. storageUsage and its notifications are set
            // after the await, back on the caller's context.
            storageUsage = await Task.Run(() => StudioStorageUsage.Measure(SettingsDirectory, roots, captureRegistry.OriginalPaths(), project));
            Notify(nameof(StorageLabel));
            Notify(nameof(StorageHint));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Storage visibility is advisory; project and media operations remain unaffected.
        }
        finally { measuringStorage = false; }
    }

    /// <summary>
    /// Opens the folder only if it exists; otherwise the status explains that it appears with the
    /// first recording.
    /// </summary>
    private void CaptureFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = CaptureFolder;
        if (Directory.Exists(folder)) OpenLink(folder);
        else Status = UiStrings.T("Der Aufnahmeordner wird beim ersten Aufnahmestart angelegt.", "The recording folder is created when recording first starts.");
    }

    private async void Storage_Click(object sender, RoutedEventArgs e)
    {
        // Measuring first makes the dialog open with current figures. The text blocks are bound to
        // this window rather than filled once, so later notifications from the timer update them
        // while the dialog is open.
        await RefreshStorageAsync();
        var dialog = new StudioDialog(this, UiStrings.T("Belegter Speicher · Studio-Daten", "Storage usage · studio data"), 600);
        foreach (var property in new[] { nameof(StorageHint), nameof(DiskHint) })
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            text.SetBinding(TextBlock.TextProperty, new Binding(property) { Source = this });
            dialog.Body.Children.Add(text);
        }
        // Reuses the window's own folder handler, with the same existence check and status
        // message.
        dialog.Button(UiStrings.T("Aufnahmeordner öffnen", "Open recording folder"), () => CaptureFolder_Click(sender, e), null, true);
        dialog.Button(UiStrings.T("Temporäre Studio-Dateien …", "Temporary studio files …"), () => ShowTemporaryFiles(dialog), null, true);
        dialog.Button(UiStrings.T("Aufnahmen · Speicher-Fallback …", "Recordings · storage fallback …"), () => ShowCaptureTransferProgress(null), null, true);
        dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close, null, true);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Explains, below a VTT profile choice, how the YouTube profile places cues; the rules are
    /// those SubtitleAppearance applies to the preview.
    /// </summary>
    private static void YouTubeAnchorHelp(StudioDialog dialog) => dialog.Text(UiStrings.T(
        "YouTube VTT · Beta: YouTube liest Positionen auf einem Raster aus 32 Spalten und 15 Zeilen und richtet jeden Cue links, mittig oder rechts sowie oben, mittig oder unten aus. Cues ohne „line“ und „position“ erscheinen unten mittig.",
        "YouTube VTT · Beta: YouTube reads positions on a grid of 32 columns and 15 rows and anchors each cue left, centre or right and top, middle or bottom. Cues without “line” and “position” appear bottom centre."));

    /// <summary>Choose how WebVTT positional parameters are interpreted for one subtitle lane.</summary>
    private void ChooseVttProfile(TimelineTrack track)
    {
        var dialog = new StudioDialog(this, UiStrings.T("VTT-Darstellung · ", "VTT display · ") + track.Name, 600);
        dialog.Text(UiStrings.T("Wähle, wie die Positionsangaben dieser Spur gelesen werden. Automatisch berücksichtigt die Kennzeichnung exportierter Studio-Dateien oder „youtube“ im ursprünglichen Dateinamen. Die Einstellung bleibt im Projekt gespeichert.",
                                "Choose how this track's positions are interpreted. Automatic checks the marker in files exported by this studio or ‘youtube’ in an original filename. The setting is saved with the project."));
        var profiles = Enum.GetValues<VttPreviewProfile>();
        // Precondition: the track must contain at least one VTT cue, because First throws
        // otherwise. The profile of the first such cue stands for the whole track.
        var current = track.Clips.First(SubtitleAppearance.IsVtt).VttProfile;
        // The three labels are listed in the enum's value order, so the enum value cast to int is
        // the list index, and profiles[SelectedIndex] maps the choice back.
        var choice = new ComboBox { ItemsSource = new[] { UiStrings.T("Automatisch erkennen", "Detect automatically"), UiStrings.T("Freies WebVTT", "Free WebVTT"), "YouTube VTT · Beta" }, SelectedIndex = (int)current };
        dialog.Body.Children.Add(choice);
        YouTubeAnchorHelp(dialog);
        dialog.Text(UiStrings.T("Bereits individuell gestaltete Cues verwenden ihre bearbeiteten Positionen. Für die separate VTT-Datei wählst du die Darstellung zusätzlich beim Export.", "Individually styled cues use their edited positions. Choose the format of the separate VTT file in the export options."));
        var apply = dialog.Button(UiStrings.T("Übernehmen", "Apply"), () =>
        {
            // Only Apply writes the profile; Cancel or closing the window leaves the track
            // unchanged.
            timeline.SetVttProfile(track, profiles[choice.SelectedIndex]);
            dialog.DialogResult = true;
        }, null, true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
        dialog.InlineActions([apply, cancel]);
        dialog.ShowDialog();
    }
}
