/*
 * Ends a live capture session, opens it, and builds the floating panel that lists each capture
 * source. Clicking Capture checks the playhead against the last session and then configures a new
 * one. Ending a session finishes every source slot at the current playhead, then storage, then the
 * timeline session, and then saves the project. The panel is rebuilt from `captureSlots` on each
 * refresh, and it registers meter and preview-notice controls by input id so that later updates
 * can find them. Closing the panel clears those registrations, which turns later meter and notice
 * updates into no-ops.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DalraTra.Core;
using DalraTra.Gpu;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Velopack;

namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private async Task EndCaptureAsync(bool foreground)
    {
        // `endingCapture` blocks a second end request, such as a hotkey press during the awaits
        // below. It stays set until the `finally` block resets it.
        if (armedCapture is null || endingCapture) return;
        endingCapture = true;
        captureHealth.Stop();
        capturePreview.Stop();
        NotifyCapture();
        ShowCapturePanel(foreground);
        // The panel is forced open, even in the background, so it can show progress. Its body is
        // disabled while the session finishes.
        using var progress = new CaptureFinishProgress();
        var panel = capturePanel!;
        panel.FixedStatus(progress);
        panel.Body.IsEnabled = false;
        if (captureEndButton is { } eb) { eb.IsEnabled = false; eb.Content = UiStrings.T("Session wird abgeschlossen …", "Finishing session …"); }
        try
        {
            // Freeze the component first, then give WPF a chance to present that
            // snapshot before final processing saturates the UI thread.
            Preview.Pause();
            await Dispatcher.Yield(DispatcherPriority.Render);
            // Any pending stop runs to completion first. All slots are then finished in parallel
            // at the same playhead position, so their recorded ends line up.
            if (captureStopTask is not null) await captureStopTask;
            await Task.WhenAll(captureSlots.Select(s => FinishSourceAsync(s, Preview.Position, CaptureInputState.Stopped)));
            await retiringCaptures.DrainAsync();
            // `armedCapture` is cleared only after every source and retiring capture has drained.
            // If an exception is thrown before this point, the session stays armed and can be
            // ended again.
            string completedFolder = armedCapture!.Folder;
            var completedStorage = activeCaptureStorage;
            completedStorage?.Finish();
            activeCaptureStorage = null;
            timeline.EndCaptureSession();
            armedCapture = null;
            // This runs after `armedCapture` is set to null, so the refresh only disposes the
            // global hotkeys and never reattaches them.
            RefreshCaptureHotkeys();
            Preview.EndCaptureTransport(capturePreviousHeight);
            monitorNumbers?.Dispose();
            monitorNumbers = null;
            captureSlots.Clear();
            // If the panel has focus, the main window is activated before the panel closes, so
            // focus returns to the studio.
            if (panel.IsVisible) { if (panel.IsActive) Activate(); panel.Close(); }
            Status = captureProblems.Count == 0
                ? UiStrings.T("Live-Capture-Session beendet. Alle aufgenommenen Cues sind jetzt bearbeitbar.", "Live capture session ended. All recorded cues can now be edited.")
                : UiStrings.T($"Session beendet · {captureProblems.Count} Aufnahmehinweis(e). Details in Capture-Hinweise.txt im Session-Ordner. Originaldateien bleiben erhalten.", $"Session ended · {captureProblems.Count} recording notice(s). See Capture-Hinweise.txt in the session folder. Original files are retained.");
            // With a storage fallback in use, the project is first written into the buffer folder.
            // It is saved to the session folder only when primary storage is available. Otherwise
            // the status points to the protected copy.
            if (completedStorage is not null)
            {
                await SaveRecoveryAsync(force: true);
                var protectedProject = CaptureRecoveryProject();
                string protectedPath = Path.Combine(completedStorage.BufferFolder, "Aufnahme-Projekt.palkasvideo.json");
                await Task.Run(() => ProjectRecovery.SaveAsync(protectedPath, protectedProject));
                if (completedStorage.Status.PrimaryAvailable) await SaveCompletedCaptureAsync(completedFolder);
                else Status = UiStrings.T("Session beendet · Projekt im Ersatzordner gesichert: ", "Session ended · project secured in fallback folder: ") + protectedPath;
            }
            else await SaveCompletedCaptureAsync(completedFolder);
            if (completedStorage is not null) ShowCaptureTransferProgress(completedStorage);
            if (captureProblems.Count > 0) Status += UiStrings.T($" · {captureProblems.Count} Hinweis(e) in Capture-Hinweise.txt", $" · {captureProblems.Count} notice(s) in Capture-Hinweise.txt");
            // This call is not awaited, so the storage refresh continues after the `finally` block
            // re-enables the panel.
            RefreshStorageAsync();
        }
        finally
        {
            // The `finally` block restores the panel and the end button even when finishing
            // throws, so the user can try again.
            progress.Visibility = Visibility.Collapsed;
            panel.Body.IsEnabled = true;
            if (captureEndButton is { } cb) { cb.IsEnabled = true; cb.Content = UiStrings.T("■ Session beenden", "■ End session"); }
            endingCapture = false; NotifyCapture();
        }
    }
    /// <summary>
    /// This is an `async void` event handler, so configuration errors are caught here rather than
    /// escaping to the dispatcher. An already armed session only brings its panel forward.
    /// </summary>
    private async void Capture_Click(object sender, RoutedEventArgs e)
    {
        if (armedCapture is not null) { ShowCapturePanel(); return; }
        if (IsBusy || configuringCapture) return;
        Preview.Pause();
        double end = timeline.LastCaptureSessionEnd;
        // The 1e-6 tolerance treats a playhead at the session end as being at the end. For
        // example, with end 12.5, position 12.4999999 is not below 12.499999, so no prompt
        // appears.
        if (Preview.Position < end - 1e-06)
        {
            int choice = StudioDialog.Choose(this, "Live Capture", UiStrings.T("Dieses Projekt enthält eine abgeschlossene Live-Capture-Session. Wie möchtest du fortfahren?", "This project contains a completed live capture session. How would you like to continue?"), [UiStrings.T("Ans Ende der letzten Aufnahme springen", "Jump to end of last session"), UiStrings.T("Projekt zurücksetzen …", "Reset project …")]);
            // If the reset leaves an earlier session in place, for example because it was
            // cancelled, the method stops here. A dismissed dialog, with any other choice, also
            // aborts.
            if (choice == 0) Preview.Seek(end);
            else if (choice == 1) { ResetProject(); if (timeline.LastCaptureSessionEnd > 0) return; Preview.Seek(0); }
            else return;
        }
        configuringCapture = true;
        try { await ConfigureCaptureAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ShowProjectError(ex); }
        finally { configuringCapture = false; }
    }

    /// <summary>
    /// Builds a two-line description of the play and end shortcuts. It is shown in the panel
    /// notice.
    /// </summary>
    private static string CaptureKeyDescription =>
        $"{StudioShortcuts.Gesture("CapturePlay")}{UiStrings.T(" · Start / Pause / Fortsetzen\n", " · Start / pause / resume\n")}{StudioShortcuts.Gesture("CaptureEnd")}{UiStrings.T(" · Session beenden", " · End session")}";

    /// <summary>
    /// The old hotkey registration is always released. A new one is attached only while a session
    /// is armed with global shortcuts enabled.
    /// </summary>
    private void RefreshCaptureHotkeys()
    {
        captureHotkeys?.Dispose();
        captureHotkeys = null;
        if (armedCapture?.GlobalShortcuts == true)
        {
            captureHotkeys = CaptureHotkeys.Attach(this, command =>
            {
                // Global key presses are ignored while the session is busy, or while a source is
                // being chosen or configured, so they cannot start overlapping capture actions.
                if (armedCapture is null || CaptureBusy || choosingCaptureSource || configuringCapture) return;
                if (command == "CapturePlay") TogglePlayback();
                else if (command == "CaptureEnd") RunCaptureAction(() => EndCaptureAsync(false));
            });
            captureHotkeys.Bind(StudioShortcuts.Gesture);
        }
        UpdateCaptureHotkeyNotice();
    }

    private void UpdateCaptureHotkeyNotice()
    {
        if (captureHotkeyNotice is null) return;
        string text = armedCapture?.GlobalShortcuts == true ? UiStrings.T("Auch außerhalb des Studios:\n", "Also outside the Studio:\n") + CaptureKeyDescription : UiStrings.T("Globale Capture-Tasten ausgeschaltet.", "Global capture shortcuts disabled.");
        // Failed commands are named by their gesture. If no gesture is assigned, `CapturePlay`
        // falls back to "Start/Pause" and any other command to "Session-Ende".
        if (captureHotkeys?.Failures.Count > 0)
            text += UiStrings.T("\nNicht verfügbar (belegt oder nicht zugewiesen): ", "\nUnavailable (in use or unassigned): ") + string.Join(", ", captureHotkeys.Failures.Select(c => StudioShortcuts.Gesture(c) is { Length: > 0 } g ? g : c == "CapturePlay" ? "Start/Pause" : "Session-Ende")) + UiStrings.T(". Unter Tastaturbefehle → Tastaturbelegung ändern anpassen.", ". Change them under Keyboard shortcuts → Customize shortcuts.");
        captureHotkeyNotice.Text = text;
        captureHotkeyNotice.Foreground = captureHotkeys?.Failures.Count > 0 ? System.Windows.Media.Brushes.Salmon : (System.Windows.Media.Brush)FindResource("StudioText");
    }
    private TimelineClip? SelectedCaptureLayout()
    {
        // A track is found from exactly one selected track, or else from the track that holds the
        // single selected clip. Any other selection gives null.
        var track = Timeline.TrackSelection.Count == 1 ? Timeline.TrackSelection.Single() : Timeline.Selection.Count == 1 ? timeline.Tracks.FirstOrDefault(t => t.Clips.Contains(Timeline.Selection.Single())) : null;
        return track is null ? null : timeline.CaptureLayout(track);
    }
    private void SelectCaptureLayout(TimelineTrack track)
    {
        // Only tracks that have a capture layout are selected. The properties panel is made
        // visible and expanded first, so the inspector can show the layout.
        if (timeline.CaptureLayout(track) is null) return;
        if (workspacePanels.TryGetValue("properties", out var panel)) { panel.Visible = true; panel.Collapsed = false; ApplyWorkspace(); }
        Timeline.SelectTracks([track]);
        RefreshCueInspector();
    }
    private void UpdateCapturePreviewNotice(CaptureSlot slot)
    {
        var take = slot.Take;
        // This does nothing for slots without a take, or whose row has no preview notice, because
        // the notice is only created for takes with an encoding notice.
        if (take is null || !capturePreviewNotices.TryGetValue(slot.Input.Id, out var notice)) return;
        var next = CapturePreviewNotice.Create(LivePreviewEnabled, take.UsesSharedPreview, take.GpuPreview, take.UsesGpuEncoding, take.PreviewFallbackReason);
        // Each property is assigned only when it differs, which avoids needless
        // dependency-property updates on every call. The brush is compared by reference.
        if (notice.Text != next.Text) notice.Text = next.Text;
        if (!ReferenceEquals(notice.Foreground, next.Color)) notice.Foreground = next.Color;
        if (!Equals(notice.ToolTip, next.Detail)) notice.ToolTip = next.Detail;
    }
    private void UpdateCaptureMeter(Guid input, double peak, string? warning)
    {
        if (!captureMeters.TryGetValue(input, out var m)) return;
        // Maps -60…0 dBFS onto the 0–100 bar. For example, peak 0.1 gives -20 dBFS, and (-20 + 60)
        // / 60 × 100 ≈ 66.7. Peaks at or below 0.001 (-60 dBFS) clamp to 0.
        m.Meter.Value = peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) + 60) / 60 * 100, 0, 100);
        // A warning replaces the reading. Below 0.0001 (-80 dBFS) the label says "No signal".
        // Between -80 and -60 dBFS it shows a value while the bar stays empty.
        m.Text.Text = warning ?? (peak > 0.0001 ? $"{20 * Math.Log10(peak):0} dBFS" : UiStrings.T("Kein Pegel", "No signal"));
    }
    /// <summary>
    /// Any kind not listed by name falls to the default arm, labelled as mixed system audio.
    /// </summary>
    private static string CaptureKindName(CaptureInputKind kind) => kind switch
    {
        CaptureInputKind.MediaTitle => UiStrings.T("Medientitel als Text", "Media title as text"),
        CaptureInputKind.Monitor => UiStrings.T("Bildschirm", "Display"),
        CaptureInputKind.Region => UiStrings.T("Bereich", "Region"),
        CaptureInputKind.Window => UiStrings.T("Fenster / Anwendung", "Window / application"),
        CaptureInputKind.Camera => UiStrings.T("Kamera", "Camera"),
        CaptureInputKind.Microphone => UiStrings.T("Mikrofon", "Microphone"),
        CaptureInputKind.ApplicationAudio => UiStrings.T("Anwendungston", "App audio"),
        CaptureInputKind.OtherAudio => UiStrings.T("PC-Ton ohne eine Anwendung", "PC audio excluding an app"),
        _ => UiStrings.T("PC-Ton · gemischt", "System audio · mixed")
    };
    /// <summary>
    /// Any state not matched above, including the default one, is shown as "Ready".
    /// </summary>
    private static string CaptureStateName(CaptureInputState state) => state switch
    {
        CaptureInputState.Live => "● LIVE", CaptureInputState.Paused => "Ⅱ PAUSED", CaptureInputState.Starting => UiStrings.T("Startet …", "Starting …"),
        CaptureInputState.Finishing => UiStrings.T("Abschließen …", "Finishing …"), CaptureInputState.Unavailable => UiStrings.T("Nicht verfügbar", "Unavailable"),
        CaptureInputState.Stopped => UiStrings.T("Beendet · gesperrt bis Session-Ende", "Stopped · locked until session ends"), CaptureInputState.Waiting => UiStrings.T("Warte auf Anwendungsfenster …", "Waiting for application window …"), _ => UiStrings.T("Bereit", "Ready")
    };
    /// <summary>
    /// Adds one "+" button for every `CaptureInputKind` value, in enum order. Each button hands its
    /// kind to `select`.
    /// </summary>
    private static void SourceButtons(StudioDialog dialog, Action<CaptureInputKind> select)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 12) };
        dialog.Body.Children.Add(row);
        foreach (var kind in Enum.GetValues<CaptureInputKind>())
        {
            var button = new Button { Content = "+ " + CaptureKindName(kind), Margin = new Thickness(3), Padding = new Thickness(10, 7, 10, 7) };
            button.Click += (_, _) => select(kind);
            row.Children.Add(button);
        }
    }
    private void ShowCapturePanel(bool foreground = true)
    {
        // Only one panel exists at a time. A repeat call only activates the existing panel, and
        // only in the foreground case.
        if (capturePanel is { } visible) { if (foreground) visible.Activate(); return; }
        // `ShowActivated` follows `foreground`, so a panel opened during a background session end
        // does not take focus.
        var panel = new StudioDialog(this, UiStrings.T("Live Capture · Quellen", "Live Capture · Sources"), 540) { ShowActivated = foreground };
        capturePanel = panel;
        captureHotkeyNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        panel.Body.Children.Add(captureHotkeyNotice);
        UpdateCaptureHotkeyNotice();
        panel.Text(UiStrings.T("Quellen hinzufügen oder wechseln. Pause, Fortsetzen und Stop findest du direkt an der jeweiligen Spur. Play/Pause über der Timeline steuert alle aufnahmebereiten Quellen.", "Add or replace sources here. Pause, resume and stop each source directly on its track. Timeline Play/Pause controls all armed sources."));
        panel.Text(UiStrings.T("Originalaufnahmen: ", "Original recordings: ") + armedCapture?.Folder);
        if (activeCaptureStorage is not null)
            panel.Button(UiStrings.T("Speicher-Fallback · Übertragung anzeigen …", "Storage fallback · show transfers …"), () => ShowCaptureTransferProgress(activeCaptureStorage));
        var capture = armedCapture;
        if (capture is not null) panel.Text(UiStrings.T($"Live-Vorschau: bis {capture.EffectiveLivePreviewHeight}p · {capture.PreviewFps} FPS", $"Live preview: up to {capture.EffectiveLivePreviewHeight}p · {capture.PreviewFps} FPS"));
        var previewText = new TextBlock { TextWrapping = TextWrapping.Wrap }; previewText.SetResourceReference(TextBlock.TextProperty, "UiCapturePreviewVisible");
        var previewToggle = new CheckBox { Content = previewText, Margin = new Thickness(0, 8, 0, 10) };
        // The two-way binding lets the checkbox and the `LivePreviewEnabled` setter stay in step
        // in both directions.
        previewToggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(LivePreviewEnabled)) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
        panel.Body.Children.Add(previewToggle);
        panel.Text(UiStrings.T("Ein Mikrofon und eine PC-Tonquelle folgen jeweils dem Windows-Standardgerät. Mehrere Quellen desselben Typs bleiben fest zugeordnet. Der Zeitkopf bleibt bis Session-Ende gesperrt.", "A single microphone and a single system audio source each follow their Windows default device. Multiple sources of the same type stay assigned. The playhead stays locked until the session ends."));
        SourceButtons(panel, kind => RunCaptureAction(() => ChangeCaptureSourceAsync(kind)));
        captureSourceRows = new StackPanel();
        panel.Body.Children.Add(captureSourceRows);
        var end = panel.Button(UiStrings.T("■ Session beenden", "■ End session"), () => RunCaptureAction(EndCaptureAsync));
        captureEndButton = end;
        panel.Button(UiStrings.T("Audiogeräte testen …", "Test audio devices …"), () => ShowCaptureAudioTests(panel));
        var close = panel.Button(UiStrings.T("Panel schließen", "Close panel"), () => panel.Close());
        panel.FixedActions(end, close);
        // Closing the panel clears every control reference and lookup. After that, meter, notice
        // and refresh calls find nothing and return early.
        panel.Closed += (_, _) => { capturePanel = null; captureSourceRows = null; captureEndButton = null; captureHotkeyNotice = null; captureMeters.Clear(); capturePreviewNotices.Clear(); };
        RefreshCapturePanel();
        panel.Show();
    }
    private void RefreshCapturePanel()
    {
        if (captureSourceRows is null) return;
        // Rows are rebuilt from scratch. The meter and notice maps are cleared with them, so they
        // hold only the controls currently shown.
        captureSourceRows.Children.Clear(); captureMeters.Clear(); capturePreviewNotices.Clear();
        foreach (var slot in captureSlots)
        {
            var row = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
            row.Children.Add(new TextBlock { Text = $"🔒 {slot.Track.Name} · {CaptureStateName(slot.State)}", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold });
            if (slot.Take?.EncodingNotice is { } notice)
            {
                row.Children.Add(new TextBlock { Text = notice, ToolTip = slot.Take.EncodingDetail, Foreground = slot.Take.UsesGpuEncoding ? ExportBackendNotice.GpuColor : ExportBackendNotice.CpuColor, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
                var previewNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
                row.Children.Add(previewNotice); capturePreviewNotices[slot.Input.Id] = previewNotice; UpdateCapturePreviewNotice(slot);
            }
            // This hint appears only for an unavailable default-device audio source that will
            // resume together with the transport.
            if (slot.RetryDefaultAudio && slot.ResumeWithTransport && slot.State == CaptureInputState.Unavailable)
                row.Children.Add(new TextBlock { Text = UiStrings.T("Warte auf Windows-Audiogerät · automatische Wiederaufnahme", "Waiting for Windows audio device · resumes automatically"), TextWrapping = TextWrapping.Wrap, FontSize = 11 });
            if (slot.Input.IsAudio)
                row.Children.Add(new TextBlock { Text = FollowsDefaultAudio(captureSlots.Select(s => s.Input), slot.Input) ? UiStrings.T("Automatisch · Windows-Standardgerät", "Automatic · Windows default device") : UiStrings.T("Fest zugeordnet · mehrere Quellen dieses Typs", "Fixed device · multiple sources of this type"), TextWrapping = TextWrapping.Wrap, FontSize = 11 });
            if (slot.Error is not null) row.Children.Add(new TextBlock { Text = slot.Error, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 4) });
            // Only picture sources, meaning those that are neither audio nor title inputs, get a
            // layout button. It closes the panel before selecting the track's layout in the
            // properties area.
            if (!(slot.Input.IsAudio || slot.Input.IsTitle))
            {
                var button = new Button { Content = UiStrings.T("Bild anordnen · Position und Größe …", "Arrange picture · position and size …"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
                button.Click += (_, _) => { capturePanel?.Close(); SelectCaptureLayout(slot.Track); };
                row.Children.Add(button);
            }
            if (slot.Input.IsAudio)
            {
                var meter = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0, 6, 0, 3) };
                var label = new TextBlock { Text = UiStrings.T("Pegel erscheint während der Aufnahme", "Signal level appears while recording"), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
                row.Children.Add(meter); row.Children.Add(label);
                // The meter is registered by input id so that `UpdateCaptureMeter` can find it.
                // Until the first update, the label shows a placeholder.
                captureMeters[slot.Input.Id] = (meter, label);
            }
            // A Stopped source has finished for this session, so it gets no replace button.
            if (slot.State != CaptureInputState.Stopped)
            {
                var replace = new Button { Content = UiStrings.T("Quelle wechseln …", "Replace source …"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
                // Replacing a source passes its current kind and its slot, so the new source takes
                // over the same slot.
                replace.Click += (_, _) => RunCaptureAction(() => ChangeCaptureSourceAsync(slot.Input.Kind, slot));
                row.Children.Add(replace);
            }
            captureSourceRows.Children.Add(row);
        }
    }

    public int LivePreviewFps => preferences.CapturePreviewFps;

    /// <summary>
    /// Returns an empty string when no session is armed. Otherwise it reports the effective preview
    /// height and fps.
    /// </summary>
    public string CapturePreviewQualityLabel
    {
        get
        {
            var capture = armedCapture;
            if (capture is null) return "";
            return UiStrings.T($"Live · bis {capture.EffectiveLivePreviewHeight}p · {capture.PreviewFps} FPS", $"Live · up to {capture.EffectiveLivePreviewHeight}p · {capture.PreviewFps} FPS");
        }
    }

    public bool LivePreviewEnabled
    {
        get => livePreviewEnabled;
        set
        {
            // Returning early on an unchanged value avoids a redundant notification and a pass
            // over all slots.
            if (livePreviewEnabled == value) return;
            livePreviewEnabled = value;
            Notify(nameof(LivePreviewEnabled));
            Preview?.SetCapturePreviewVisible(value);
            foreach (var slot in captureSlots)
            {
                if (slot.Take is { } take) take.PreviewEnabled = value;
                // Clearing the displayed frame drops the last shown image when preview is toggled.
                // Each slot's notice is then updated to match the new state.
                slot.DisplayedFrame = null;
                UpdateCapturePreviewNotice(slot);
            }
        }
    }
}
