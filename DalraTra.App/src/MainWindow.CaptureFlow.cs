using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Opens the capture setup (sources, their arrangement, folders, preview and shortcuts) with
    /// the monitor numbers shown on every screen. Its Start arms the session; the task ends when
    /// the dialog closes, armed or not.
    /// </summary>
    private async Task ConfigureCaptureAsync()
    {
        CaptureConfiguration? previous = preferences.CaptureSources;
        var setup = new CaptureSetupSession
        {
            owner = this,
            sources = [],
            rows = new StackPanel(),
            dialog = new StudioDialog(this, UiStrings.T("Live Capture einrichten", "Set up Live Capture"), 680),
            feedback = new CaptureSetupFeedback { Margin = new Thickness(0, 8, 0, 10) },
            arrangement = new CaptureLayoutEditor(),
            folder = new TextBox { Text = previous?.Folder ?? CaptureFolder, Margin = new Thickness(0, 4, 0, 6) },
            fallback = new TextBox { Text = previous?.FallbackFolder ?? "", Margin = new Thickness(0, 4, 0, 6) },
            protect = new CheckBox
            {
                Content = UiStrings.T("Aufnahmen schützen · zuerst in einen Ersatzordner auf einem anderen Laufwerk schreiben", "Protect recordings · write to a fallback folder on another drive first"),
                IsChecked = previous?.FallbackFolder is not null, Margin = new Thickness(0, 8, 0, 6)
            },
            previewSettings = new CapturePreviewSettings(previous, LivePreviewFps),
            globalShortcuts = new CheckBox
            {
                Content = UiStrings.T("Globale Capture-Tasten auch außerhalb des Studios", "Global capture shortcuts outside the Studio too"),
                IsChecked = previous?.GlobalShortcuts ?? true, ToolTip = CaptureKeyDescription, Margin = new Thickness(0, 8, 0, 10)
            },
            completion = new TaskCompletionSource()
        };
        var dialog = setup.dialog;
        dialog.Text(UiStrings.T("Wähle die Quellen dieser Session. Jede Quelle erhält eine eigene Spur; Start/Pause über der Timeline steuert alle Quellen gemeinsam.", "Choose the sources of this session. Each source gets its own track; Play/Pause above the timeline controls all sources together."));
        dialog.Body.Children.Add(setup.rows);
        SourceButtons(dialog, setup.AddSource);
        if (previous?.Sources.Length > 0)
            dialog.Button(UiStrings.T("Letzte Quellen übernehmen", "Use previous sources"), setup.RestorePreviousSources, secondary: true);
        dialog.Button(UiStrings.T("Audiogeräte testen …", "Test audio devices …"), setup.TestAudio, secondary: true);
        dialog.Body.Children.Add(setup.feedback);
        // The feedback's one-click repairs change the source list through the session.
        setup.feedback.AudioMatched += setup.ReplaceSource;
        setup.feedback.AudioRemoved += setup.RemoveSources;
        dialog.Body.Children.Add(setup.arrangement);
        setup.arrangement.LayoutChanged += setup.UpdateSourceLayout;
        dialog.Text(UiStrings.T("Aufnahmeordner · jede Session erhält darin einen eigenen Unterordner", "Recording folder · each session gets its own subfolder"));
        dialog.Body.Children.Add(setup.folder);
        dialog.Button(UiStrings.T("Ordner wählen …", "Choose folder …"), setup.BrowseFolder);
        dialog.Body.Children.Add(setup.protect);
        dialog.Body.Children.Add(setup.fallback);
        setup.fallbackButton = dialog.Button(UiStrings.T("Ersatzordner wählen …", "Choose fallback folder …"), setup.BrowseFallback);
        var hint = new TextBlock
        {
            Text = UiStrings.T("Aufnahmen entstehen zuerst im Ersatzordner und werden geprüft in den Aufnahmeordner übertragen. Ist das Hauptlaufwerk nicht erreichbar, bleiben sie im Ersatzordner erhalten.",
                "Recordings are written to the fallback folder first and transferred to the recording folder after verification. If the main drive is unavailable, they stay in the fallback folder."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 10)
        };
        dialog.Body.Children.Add(hint);
        setup.fallbackHint = hint;
        setup.protect.Checked += setup.OnProtectChecked;
        setup.protect.Unchecked += setup.OnProtectUnchecked;
        dialog.Body.Children.Add(setup.previewSettings);
        dialog.Body.Children.Add(setup.globalShortcuts);
        var start = dialog.Button(UiStrings.T("Live Capture aktivieren", "Arm Live Capture"), setup.Start, isPrimary: true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), setup.Cancel);
        dialog.FixedActions(start, cancel);
        dialog.ScrollWheelThroughInputs();
        dialog.Closed += setup.OnClosed;
        dialog.Closed += (_, _) => setup.arrangement.Dispose();
        setup.UpdateFallbackVisibility();
        setup.RefreshRows();
        // The numbers identify the displays named in the source picker; OnClosed removes them
        // unless the session was armed.
        monitorNumbers?.Dispose();
        monitorNumbers = CaptureDesktop.ShowMonitorNumbers();
        dialog.Show();
        await setup.completion.Task;
    }

    /// <summary>
    /// Adds a source to the armed session or replaces the source of one slot. A replaced source
    /// keeps its track and continues there; audio the selection makes redundant is finished and
    /// disabled. With the transport running, the new sources start at once.
    /// </summary>
    private async Task ChangeCaptureSourceAsync(CaptureInputKind kind, CaptureSlot? replace = null)
    {
        if (armedCapture is null || choosingCaptureSource || endingCapture) return;
        choosingCaptureSource = true;
        try
        {
            var slotKind = new SlotKind { replace = replace!, kind = kind };
            CaptureInput[] active = captureSlots.Where(s => s.State != CaptureInputState.Stopped && s != replace).Select(s => s.Input).ToArray();
            CaptureSourceSelection? selected = await CaptureSourceDialog.PickSelectionAsync(capturePanel ?? (Window)this, kind,
                replace?.Input ?? CaptureSetupFeedback.Suggest(kind, active), active);
            // The session may have ended while the picker was open.
            if (selected is null || armedCapture is null || endingCapture) return;
            var replacement = new SlotReplacement { source = selected.Source, selected = selected, slotKind = slotKind };
            if (captureSlots.Any(replacement.IsDuplicate))
            {
                Status = UiStrings.T("Diese Quelle ist bereits ausgewählt.", "This source is already selected.");
                return;
            }
            replacement.removing = captureSlots.Where(replacement.IsRemovedAudio).ToArray();
            foreach (CaptureSlot removed in replacement.removing)
            {
                removed.ResumeWithTransport = false;
                await FinishSourceAsync(removed, Preview.Position, CaptureInputState.Stopped);
            }
            var starting = new List<CaptureSlot>();
            if (replace is not null)
            {
                await FinishSourceAsync(replace, Preview.Position, CaptureInputState.Ready);
                // The slot keeps its input id, so the replacement records onto the same track with
                // the same arrangement.
                replace.Input = selected.Source with { Id = replace.Input.Id, Layout = replace.Input.Layout };
                replace.Error = null;
                timeline.ReplaceCaptureSource(replace.Track, replace.Input);
                starting.Add(replace);
            }
            else starting.Add(AddCaptureSlot(selected.Source));
            // New audio is checked against what stays recording, so audio already covered is not
            // added twice.
            foreach (CaptureInput audio in selected.NewAudio(captureSlots.Where(replacement.IsKept).Select(s => s.Input).Append(selected.Source)))
                starting.Add(AddCaptureSlot(audio));
            if (Preview.IsTransportRunning)
                await StartSourcesAsync(starting.Where(s => s.ResumeWithTransport).ToArray());
        }
        finally
        {
            choosingCaptureSource = false;
            NotifyCapture();
        }
    }

    /// <summary>A new slot of the armed session with its own track, like the slots Start creates.</summary>
    private CaptureSlot AddCaptureSlot(CaptureInput source)
    {
        var slot = new CaptureSlot(source, timeline.AddCaptureSourceTrack(source));
        captureSlots.Add(slot);
        return slot;
    }

    /// <summary>
    /// Ends the slot's take at the timeline position end and leaves the slot in next: the take's
    /// files are closed, registered and placed on the slot's track, and a media title becomes
    /// text cues. It holds the slot's gate, so it never overlaps a start of the same slot; a start
    /// still running is cancelled first.
    /// </summary>
    private async Task FinishSourceAsync(CaptureSlot slot, double end, CaptureInputState next)
    {
        slot.Starting?.Cancel();
        await slot.Gate.WaitAsync();
        try
        {
            LiveCaptureTake? take = slot.Take;
            TitleCaptureTake? titles = slot.TitleTake;
            if (take is not null || titles is not null)
            {
                slot.State = CaptureInputState.Finishing;
                NotifyCapture();
                // An earlier requested end wins, as in RequestSourceStop.
                RequestSourceStop(slot, end);
                double stop = slot.RequestedEnd!.Value;
                slot.Take = null;
                slot.TitleTake = null;
                if (titles is not null && slot.HasTimelineStart)
                    timeline.AddCapturedTitles(slot.Track, titles.Finish(stop), slot.Input.TitleStyle ?? MediaTitleDialog.DefaultStyle, slot.Input.Layout);
                if (take is not null)
                {
                    // Disposing awaits the stop requested above, then releases every stream.
                    try { await take.DisposeAsync(); }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        slot.Error = error.Message;
                        CaptureProblem(slot, error.Message);
                    }
                    if (take.Notice is { } notice) CaptureProblem(slot, notice);
                    if (slot.HasTimelineStart && stop > slot.Start) await PlaceCaptureAsync(slot, take, stop);
                }
            }
            // A retiring copy shares its track with the slot that records on; that slot's live
            // picture stays.
            if (!captureSlots.Any(new OtherSlotFilter { slot = slot }.IsOtherOnTrack))
                Preview.RemoveCaptureFrame(slot.Track.Id);
            slot.DisplayedFrame = null;
            slot.DisplayedTitle = null;
            slot.HasTimelineStart = false;
            slot.RequestedEnd = null;
            slot.State = next;
        }
        finally
        {
            slot.Gate.Release();
            NotifyCapture();
        }
    }

    /// <summary>
    /// Registers the files of a finished take and adds each as one segment on the slot's track,
    /// from the slot's start to the stop position. A file that cannot be read is reported and
    /// stays on disk.
    /// </summary>
    private async Task PlaceCaptureAsync(CaptureSlot slot, LiveCaptureTake take, double stop)
    {
        CaptureStorageBuffer? storage = activeCaptureStorage;
        // Audio converted after recording replaced its WAV; the buffer forgets the deleted file.
        if (storage is not null)
            foreach (var (initial, final) in new[] { (take.InitialFiles.Microphone, take.Files.Microphone), (take.InitialFiles.SystemAudio, take.Files.SystemAudio) })
                if (initial is not null && initial != final) await ForgetConvertedCaptureAsync(storage, initial);
        foreach (var (path, kind, proxy) in take.Files.Originals())
        {
            if (!File.Exists(path)) continue;
            try
            {
                storage?.CompleteFile(path);
                MediaAsset inspected = await new MediaInspector().InspectAsync(path);
                MediaAsset asset = captureRegistry.Register(inspected with
                {
                    CaptureSource = kind, CaptureSessionId = slot.Track.CaptureSessionId, CaptureInputId = slot.Input.Id,
                    CaptureDeviceId = slot.Input.DeviceId, CaptureKind = slot.Input.Kind
                }, take.Files.Origin) with { IsCaptureInput = true };
                if (proxy is not null && File.Exists(proxy))
                    await MediaPreviewProxy.RegisterCaptureAsync(asset, take.Files.PreviewHeight, proxy);
                // The segment never runs past the recorded file.
                double duration = Math.Min(stop - slot.Start, (asset.Duration?.TotalSeconds ?? 0) - slot.Offset);
                if (duration > 0) timeline.AddCaptureSegment(slot.Track, asset, slot.Start, slot.Offset, duration);
                if (!MediaItems.Any(item => item.FilePath.Equals(asset.FilePath, StringComparison.OrdinalIgnoreCase)))
                    MediaItems.Add(new MediaItem(asset));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or MediaImportException)
            {
                slot.Error = error.Message;
                CaptureProblem(slot, error.Message);
            }
        }
    }

    /// <summary>
    /// Shows the newest preview frame (JPEG from the capture's preview stream) on the slot's
    /// track. Decoding runs off the UI thread; a frame that arrives after its take ended is
    /// dropped.
    /// </summary>
    private async Task RefreshCaptureFrameAsync(CaptureSlot slot, LiveCaptureTake take, byte[] frame)
    {
        BitmapSource image = await Task.Run(() =>
        {
            using var stream = new MemoryStream(frame);
            BitmapSource decoded = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            decoded.Freeze();
            return decoded;
        });
        if (!ReferenceEquals(slot.Take, take) || !LivePreviewEnabled) return;
        Preview.SetCaptureFrame(slot.Track.Id, image, slot.Input.Role == CaptureSource.Camera);
    }
}
