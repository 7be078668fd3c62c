/*
 * Runs the live-capture lifecycle around the preview transport. InitializeCapture hooks the
 * transport's start, pause and seek points and the timeline's per-track requests. Starting
 * playback runs BeginCaptureAsync first, so sources are already starting when TransportStarted
 * stamps each slot's timeline start and clock offset. A pause cancels pending starts and runs
 * FinishCaptureAsync, which ends every take at the pause position. Two Tick handlers poll preview
 * frames and capture health. Flags such as captureFinishing, endingCapture and the
 * updating/checking guards stop re-entry, and NotifyCapture pushes each state change to the bound
 * UI.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// The finishing text wins over every other state; with a session armed, only Live slots are
    /// counted, so two Live and one Ready slot read "· 2 live".
    /// </summary>
    public string CaptureLabel => captureFinishing || endingCapture
        ? UiStrings.T("● Abschließen …", "● Finishing …")
        : armedCapture is null
            ? "○ Live Capture"
            : $"● Live Capture · {captureSlots.Count(static s => s.State == CaptureInputState.Live)} live";

    /// <summary>Wires the capture controls and the transport lifecycle after startup.</summary>
    private void InitializeCapture()
    {
        Closed += (_, _) => captureHotkeys?.Dispose();
        CapturePreviewFps.ItemsSource = new[] { 10, 15, 30, 60 };
        CapturePreviewFps.SelectedItem = LivePreviewFps;
        // This hook runs before the transport moves, so takes have started or failed by the time
        // TransportStarted fires.
        Preview.BeforeTransportStart = BeginCaptureAsync;
        Preview.TransportStarted += position =>
        {
            // Slots that already have a timeline start are skipped, so a repeated start event
            // never moves their start.
            foreach (var slot in captureSlots.Where(s => (s.Take is not null || s.TitleTake is not null) &&
                                                          !s.HasTimelineStart))
            {
                slot.Start = position;
                // The offset is how far the transport start lies past the slot clock's origin in
                // QPC seconds, clamped at zero; with the clock at 100.00 and the transport at
                // 100.25 it is 0.25. RequestSourceStop uses it to turn a timeline end into take
                // time.
                slot.Offset = Math.Max(0.0, Preview.TransportStartQpc - slot.Clock!.QpcSeconds);
                slot.HasTimelineStart = true;
                slot.TitleTake?.Sample(position, slot.TitleText);
            }
            capturePreparing = false;
            NotifyCapture();
            // Slots set to resume but still Ready without a take are started only after the
            // transport runs, through RunCaptureAction so their errors reach the status line.
            var late = captureSlots.Where(static s => s.ResumeWithTransport &&
                s.State == CaptureInputState.Ready && s.Take is null).ToArray();
            if (late.Length > 0) RunCaptureAction(() => StartSourcesAsync(late));
        };
        Preview.TransportPaused += position =>
        {
            if (armedCapture is null || capturePublishing) return;
            foreach (var slot in captureSlots)
                slot.Starting?.Cancel();
            // A new finish starts only when no earlier one is pending, so repeated pause events
            // don't stack finishes.
            if (captureStopTask is null || captureStopTask.IsCompleted)
                captureStopTask = FinishCaptureAsync(position);
        };
        Preview.InterceptSeek = _ =>
        {
            // Returning true consumes the seek, so the playhead stays at the pause point and
            // resuming continues the capture cue from there.
            if (armedCapture is null) return false;
            Status = UiStrings.T("Zeitkopf während Live Capture gesperrt. Fortsetzen beginnt am Pausenpunkt.",
                "Playhead locked during Live Capture. Resume continues at the pause point.");
            return true;
        };
        // The handlers are not awaited by the timer, so each method keeps its own busy flag to
        // skip ticks that arrive while the previous one is still awaiting.
        captureHealth.Tick += async (_, _) => await CheckCaptureHealthAsync().ConfigureAwait(true);
        capturePreview.Tick += async (_, _) => await RefreshCapturePreviewAsync().ConfigureAwait(true);
        Timeline.DeleteRequested += clips => RemoveCaptureCuesAsync(clips);
        timeline.CaptureEditBlocked += (_, _) => Status = UiStrings.T(
            "Dieser Capture-Cue ist bis zum Ende der Live-Capture-Session gesperrt.",
            "This capture cue is locked until the live capture session ends.");
        Timeline.CaptureStatus = track =>
        {
            var slot = captureSlots.FirstOrDefault(s => s.Track == track);
            // Null means the track draws no capture status; a start time is reported only for a
            // stamped slot that is Live.
            if (slot is null || armedCapture is null) return null;
            return new(
                slot.State,
                slot.Input.IsAudio,
                slot.Muted,
                slot.HasTimelineStart && slot.State == CaptureInputState.Live ? slot.Start : null,
                slot.Error,
                slot.Take?.AudioPeak ?? 0,
                slot.Take?.SignalWarning);
        };
        // The same request toggles. A slot set to resume is paused to Ready, and any other slot
        // is started.
        Timeline.CapturePauseRequested += track => RunCaptureAction(async () =>
        {
            // First throws when the track has no slot; RunCaptureAction catches that and shows it
            // in the status line.
            var slot = captureSlots.First(s => s.Track == track);
            if (slot.ResumeWithTransport)
                await FinishSourceAsync(slot, Preview.Position, CaptureInputState.Ready);
            else
                await StartSourcesAsync([slot]);
        });
        Timeline.CaptureStopRequested += track => RunCaptureAction(async () =>
        {
            var slot = captureSlots.First(s => s.Track == track);
            // Because RequestedEnd keeps the first requested end, the finish below uses that
            // value, not a later position.
            RequestSourceStop(slot, Preview.Position);
            await FinishSourceAsync(slot, slot.RequestedEnd!.Value, CaptureInputState.Stopped);
            NotifyCapture();
        });
        Timeline.CaptureMuteRequested += track =>
        {
            var slot = captureSlots.First(s => s.Track == track);
            // The flag is stored on the slot even when no take runs, and copied to the running
            // take when there is one.
            slot.Muted = !slot.Muted;
            if (slot.Take is not null) slot.Take.Muted = slot.Muted;
            NotifyCapture();
        };
    }

    /// <summary>
    /// Fire-and-forget wrapper for handlers that cannot await; every exception except
    /// OutOfMemoryException is shown in the status line instead of escaping.
    /// </summary>
    private async void RunCaptureAction(Func<Task> action)
    {
        try { await action().ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status = UiStrings.T("Aufnahmequelle: ", "Recording source: ") + exception.Message;
            NotifyCapture();
        }
    }

    /// <summary>
    /// Unknown space counts as unlimited: no session, an unreadable volume or a failed read all
    /// give long.MaxValue, so the space checks never block or stop a recording on missing data.
    /// </summary>
    private long FreeCaptureBytes()
    {
        try
        {
            return armedCapture is null ? long.MaxValue :
                StorageVolume.Read(CaptureWriteFolder)?.Available ?? long.MaxValue;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return long.MaxValue;
        }
    }

    private void NotifyCapture()
    {
        Timeline.CaptureReadOnly = false;
        Timeline.PlayheadLocked = armedCapture is not null;
        Timeline.RefreshLabels();
        RefreshCapturePanel();
        RefreshCueInspector();
        Notify(nameof(CaptureLabel));
        Notify(nameof(CanPlay));
        Notify(nameof(CanChangePreview));
        Notify(nameof(IsBusy));
        Notify(nameof(CanImport));
        Notify(nameof(HasSelection));
        NotifyHistory();
        Notify(nameof(HasCaptureSession));
        Notify(nameof(CapturePreviewQualityLabel));
    }

    private void TogglePlayback()
    {
        if (!CanPlay) return;
        // Pausing is always allowed; only starting is blocked while capture is busy.
        if (Preview.IsPlaying)
        {
            Preview.Toggle();
            return;
        }
        if (CaptureBusy) return;
        if (armedCapture is not null)
        {
            // The threshold is 2 × 1024³ = 2,147,483,648 bytes, with a long literal so the product
            // cannot overflow int. Choose returns the button index, so anything but 0 ("Record")
            // cancels.
            if (FreeCaptureBytes() < 2L * 1024 * 1024 * 1024 && StudioDialog.Choose(this,
                    "Live Capture",
                    UiStrings.T("Weniger als 2 GiB frei. Die Aufnahme könnte vorzeitig enden. Trotzdem aufnehmen?",
                        "Less than 2 GiB free. Recording might end early. Record anyway?"),
                    [UiStrings.T("Aufnehmen", "Record"), UiStrings.T("Abbrechen", "Cancel")]) != 0)
                return;
            // Preparing is set before the transport toggles; BeginCaptureAsync and
            // TransportStarted clear it again.
            capturePreparing = true;
            // Dropping the old stop task lets the next pause start a fresh finish.
            captureStopTask = null;
            NotifyCapture();
        }
        Preview.Toggle();
    }

    private async Task BeginCaptureAsync(double position, CancellationToken token)
    {
        if (armedCapture is null) return;
        try
        {
            // Slots set to resume in Ready, Paused or Waiting state are started together before
            // the transport.
            var ready = captureSlots.Where(s => s.ResumeWithTransport &&
                s.State is CaptureInputState.Ready or CaptureInputState.Paused or CaptureInputState.Waiting).ToArray();
            await StartSourcesAsync(ready, beforeTransport: true, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // With at least one candidate, failure means none produced a take or title take and
            // none is Waiting; a Waiting slot still counts as pending. An empty candidate list
            // never throws.
            if (ready.Length > 0 && ready.All(s => s.Take is null && s.TitleTake is null && s.State != CaptureInputState.Waiting))
                throw new IOException(UiStrings.T("Keine Aufnahmequelle konnte starten. Details stehen im Capture-Panel.",
                    "No recording source could start. See the Capture panel for details."));
        }
        finally
        {
            // Cleared on success, cancellation or failure alike.
            capturePreparing = false;
            NotifyCapture();
        }
    }

    private async Task StartSourcesAsync(
        CaptureSlot[] slots,
        bool beforeTransport = false,
        CancellationToken token = default,
        CaptureClock? origin = null,
        IReadOnlyDictionary<Guid, CaptureWindow>? resolved = null)
    {
        // Nothing starts once the session is ending or finishing, so no new take begins during
        // shutdown.
        if (armedCapture is not { } session || slots.Length == 0 || endingCapture || captureFinishing) return;
        // Title inputs write no files, so only the others reserve files, keyed by input id; title
        // slots get a missing entry.
        var files = slots.Where(s => !s.Input.IsTitle).Select(s => s.Input).ToArray() is { Length: > 0 } sources
            ? captureRegistry.ReserveSources(CaptureWriteFolder, ProjectName, sources,
                MediaPreviewProxy.Folder, session.PreviewHeight(capturePreviousHeight))
            : new Dictionary<Guid, CaptureFiles>();
        // All slots in one call share this clock origin unless the caller passes one.
        var clock = origin ?? captureClock!.At(captureClock.Elapsed);
        await Task.WhenAll(slots.Select(slot => StartCaptureSlotAsync(slot, token, clock, beforeTransport,
            resolved?.GetValueOrDefault(slot.Input.Id), files.GetValueOrDefault(slot.Input.Id)!))).ConfigureAwait(true);
    }

    private static void RequestSourceStop(CaptureSlot slot, double end)
    {
        // ??= keeps the earliest requested end across repeated stop requests.
        slot.RequestedEnd ??= end;
        slot.Starting?.Cancel();
        // Take time is Offset + end − Start: Start 10, Offset 0.25 and end 14 give 4.25 s; an end
        // before Start clamps to 0. The stop task is not awaited here.
        slot.Take?.StopAsync(Math.Max(0, slot.Offset + slot.RequestedEnd.Value - slot.Start));
    }

    private async Task RefreshCapturePreviewAsync()
    {
        // Skips the tick while a previous refresh is still running or no session is armed.
        if (updatingCapturePreview || armedCapture is null) return;
        updatingCapturePreview = true;
        try
        {
            var refreshes = new List<Task>();
            foreach (var slot in captureSlots.ToArray())
            {
                if (slot.State == CaptureInputState.Live && slot.TitleTake is not null)
                {
                    // Title slots are redrawn on every tick; the title refresh is not awaited.
                    ShowCaptureTitle(slot);
                    RefreshCaptureTitleAsync(slot);
                    continue;
                }
                if (slot.State != CaptureInputState.Live || slot.Take is not { } take) continue;
                // Meters and notices update even when the live preview is off.
                UpdateCaptureMeter(slot.Input.Id, take.AudioPeak, take.SignalWarning);
                UpdateCapturePreviewNotice(slot);
                if (!LivePreviewEnabled) continue;
                var frame = take.PreviewFrame;
                // A frame is pushed only when the take exposes a different frame object than the
                // one last shown, so an unchanged frame is not redrawn.
                if (frame is null || ReferenceEquals(frame, slot.DisplayedFrame)) continue;
                slot.DisplayedFrame = frame;
                refreshes.Add(RefreshCaptureFrameAsync(slot, take, frame));
            }
            // Frame refreshes run in parallel; only I/O, unsupported and argument errors are
            // turned into status text.
            await Task.WhenAll(refreshes).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException)
        {
            Status = UiStrings.T("Live-Vorschau: ", "Live preview: ") + exception.Message;
        }
        finally { updatingCapturePreview = false; }
    }

    private async Task FinishCaptureAsync(double end)
    {
        // The flag makes a second concurrent finish return at once.
        if (captureFinishing) return;
        captureFinishing = true;
        foreach (var slot in captureSlots)
        {
            RequestSourceStop(slot, end);
        }
        NotifyCapture();
        try
        {
            foreach (var slot in captureSlots)
                slot.Starting?.Cancel();
            // Every slot with a take or title take, or still Waiting, ends as Paused, which
            // BeginCaptureAsync picks up again on the next transport start.
            await Task.WhenAll(captureSlots.Where(static s => s.Take is not null || s.TitleTake is not null ||
                s.State == CaptureInputState.Waiting).Select(s => FinishSourceAsync(s,
                end, CaptureInputState.Paused))).ConfigureAwait(true);
        }
        finally
        {
            capturePreparing = false;
            captureFinishing = false;
            NotifyCapture();
        }
    }

    private async Task CheckCaptureHealthAsync()
    {
        // Health checks stop while finishing or ending so they cannot restart sources being shut
        // down.
        if (checkingCaptureHealth || armedCapture is null || captureFinishing || endingCapture) return;
        checkingCaptureHealth = true;
        try
        {
            RefreshDiskSpace();
            await FollowDefaultAudioDevicesAsync().ConfigureAwait(true);
            // Below 128 MiB (134,217,728 bytes) the transport pauses, which runs the pause handler
            // and finishes all takes.
            if (FreeCaptureBytes() < 128L * 1024 * 1024)
            {
                Status = UiStrings.T("Speicher fast voll; Aufnahme wird abgeschlossen.",
                    "Disk almost full; finishing recording.");
                Preview.Pause();
                return;
            }
            var (windows, completeListing) = CaptureDesktop.WindowSnapshot();
            // Only window-following, non-title slots that resume with a running transport qualify:
            // Live with a take, or Waiting past their retry time. Minimized windows are left out
            // unless the input captures process audio.
            var changes = captureSlots.Where(slot => !slot.Input.IsTitle && slot.Input.FollowsWindow &&
                slot.ResumeWithTransport && Preview.IsTransportRunning &&
                ((slot.State == CaptureInputState.Live && slot.Take is not null) ||
                 slot.State == CaptureInputState.Waiting && DateTime.UtcNow >= slot.RetryAfter))
                .Select(slot => (Slot: slot, Window: CaptureDesktop.ChooseWindow(slot.Input,
                    windows.Where(w => slot.Input.IsProcessAudio || !w.Minimized).ToArray(), completeListing)))
                .Where(change => change.Slot.State == CaptureInputState.Waiting
                    ? change.Window is not null
                    : change.Window is null || change.Window.Handle != change.Slot.Input.Screen!.WindowHandle ||
                    !change.Slot.Input.IsProcessAudio && (change.Window.Width != change.Slot.Input.Screen.Width ||
                        change.Window.Height != change.Slot.Input.Screen.Height)).ToArray();
            await ApplyRegionTargetsAsync(changes);
            foreach (var slot in captureSlots.ToArray())
            {
                // Slots just retargeted are left out of the remaining checks.
                if (changes.Any(c => c.Slot == slot)) continue;
                // Unavailable slots are retried only after their back-off, while the transport
                // runs and the write folder exists.
                if (slot.State == CaptureInputState.Unavailable && slot.ResumeWithTransport &&
                    Preview.IsTransportRunning && DateTime.UtcNow >= slot.RetryAfter &&
                    Directory.Exists(CaptureWriteFolder))
                    await StartSourcesAsync([slot]);
                else if (slot.State == CaptureInputState.Live && slot.Take is { } take && take.HasExited)
                {
                    // A following slot whose take exited looks for its window again; a replaced or
                    // vanished window is retargeted while the transport runs.
                    var successor = slot.Input.FollowsWindow ? CaptureDesktop.ResolveWindow(slot.Input) : null;
                    var follow = successor is not null && successor.Handle != slot.Input.Screen?.WindowHandle;
                    if (slot.Input.FollowsWindow && (follow || successor is null) && slot.ResumeWithTransport && Preview.IsTransportRunning)
                        await ApplyRegionTargetsAsync([(slot, successor!)]);
                    else
                    {
                    bool follows = slot.Input.FollowsWindow;
                    bool nextDefaultAudio = FollowsDefaultAudio(captureSlots.Select(s => s.Input), slot.Input);
                    // A default-audio retry is flagged only when the slot follows the default
                    // device and the take reports that device invalidated.
                    slot.RetryDefaultAudio = nextDefaultAudio && slot.Take.AudioDeviceInvalidated;
                    slot.ResumeWithTransport = KeepCaptureResumeAfterExit(slot.Input.Kind,
                        slot.ResumeWithTransport, nextDefaultAudio);
                    // The end state picks the recovery: Paused for a new window, Waiting for a
                    // following slot, Unavailable otherwise.
                    await FinishSourceAsync(slot, Preview.Position,
                        follow ? CaptureInputState.Paused
                            : follows ? CaptureInputState.Waiting
                            : CaptureInputState.Unavailable);
                    // Sets a three-second back-off before the Waiting or Unavailable retry checks
                    // above try this slot again.
                    slot.RetryAfter = DateTime.UtcNow.AddSeconds(3);
                    if (follow && Preview.IsTransportRunning && !endingCapture)
                    {
                        slot.Input = slot.Input with { Screen = successor!.Options(
                            slot.Input.Screen!.Fps, slot.Input.Screen.Cursor) };
                        await StartSourcesAsync([slot]);
                    }
                    }
                }
                else if (slot.State == CaptureInputState.Live && slot.Take is not null &&
                    slot.Input.Kind is CaptureInputKind.Monitor or CaptureInputKind.Region)
                {
                    ScreenCaptureOptions? screen = null;
                    // Monitor and region slots re-read their screen geometry; a read failure ends
                    // the slot as Unavailable and stops it resuming.
                    try { screen = CaptureDesktop.Refresh(slot.Input); }
                    catch (IOException exception)
                    {
                        slot.Error = exception.Message;
                        slot.ResumeWithTransport = false;
                        await FinishSourceAsync(slot, Preview.Position, CaptureInputState.Unavailable);
                    }
                    // Record inequality detects any changed option; the take ends as Paused, takes
                    // the new screen and restarts only while the transport runs.
                    if (screen is not null && screen != slot.Input.Screen)
                    {
                        await FinishSourceAsync(slot, Preview.Position, CaptureInputState.Paused);
                        slot.Input = slot.Input with { Screen = screen };
                        if (Preview.IsTransportRunning && !endingCapture) await StartSourcesAsync([slot]);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Status = UiStrings.T("Aufnahmeprüfung: ", "Recording check: ") + exception.Message;
        }
        finally { checkingCaptureHealth = false; }
    }

    private Task EndCaptureAsync() => EndCaptureAsync(true);
}
