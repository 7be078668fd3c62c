/*
 * Keeps live-capture audio sources on the current Windows default devices, moves finished
 * recordings out of fallback storage buffers, and shows captured media titles in the preview.
 * Default devices are resolved once per session by WithDefaultAudioDevices; later,
 * FollowDefaultAudioDevicesAsync finishes each slot whose sole-of-its-kind default changed and
 * restarts it on the new device. Storage buffers are reopened from their JSON journals when the
 * window loads, and a timer drives PublishCaptureTransfersAsync, which points media items,
 * timeline clips, history and clipboard at each verified copy before releasing it. Title capture
 * is throttled per slot and rendered as a preview overlay on the project canvas.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text.Json;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Ignores events raised during initialization or whose selection is not an int, and refuses
    /// the change while a capture is armed.
    /// </summary>
    private void LivePreviewFps_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || sender is not ComboBox { SelectedItem: int fps }) return;
        // The preference is left untouched while armed; only the status line reports the refusal.
        if (armedCapture is not null)
        {
            Status = UiStrings.T("Vorschau-FPS vor dem Aktivieren einstellen.",
                "Choose preview FPS before arming capture.");
            return;
        }
        // The record copy is saved first and then announced, so bindings re-read a value that is
        // already persisted.
        preferences = preferences with { CapturePreviewFps = fps };
        SavePreferences();
        Notify(nameof(LivePreviewFps));
    }

    /// <summary>
    /// Audio tests are refused while any slot holds a take, because a test would compete with the
    /// active recording. Without explicit inputs it tests the current slot inputs.
    /// </summary>
    private void ShowCaptureAudioTests(Window owner,
        IEnumerable<CaptureInput>? inputs = null)
    {
        if (captureSlots.Any(s => s.Take is not null))
        {
            StudioDialog.Info(owner, "Audiotest",
                UiStrings.T("Bitte die Aufnahme zuerst pausieren. Die Aufnahmepegel sind im Panel sichtbar.",
                    "Pause recording first. Recording levels are visible in the panel."));
            return;
        }
        var dialog = new StudioDialog(owner, UiStrings.T("Audiogeräte testen", "Test audio devices"), 600);
        // Resolving default devices first means a lone microphone or system-audio source is tested
        // and labelled with the actual current default.
        var audio = WithDefaultAudioDevices((inputs ?? captureSlots.Select(s => s.Input)).ToArray())
            .Where(s => s.IsAudio).ToArray();
        if (audio.Length == 0)
            dialog.Text(UiStrings.T("Zuerst Mikrofon oder PC-Ton als Quelle hinzufügen.",
                "Add a microphone or system audio source first."));
        foreach (var input in audio)
        {
            dialog.Text(input.Name);
            // Per-application audio has no standalone test here; its level appears only during
            // recording. All other audio gets a test control, with the microphone flag choosing
            // input rather than output testing.
            if (input.IsProcessAudio)
                dialog.Text(UiStrings.T("Anwendungspegel wird während der Aufnahme angezeigt.",
                    "Application level is shown while recording."));
            else
                CaptureAudioTest.Add(dialog,
                    () => new CaptureAudioOutput(input.Name, input.DeviceId),
                    input.Kind == CaptureInputKind.Microphone);
        }
        var close = dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close, isPrimary: true);
        dialog.FixedActions(close);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Only a microphone or system-audio source that is the single source of its kind follows the
    /// default. For example, two microphones means neither follows, while one microphone plus one
    /// system-audio source means both do.
    /// </summary>
    internal static bool FollowsDefaultAudio(IEnumerable<CaptureInput> sources, CaptureInput input)
        => input.Kind is CaptureInputKind.Microphone or CaptureInputKind.SystemAudio
            && sources.Count(s => s.Kind == input.Kind) == 1;

    /// <summary>
    /// Camera, application audio, other audio and media-title sources always keep their resume
    /// flag. Microphone and system audio keep it only when both automaticAudio and resume are true,
    /// so a microphone with automaticAudio true and resume false yields false.
    /// </summary>
    internal static bool KeepCaptureResumeAfterExit(CaptureInputKind kind, bool resume,
        bool automaticAudio) =>
        kind is CaptureInputKind.Camera or CaptureInputKind.ApplicationAudio or CaptureInputKind.OtherAudio or CaptureInputKind.MediaTitle
        || (automaticAudio && resume);

    /// <summary>
    /// Slots in Starting, Finishing or Stopped are never switched. Otherwise a slot follows when
    /// its device differs from the default, or re-tries the same default when it is Waiting, is
    /// marked for retry and resume, and retryAfter has passed.
    /// </summary>
    internal static bool ShouldFollowAudio(CaptureInputState state, string? currentId, string defaultId,
        bool retryDefaultAudio, bool resume, DateTime retryAfter, DateTime now)
        => state is not (CaptureInputState.Starting or CaptureInputState.Finishing
            or CaptureInputState.Stopped)
            && (currentId != defaultId
                || (state == CaptureInputState.Waiting && retryDefaultAudio && resume && now >= retryAfter));

    // Freeze one immediate Windows default per audio role for a capture session. Only unambiguous
    // users of that default follow later changes; multiple-source choices stay.
    internal static CaptureInput[] WithDefaultAudioDevices(CaptureInput[] sources)
        => WithAudioDevices(sources, SystemAudioCapture.DefaultDevice(true),
            SystemAudioCapture.DefaultDevice(false));

    /// <summary>
    /// Microphones take the microphone device and every other kind takes the output device.
    /// FollowsDefaultAudio still limits the rewrite to single microphone or system-audio sources. A
    /// null device leaves the source unchanged.
    /// </summary>
    internal static CaptureInput[] WithAudioDevices(CaptureInput[] sources,
        CaptureAudioOutput? microphone, CaptureAudioOutput? output) =>
        sources.Select(source =>
        {
            CaptureAudioOutput? device = source.Kind == CaptureInputKind.Microphone
                ? microphone
                : output;
            return FollowsDefaultAudio(sources, source) && device is not null
                ? source with { DeviceId = device.Id, Name = device.Name }
                : source;
        }).ToArray();

    /// <summary>
    /// Skipped while a source is being chosen or capture is being prepared. Qualifying slots are
    /// switched in parallel and awaited together.
    /// </summary>
    private async Task FollowDefaultAudioDevicesAsync()
    {
        if (choosingCaptureSource || capturePreparing) return;
        // The inputs are snapshotted before any await, so the one-per-kind test runs against a
        // single consistent set of sources.
        var sources = captureSlots.Select(s => s.Input).ToArray();
        await Task.WhenAll(captureSlots.Where(s => FollowsDefaultAudio(sources, s.Input)
                && s.State is not (CaptureInputState.Starting or CaptureInputState.Finishing
                    or CaptureInputState.Stopped)).ToArray().Select(async slot =>
        {
            var device = SystemAudioCapture.DefaultDevice(
                slot.Input.Kind == CaptureInputKind.Microphone);
            // The default is re-read per slot, and ShouldFollowAudio also covers the retry case
            // where the device id is unchanged but the Waiting slot's retry time has passed.
            if (device is null || !ShouldFollowAudio(slot.State, slot.Input.DeviceId,
                    device.Id, slot.RetryDefaultAudio,
                    slot.ResumeWithTransport, slot.RetryAfter, DateTime.UtcNow)) return;
            // Kept to detect whether the slot's input was replaced by another change while the
            // finish was awaited.
            var original = slot.Input;
            // The running take is closed at the current preview position before the device is
            // swapped.
            await FinishSourceAsync(slot, Preview.Position, CaptureInputState.Ready);
            // The await may have let the capture be disarmed, ended or finished, or the slot be
            // changed or stopped; in any of those cases the switch is abandoned.
            if (armedCapture is null || endingCapture || captureFinishing || slot.Input != original
                || slot.State == CaptureInputState.Stopped)
                return;
            // Read after the finish completes so the restart decision uses the slot's latest
            // resume flag.
            bool resume = slot.ResumeWithTransport;
            slot.Input = slot.Input with { DeviceId = device.Id, Name = device.Name };
            // Clearing the end, error and retry flag lets the new device start as a fresh take.
            slot.RequestedEnd = null;
            slot.Error = null;
            slot.RetryDefaultAudio = false;
            // The timeline track is updated to name the new device so it matches the slot input.
            timeline.ReplaceCaptureSource(slot.Track, slot.Input);
            // Waiting lets the new device start with the running transport; Ready waits for the
            // next start.
            slot.State = resume ? CaptureInputState.Waiting : CaptureInputState.Ready;
            // An immediate start happens only when the transport is already running; otherwise the
            // Waiting state lets the next transport start pick the slot up.
            if (resume && Preview.IsTransportRunning)
                await StartSourcesAsync([slot], false, CancellationToken.None);
            NotifyCapture();
        }));
    }

    /// <summary>
    /// Precedence is the active storage buffer folder, then the armed capture's folder, then the
    /// configured capture folder.
    /// </summary>
    private string CaptureWriteFolder => activeCaptureStorage?.BufferFolder
        ?? armedCapture?.Folder ?? CaptureFolder;

    private string CaptureTransferJournals => Path.Combine(SettingsDirectory, "CaptureTransfers");

    /// <summary>
    /// Hooks the transfer timer, reopens every readable journal on Loaded, and stops and disposes
    /// buffers on Closed.
    /// </summary>
    private void InitializeCaptureStorage()
    {
        captureTransferTimer.Tick += async (_, _) => await PublishCaptureTransfersAsync();
        Loaded += (_, _) =>
        {
            if (Directory.Exists(CaptureTransferJournals))
                foreach (string journal in Directory.EnumerateFiles(CaptureTransferJournals, "*.json"))
                {
                    try
                    {
                        // Each opened journal is tracked and started before the publish timer
                        // runs, so the first tick already sees resumed transfers.
                        CaptureStorageBuffer storage = CaptureStorageBuffer.Open(journal);
                        captureTransfers.Add(storage);
                        storage.Start();
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or JsonException or ArgumentException)
                    {
                        // A corrupt foreign journal must neither block Studio startup nor be
                        // overwritten. The file remains available for manual inspection.
                    }
                }
            // Started only after all journals have been opened.
            captureTransferTimer.Start();
        };
        Closed += (_, _) =>
        {
            captureTransferTimer.Stop();
            // Disposal is started but not awaited, so closing the window never waits on storage.
            foreach (CaptureStorageBuffer storage in captureTransfers)
                _ = CloseCaptureStorageAsync(storage);
        };
    }

    // Closing is deliberately non-blocking. A temporarily unavailable fallback volume must not
    // leave Studio open after the user has confirmed exit; the journal preserves the transfer.
    private static async Task CloseCaptureStorageAsync(CaptureStorageBuffer storage)
    {
        // I/O and access errors during disposal are swallowed; the journal on disk still describes
        // the unfinished transfer.
        try { await storage.DisposeAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Same swallowing pattern as closing: a failure to forget a converted file leaves it in the
    /// buffer rather than raising.
    /// </summary>
    private static async Task ForgetConvertedCaptureAsync(CaptureStorageBuffer storage, string path)
    {
        try { await storage.ForgetConvertedFileAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Rewrites project references from buffered files to their verified targets. It skips while a
    /// previous run is in progress, the app is busy or restoring, recovery checkpoints are paused,
    /// or playback runs without an armed capture.
    /// </summary>
    private async Task PublishCaptureTransfersAsync()
    {
        if (transferringCapturePaths || IsBusy || restoring || recoveryCheckpoint.IsPaused
            || (Preview.IsPlaying && armedCapture is null)) return;
        transferringCapturePaths = true;
        try
        {
            // Snapshot of the buffer list, because the progress dialog can remove buffers while
            // this loop awaits.
            foreach (CaptureStorageBuffer storage in captureTransfers.ToArray())
                foreach (CaptureStorageFile file in storage.Completed)
                {
                    // Verification and relocation run off the UI thread; the guard conditions are
                    // re-checked afterwards because state may have changed during the await.
                    bool verified = await Task.Run(() => captureRegistry.RelocateVerifiedCopy(
                        file.Source, file.Target, file.TargetModified));
                    if (IsBusy || restoring || recoveryCheckpoint.IsPaused
                        || (Preview.IsPlaying && armedCapture is null)) return;
                    // An unverified copy is neither rewritten nor released, so references stay on
                    // the buffered source.
                    if (!verified) continue;
                    // Builds one entry per source path, compared case-insensitively, mapping the
                    // old asset to a copy that points at the target path, taken from both the
                    // media list and the timeline clips.
                    Dictionary<string, MediaAsset> moved = MediaItems.Select(m => m.Source)
                        .Concat(timeline.AllClips.Select(c => c.Source))
                        .Where(s => s.FilePath.Equals(file.Source, StringComparison.OrdinalIgnoreCase))
                        .DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(s => s.FilePath, s => s with { FilePath = file.Target },
                            StringComparer.OrdinalIgnoreCase);
                    // Captured before the timeline is relocated; its mapped history replaces undo
                    // and redo so no stored state still points at the buffered path.
                    StudioProject moveProject = ProjectStorage.MapSources(CaptureSession(), s => s.FilePath
                        .Equals(file.Source, StringComparison.OrdinalIgnoreCase)
                        ? s with { FilePath = file.Target } : s);
                    timeline.RelocateCapturedSources(moved, true);
                    for (int i = 0; i < MediaItems.Count; i++)
                        if (moved.TryGetValue(MediaItems[i].FilePath, out var asset))
                            MediaItems[i] = new MediaItem(asset);
                    // A project without history leaves both stacks empty.
                    undo.Clear(); redo.Clear();
                    undo.AddRange(moveProject.History?.Undo
                        ?? Array.Empty<StudioProject>());
                    redo.AddRange(moveProject.History?.Redo
                        ?? Array.Empty<StudioProject>());
                    // A copied clip group is rewritten to the new path, while copied tracks are
                    // discarded instead of rewritten.
                    if (clipboardGroup is { } group)
                        clipboardGroup = group with { Clips = group.Clips.Select(c =>
                            c.Source.FilePath.Equals(file.Source,
                                StringComparison.OrdinalIgnoreCase)
                                ? c with { Source = c.Source with { FilePath = file.Target } } : c)
                            .ToArray() };
                    clipboardTracks = null;
                    // The library is rebuilt from the updated media items so it holds no entries
                    // for the old paths.
                    library = new(new MediaInspector());
                    library.Seed(MediaItems.Select(m => m.Source));
                    NotifyHistory();
                    // The buffered file is released only after every in-memory reference has moved
                    // to the target.
                    await Task.Run(() => storage.Release(file));
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the protected copy; the user can restart, check storage, or export a project.
            Status = UiStrings.T("Schutzpuffer bleibt erhalten: ",
                "Protected buffer retained: ") + ex.Message;
        }
        finally
        {
            // Reset on every exit path, including the early returns inside the loop, so the next
            // tick can run.
            transferringCapturePaths = false;
        }
    }

    /// <summary>
    /// Shows progress for one buffer or all tracked buffers in a non-modal dialog refreshed every
    /// second.
    /// </summary>
    private void ShowCaptureTransferProgress(CaptureStorageBuffer? selected = null)
    {
        CaptureStorageBuffer[] storages = selected is null
            ? captureTransfers.ToArray() : [selected];
        var dialog = new StudioDialog(this,
            UiStrings.T("Aufnahmen · Speicher-Fallback", "Recordings · storage fallback"), 600);
        if (storages.Length == 0)
            dialog.Text(UiStrings.T("Keine geschützten Aufnahmen vorhanden. Den Ersatzordner wählst du vor dem Start im Live-Capture-Fenster.",
                "No protected recordings. Choose a fallback folder in Live Capture before starting."));
        var panels = new List<(CaptureStorageBuffer Storage, TextBlock Text, ProgressBar Bar)>();
        foreach (CaptureStorageBuffer storage in storages)
        {
            dialog.Text(storage.PrimaryFolder);
            var label = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 6)
            };
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 12,
                Margin = new Thickness(0, 4, 0, 14)
            };
            dialog.Body.Children.Add(label);
            dialog.Body.Children.Add(bar);
            panels.Add((storage, label, bar));
            // Opens the buffer's folder through the shell, but only when the folder still exists.
            dialog.Button(UiStrings.T("Ersatzordner öffnen", "Open fallback folder"), () =>
            {
                if (Directory.Exists(storage.PrimaryFolder))
                    Process.Start(new ProcessStartInfo(storage.PrimaryFolder) { UseShellExecute = true });
            }, isPrimary: true);
        }
        dialog.Text(UiStrings.T("Die Übertragung läuft bei geöffnetem Studio im Hintergrund. Beim Schließen bleiben noch benötigte Dateien im Ersatzordner; bestätigte Übertragungsaufträge werden beim nächsten Start fortgesetzt. Laufende Aufnahmen benötigen dort zusätzlich freien Speicher. Unvollständig beendete Aufnahmen werden zur Sicherheit behalten.",
            "Transfers continue in the background while Studio is open. Closing keeps needed files in the fallback folder; confirmed transfer jobs resume at next launch. Active recordings need additional free space there. Interrupted recordings are retained for recovery."));
        var refresh = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        void Refresh()
        {
            // Iterates a copy because entries can be removed from the panel list inside the loop.
            foreach ((CaptureStorageBuffer storage, TextBlock text, ProgressBar bar) in panels.ToArray())
            {
                CaptureStorageStatus progress = storage.Status;
                bar.Value = progress.PercentComplete;
                text.Text = progress.Phase switch
                {
                    CaptureStorageTransferPhase.Moving => UiStrings.T(
                        $"Kopiere geschützten Puffer: {progress.PercentComplete}% · {FormatSize(progress.ReadyBytes)} von {FormatSize(progress.TotalBytes)}",
                        $"Copying protected buffer: {progress.PercentComplete}% · {FormatSize(progress.ReadyBytes)} of {FormatSize(progress.TotalBytes)}"),
                    CaptureStorageTransferPhase.Confirming => UiStrings.T(
                        $"Prüfe kopierte Dateien: {progress.PercentComplete}% · {FormatSize(progress.ReadyBytes)} von {FormatSize(progress.TotalBytes)}",
                        $"Verifying copied files: {progress.PercentComplete}% · {FormatSize(progress.ReadyBytes)} of {FormatSize(progress.TotalBytes)}"),
                    CaptureStorageTransferPhase.Finalizing => UiStrings.T(
                        $"Schließe Schutzeinträge ab: {progress.PercentComplete}%", $"Finalizing protected entries: {progress.PercentComplete}%"),
                    CaptureStorageTransferPhase.Failed =>
                        UiStrings.T("Übertragung gestoppt. ", "Transfer stopped. ")
                        + progress.Error,
                    _ => UiStrings.T("Keine Übertragung ausstehend.", "No transfer pending.")
                };
                // When no buffer reports active, LastOrDefault yields null, so any inactive buffer
                // is dropped from tracking, disposed without awaiting and labelled as transferred.
                if (!progress.Active && storage != storages.LastOrDefault(candidate =>
                    candidate.Status.Active))
                {
                    captureTransfers.Remove(storage);
                    panels.Remove((storage, text, bar));
                    _ = storage.DisposeAsync();
                    bar.Value = 0;
                    text.Text = UiStrings.T("Alte Aufnahme übertragen.", "Older recording transferred.");
                }
            }
            // Polling stops once nothing is tracked or the dialog has a result.
            if (captureTransfers.Count == 0 || dialog.DialogResult.HasValue) refresh.Stop();
        }
        refresh.Tick += (_, _) => Refresh();
        var close = dialog.Button(UiStrings.T("Im Hintergrund fortsetzen", "Continue in background"),
            dialog.Close, isPrimary: true);
        dialog.FixedActions(close);
        // Closing the dialog also stops the timer, which Refresh alone may not do.
        dialog.Closed += (_, _) => refresh.Stop();
        // An immediate refresh fills the panels before the first one-second tick.
        Refresh();
        refresh.Start();
        dialog.Show();
    }

    /// <summary>
    /// Reads the current media title for a live slot and samples it into the take. Reads are
    /// skipped while one is pending, without a take or timeline start, after an end request, or
    /// before the next allowed time.
    /// </summary>
    private async Task RefreshCaptureTitleAsync(CaptureSlot slot)
    {
        TitleCaptureTake? take = slot.TitleTake;
        if (slot.ReadingTitle || take is null || !slot.HasTimelineStart
            || slot.RequestedEnd is not null || DateTime.UtcNow < slot.NextTitleRead) return;
        slot.ReadingTitle = true;
        // Set before the await so failures are throttled as well; a call at time t allows the next
        // read at t plus 500 ms.
        slot.NextTitleRead = DateTime.UtcNow.AddMilliseconds(500);
        try
        {
            MediaTitleValue value = await slot.TitleReader.ReadAsync(slot.Input, CancellationToken.None);
            // The result is discarded if the take was replaced, the slot left Live, an end was
            // requested, or the transport stopped during the read.
            if (!ReferenceEquals(slot.TitleTake, take) || slot.State != CaptureInputState.Live
                || slot.RequestedEnd is not null || !Preview.IsTransportRunning) return;
            take.Sample(Preview.Position, value.Text);
            slot.TitleText = value.Text;
            ShowCaptureTitle(slot);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            slot.Error = UiStrings.T("Titel konnte nicht gelesen werden: ", "Could not read title: ")
                + ex.Message;
        }
        finally
        {
            slot.ReadingTitle = false;
        }
    }

    /// <summary>
    /// With live preview off, the displayed title is cleared so re-enabling renders it again.
    /// Unchanged text is not re-rendered, and empty text removes the overlay.
    /// </summary>
    private void ShowCaptureTitle(CaptureSlot slot)
    {
        if (!LivePreviewEnabled)
        {
            slot.DisplayedTitle = null;
            return;
        }
        if (slot.DisplayedTitle == slot.TitleText) return;
        slot.DisplayedTitle = slot.TitleText;
        if (slot.TitleText.Length == 0)
        {
            Preview.RemoveCaptureFrame(slot.Track.Id);
            return;
        }
        // Rendered at the project canvas size, using the input's title style or the dialog
        // default.
        VideoFrameSize pixels = Preview.ProjectCanvas;
        BitmapSource frame = CaptureTitleLayout.Render(slot.TitleText,
            slot.Input.TitleStyle ?? MediaTitleDialog.DefaultStyle,
            slot.Input.Layout, pixels);
        Preview.SetCaptureFrame(slot.Track.Id, frame, false);
    }

    /// <summary>
    /// A timeline with clips gets the template import that replaces it; an empty timeline gets a
    /// plain content import.
    /// </summary>
    private Task UseCatalogContentAsync(InstalledAsset installed, CatalogKind kind) =>
        timeline.ClipCount > 0 ? ImportTemplateAndReplaceTimelineAsync(installed, kind)
            : ImportCatalogContentAsync(installed, kind);

    /// <summary>
    /// Downloads each missing library sound once per content hash, skipping while busy or while
    /// capture is armed.
    /// </summary>
    private async Task DownloadTemplateSoundsAsync()
    {
        if (IsBusy || armedCapture is not null) return;
        var missing = CaptureProject().Sources.Where(s => s.IsOffline && s.LibrarySound is not null)
            .DistinctBy(s => s.ContentHash).ToArray();
        foreach (MediaAsset source in missing)
        {
            await DownloadCueSoundAsync(source);
            // A failed or cancelled download should not continue downloading every remaining
            // sound behind the user's back.
            if (CaptureProject().Sources.Any(s => s.ContentHash == source.ContentHash && s.IsOffline)) break;
        }
    }
}
