/*
 * Builds and shows a non-modal dialog for choosing one capture source of a given kind: a display,
 * a screen region, a window, a camera, a microphone, a system output or the audio of an
 * application. The media-title kind is handed to a separate dialog. All state lives in local
 * variables and closures of a single call, so each open dialog has its own: the region, the
 * approved windows, the extra program paths, the video and audio settings records and a
 * cancellation source. The device list is filled once the dialog has loaded, and its selection
 * changes drive the format, audio and hint handlers. Accept builds and validates a CaptureInput,
 * resolves duplicate or conflicting audio and checks HDR support. Closing the dialog cancels
 * pending work and completes the returned task with the accepted selection, or null.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// The class keeps no fields, so separate calls share no state.
/// </summary>
internal static class CaptureSourceDialog
{
    /// <summary>
    /// Returns at once after Show with a task that completes only when the dialog closes. The
    /// result is null unless Accept succeeded. previous prefills every control, and sources are the
    /// inputs already configured, used for duplicate and conflict checks.
    /// </summary>
    internal static Task<CaptureSourceSelection?> PickSelectionAsync(Window owner, CaptureInputKind kind,
        CaptureInput? previous = null, IEnumerable<CaptureInput>? sources = null)
    {
        if (kind == CaptureInputKind.MediaTitle)
            return MediaTitleDialog.PickAsync(owner, previous, sources);
        // Both process-audio kinds identify their audio through a window's process, so they reuse
        // the whole window-selection path through windowSource.
        var processAudio = kind is CaptureInputKind.ApplicationAudio or CaptureInputKind.OtherAudio;
        var windowSource = kind == CaptureInputKind.Window || processAudio;
        var dialog = new StudioDialog(owner,
            UiStrings.T("Aufnahmequelle auswählen", "Choose recording source"), 650);
        // Completed only from the Closed handler, so every way of closing, including Cancel and
        // the title bar, yields a result.
        var completion = new TaskCompletionSource<CaptureSourceSelection?>();
        // Materialised once so every check in Accept sees the same set. A null sources argument
        // becomes an empty array.
        var existingSources = sources?.ToArray() ?? [];
        // Cancelled when the dialog closes. Every await below checks it afterwards so that late
        // results never touch a closed dialog.
        var lifetime = new CancellationTokenSource();
        CaptureSourceSelection? result = null;
        // formatRequest numbers camera format queries so that only the newest may publish its
        // result. loading stays true while that query runs and makes Accept refuse.
        int formatRequest = 0;
        var loading = false;
        // The default arm covers Camera and any other kind not listed above.
        dialog.Text(kind switch
        {
            CaptureInputKind.Monitor => UiStrings.T("Gesamter Bildschirm einschließlich sichtbarer Fenster und Benachrichtigungen.", "Entire display, including visible windows and notifications."),
            CaptureInputKind.Region => UiStrings.T("Bildschirm wählen und den gewünschten Bereich neu auswählen. Die bisherige Auswahl bleibt erhalten, bis du sie änderst.", "Choose a display and select a new region. The previous region is kept until you change it."),
            CaptureInputKind.Window => UiStrings.T("Fenster auswählen und unten festlegen, ob dessen Ton mit aufgenommen werden soll. Weitere Einstellungen für Client-/Spielwechsel sind optional.", "Choose a window and select below whether to record its audio too. Additional settings for client/game transitions are optional."),
            CaptureInputKind.Microphone => UiStrings.T("Mikrofon separat aufnehmen. Mithören ist aus. Stumm schreibt Stille in dieselbe laufende Aufnahme.", "Record a separate microphone. Monitoring is off. Mute writes silence into the same recording."),
            CaptureInputKind.SystemAudio => UiStrings.T("Gesamter Ton dieses Windows-Ausgabegeräts – einschließlich Musik, Benachrichtigungen und Studio-Wiedergabe. Wenn nur bestimmte Programme aufgenommen werden sollen, wähle stattdessen deren Anwendungston.", "All sound from this Windows output, including music, notifications and Studio playback. To record only specific programs, select their app audio instead."),
            CaptureInputKind.ApplicationAudio => UiStrings.T("Nur Ton der ausgewählten Anwendung und ihrer Unterprozesse. Andere Anwendungen und das Mikrofon bleiben getrennt. Bei Browsern umfasst dies gegebenenfalls mehrere Tabs und Fenster derselben Anwendung.", "Only sound from the selected application and its child processes. Other apps and the microphone stay separate. Browsers may include multiple tabs and windows of the same application."),
            CaptureInputKind.OtherAudio => UiStrings.T("Optional: Alle PC-Geräusche außer EINER Anwendung aufnehmen, auch Benachrichtigungen. Wähle unten die auszuschließende Anwendung. Mehrere separat aufgenommene Anwendungen lassen sich hier derzeit nicht gemeinsam ausschließen. Wenn du nur Anwendungston möchtest, brauchst du diese Quelle nicht.", "Optional: Record all PC sounds except ONE app, including notifications. Select the app to exclude below. Excluding several separately recorded apps together is not supported yet. You do not need this source to record app audio only."),
            _ => UiStrings.T("Kamera und ein vom Gerät unterstütztes Format auswählen.", "Choose a camera and a format supported by the device.")
        });
        if (windowSource)
            dialog.Text(kind == CaptureInputKind.OtherAudio
                ? UiStrings.T("Diese Anwendung aus dem PC-Ton ausschließen", "Exclude this app from PC audio")
                : UiStrings.T("Verfügbare Fenster · hier auswählen", "Available windows · choose here"));
        // One combo box holds displays, windows, cameras or audio outputs depending on kind.
        // Accept later tells them apart by the runtime type of the selected item, not by kind.
        var devices = new ComboBox { DisplayMemberPath = windowSource ? nameof(CaptureWindow.Title) : nameof(CaptureDevice.Name), Margin = new(0, 4, 0, 10) };
        dialog.Body.Children.Add(devices);
        if (windowSource)
            dialog.Text(UiStrings.T("Hier stehen Anwendungsfenster einschließlich minimierter Fenster. Hintergrundprozesse und Studio-Fenster werden nicht angeboten.", "This lists application windows, including minimized windows. Background processes and Studio windows are not listed."));
        // Only cameras show the format list. For every other kind it stays empty and hidden.
        var formats = new ComboBox { Margin = new(0, 4, 0, 10), Visibility = kind == CaptureInputKind.Camera ? Visibility.Visible : Visibility.Collapsed };
        dialog.Body.Children.Add(formats);
        // fps and cursor exist for every kind because Accept reads them for any window-based kind,
        // including process audio, where they are never shown. Their defaults of 30 and checked
        // therefore matter there.
        var fps = new ComboBox { ItemsSource = new[] { 15, 30, 60 }, SelectedItem = previous?.Screen?.Fps ?? 30, Margin = new(0, 4, 0, 10) };
        var cursor = new CheckBox { Content = UiStrings.T("Mauszeiger aufnehmen", "Include cursor"), IsChecked = previous?.Screen?.Cursor ?? true, Margin = new(0, 4, 0, 10) };
        if (kind is CaptureInputKind.Monitor or CaptureInputKind.Region or CaptureInputKind.Window)
        {
            dialog.Text(UiStrings.T("Bildrate (FPS)", "Frame rate (FPS)"));
            dialog.Body.Children.Add(fps);
            dialog.Body.Children.Add(cursor);
        }

        // Pinned outside the scrolling body. It carries progress text, errors and the region size.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 12) };
        dialog.FixedStatus(status);
        // Shown up front so the user sees the limitation before choosing. Accept throws the same
        // message.
        if (processAudio && !ProcessAudioActivation.Supported)
            status.Text = ProcessAudioActivation.Unsupported;
        // A previous source's screen options count as a region only when that source was itself a
        // region.
        ScreenCaptureOptions? selectedRegion = previous?.Kind == CaptureInputKind.Region ? previous.Screen : null;
        // The separate audio choice exists only for screen and window video. It receives the
        // existing sources and the previously stored include flag.
        var audioChoice = kind is CaptureInputKind.Monitor or CaptureInputKind.Region or CaptureInputKind.Window
            ? new CaptureAudioChoice(kind, existingSources, previous?.IncludeApplicationAudio)
            : null;
        // For Monitor and Window, each selection change passes the audio choice the selected
        // window (null for a display), the display's options at 30 fps without cursor, and the
        // window list. That list is the combo's items when they are windows, otherwise a fresh
        // enumeration.
        if (audioChoice != null && kind != CaptureInputKind.Region)
            devices.SelectionChanged += (_, _) => audioChoice.SetContext(devices.SelectedItem as CaptureWindow,
                kind == CaptureInputKind.Region ? selectedRegion : (devices.SelectedItem as CaptureDisplay)?.Options(30, false),
                devices.ItemsSource as CaptureWindow[] ?? CaptureDesktop.Windows(false, true));
        // Region mode keeps its own selection handler because the region must be reset and shown
        // whenever the display changes.
        if (kind == CaptureInputKind.Region)
        {
            void UpdateRegion()
            {
                // For example, a 1280 by 720 region at the top-left corner reads "1280 × 720 px ·
                // X 0 · Y 0".
                status.Text = selectedRegion is { } r
                    ? $"{r.Width} × {r.Height} px · X {r.X} · Y {r.Y}"
                    : UiStrings.T("Bitte einen Bereich auswählen.", "Please select a region.");
            }
            devices.SelectionChanged += (_, _) =>
            {
                // Region coordinates belong to one display's device, so switching to another
                // device name discards them. Reselecting the same display keeps them.
                if (devices.SelectedItem is CaptureDisplay display && selectedRegion?.DeviceName != display.DeviceName)
                    selectedRegion = null;
                UpdateRegion();
                audioChoice?.SetContext(null, selectedRegion, CaptureDesktop.Windows(false, true));
            };
            // Uses the current fps and cursor settings. A cancelled pick returns null and leaves
            // the earlier region in place.
            dialog.Button(UiStrings.T("Neuen Bereich auswählen …", "Select a new region …"), () =>
            {
                if (devices.SelectedItem is not CaptureDisplay display) return;
                if (CaptureDesktop.PickRegion(display, (int)fps.SelectedItem!, cursor.IsChecked == true, dialog) is { } region)
                    selectedRegion = region;
                UpdateRegion();
                audioChoice?.SetContext(null, selectedRegion, CaptureDesktop.Windows(false, true));
            });
            // Sets the initial status before any display is loaded, either showing the previous
            // region or asking for one.
            UpdateRegion();
        }
        if (audioChoice != null)
            dialog.Body.Children.Add(audioChoice);
        if (kind == CaptureInputKind.Window)
            dialog.Text(UiStrings.T("Minimierte Fenster sind auswählbar. Ihre Bildaufnahme wartet, bis das Fenster wieder angezeigt wird.", "Minimized windows can be selected. Picture recording waits until the window is visible again."));
        // Windows the recording may follow in addition to the one selected above. Shared by the
        // list buttons, the hint and Accept.
        var approved = new List<CaptureWindow>();
        // Checked by default for a new source, or when the previous source stored at least one
        // application path.
        var followApplication = new CheckBox
        {
            Content = UiStrings.T("Neuen Fenstern dieser Programme automatisch folgen", "Automatically follow new windows of these programs"),
            IsChecked = previous == null || previous.ApplicationPaths is { Length: > 0 },
            Margin = new(0, 8, 0, 8)
        };
        var applicationHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 8) };
        // Copy of the previous paths, so edits stay local until Accept. After pruning below it
        // holds only manually added programs.
        var extraApplications = new List<string>(previous?.ApplicationPaths ?? []);
        // Combines the suggested programs of every approved window and of the selected window with
        // the manual paths, removing case-insensitive duplicates. The label lists file names only,
        // and the tooltip lists full paths. Accept stores the same union when following is on.
        void UpdateApplicationHint()
        {
            var suggested = approved.SelectMany(w => CaptureDesktop.SuggestedApplications(w.ExecutablePath))
                .Concat(CaptureDesktop.SuggestedApplications((devices.SelectedItem as CaptureWindow)?.ExecutablePath));
            var allowed = suggested.Concat(extraApplications).Distinct(StringComparer.OrdinalIgnoreCase);
            applicationHint.Text = UiStrings.T("Erlaubte Programme für den Fensterwechsel: ", "Allowed programs for window transitions: ") +
                                   string.Join(", ", allowed.Select(Path.GetFileName));
            applicationHint.ToolTip = string.Join(Environment.NewLine, allowed);
        }
        if (windowSource)
        {
            // The transition editor is occasionally useful, but it is not the
            // normal fork. Keep the ordinary window choice flat and folded away.
            int transitionStart = dialog.Body.Children.Count;
            var windows = CaptureDesktop.Windows(false, true);
            // Only windows that still exist are restored. A window matches if its handle is in the
            // previous approved list or is the previous screen window, or if its handle and
            // process id pair was stored.
            approved.AddRange(windows.Where(w => previous?.ApprovedWindows?.Contains(w.Handle) == true ||
                                                 previous?.Screen?.WindowHandle == w.Handle ||
                                                 previous?.WindowIdentities?.Contains(new(w.Handle, w.ProcessId)) == true));
            // Requires both the handle and the stored handle and process pair, so a handle now
            // owned by another process is not treated as the previous window.
            var previousWindow = windows.FirstOrDefault(w => w.Handle == previous?.Screen?.WindowHandle &&
                                                             previous.WindowIdentities?.Contains(new(w.Handle, w.ProcessId)) == true);
            // A known process previously approved manually may remain a manual
            // transition target. Discovered related processes, however, stay
            // suggestions and disappear with the game/window selection.
            if (previousWindow != null)
                extraApplications.RemoveAll(p =>
                    CaptureDesktop.SuggestedApplications(previousWindow.ExecutablePath)
                        .Contains(p, StringComparer.OrdinalIgnoreCase));
            dialog.Text(UiStrings.T("Zusätzliche Fenster, denen diese Aufnahme folgen darf", "Additional windows this recording may follow"));
            var list = new ListBox
            {
                DisplayMemberPath = nameof(CaptureWindow.Title),
                Height = 100,
                Margin = new(0, 0, 0, 8),
                Style = (Style)dialog.FindResource("StudioCaptureWindowList")
            };
            dialog.Body.Children.Add(list);
            var groupHint = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 8)
            };
            dialog.Body.Children.Add(groupHint);
            void RefreshApproved()
            {
                // approved is the same List instance every time, so the source is cleared first.
                // Reassigning the identical reference would not refresh the shown items.
                list.ItemsSource = null;
                list.ItemsSource = approved;
                groupHint.Text = UiStrings.T(
                    "Für eine normale Aufnahme reicht das oben gewählte Fenster. Diese Liste ist nur für den automatischen Wechsel zu weiteren Fenstern bestimmt.",
                    "The window selected above is enough for a normal recording. This list is only for automatically switching to additional windows.");
                UpdateApplicationHint();
            }
            RefreshApproved();
            // Kept in a variable so the move into the expander can skip it, and the mouse picker
            // stays on the main page.
            var mousePicker = dialog.Button(
                UiStrings.T("Fenster mit der Maus auswählen …", "Pick window with the mouse …"), async () =>
            {
                try
                {
                    status.Text = UiStrings.T("Gewünschtes Fenster anklicken · Esc bricht ab.",
                        "Click the desired window · Esc cancels.");
                    // Hidden so the user can click the target window underneath.
                    dialog.Hide();
                    var picked = await CaptureDesktop.PickWindowAsync(lifetime.Token);
                    // If the dialog closed while picking, nothing is touched, and the finally
                    // block does not show it again.
                    if (lifetime.IsCancellationRequested)
                        return;
                    if (picked != null)
                    {
                        // The list is reloaded so a newly opened window is present. If no window
                        // with the picked handle is found, the selection becomes null.
                        devices.ItemsSource = CaptureDesktop.Windows(false, true);
                        devices.SelectedItem = ((CaptureWindow[])devices.ItemsSource).FirstOrDefault(w => w.Handle == picked.Handle);
                    }
                }
                finally
                {
                    // Shows the dialog again after any pick, including a failed one, unless it was
                    // closed meanwhile.
                    if (!lifetime.IsCancellationRequested)
                    {
                        dialog.Show();
                        dialog.Activate();
                    }
                }
            });
            dialog.Button(UiStrings.T("Oben gewähltes Fenster zusätzlich erlauben", "Also allow the window selected above"), () =>
            {
                var selected = devices.SelectedItem as CaptureWindow;
                // Windows are compared by handle, so approving the same window twice is a no-op.
                if (selected != null && !approved.Any(w => w.Handle == selected.Handle))
                {
                    approved.Add(selected);
                    RefreshApproved();
                }
            });
            dialog.Button(UiStrings.T("Markiertes Fenster aus dieser Liste entfernen", "Remove selected window from this list"), () =>
            {
                if (list.SelectedItem is CaptureWindow picked)
                {
                    approved.Remove(picked);
                    RefreshApproved();
                }
            });
            dialog.Body.Children.Add(followApplication);
            dialog.Body.Children.Add(applicationHint);
            // Keeps the hint in step with the selection, since its suggestions include the
            // selected window.
            devices.SelectionChanged += (_, _) => UpdateApplicationHint();
            dialog.Button(UiStrings.T("Wechsel zu einem weiteren Programm erlauben …", "Allow switching to another program …"), () =>
            {
                // Adding a program implies that the recording should follow it, so the checkbox is
                // turned on. Repeated picks are removed as duplicates by the hint and by Accept.
                var picker = new Microsoft.Win32.OpenFileDialog { Filter = UiStrings.T("Programme (*.exe)|*.exe", "Programs (*.exe)|*.exe") };
                if (picker.ShowDialog(dialog) == true)
                {
                    extraApplications.Add(picker.FileName);
                    followApplication.IsChecked = true;
                    UpdateApplicationHint();
                }
            });
            dialog.Text(UiStrings.T("Client → Spiel: Bei bekannten Spielen werden die zugehörigen Programme vorgeschlagen. Diese Spur folgt jeweils einem erlaubten Fenster. Unabhängige Anwendungen als eigene Quellen hinzufügen.", "Client → game: Related programs are suggested for known games. This track follows one allowed window at a time. Add independent apps as separate sources."));
            // The generic dialog has no expander/foldout primitive, and this
            // panel is only a progressive extension of the same source page.
            // Move the already-built controls behind a native WPF Expander so
            // the normal source-choice page stays short and calm.
            var transitionPanel = new StackPanel();
            // ToArray takes a snapshot first, because children are removed from the same
            // collection inside the loop.
            foreach (var child in dialog.Body.Children.Cast<UIElement>()
                         .Skip(transitionStart)
                         .Where(child => child != mousePicker).ToArray())
            {
                dialog.Body.Children.Remove(child);
                transitionPanel.Children.Add(child);
            }
            dialog.Body.Children.Add(new Expander
            {
                Header = UiStrings.T("Fensterwechsel · optional (z. B. Client → Spiel)",
                    "Window transitions · optional (e.g. client → game)"),
                Content = transitionPanel,
                Margin = new(0, 8, 0, 14)
            });
        }
        // Runs for every kind, but returns at once unless the kind is Camera.
        devices.SelectionChanged += async (_, _) => await RefreshFormatsAsync();
        dialog.Button(windowSource ? UiStrings.T("Fensterliste aktualisieren", "Refresh windows") :
                      kind is CaptureInputKind.Monitor or CaptureInputKind.Region ? UiStrings.T("Bildschirmliste aktualisieren", "Refresh displays") : UiStrings.T("Geräteliste aktualisieren", "Refresh devices"),
            async () => await RefreshDevicesAsync());

        // Queries the selected camera's formats and publishes them only if no newer query started
        // meanwhile and the dialog is still open.
        async Task RefreshFormatsAsync()
        {
            if (kind != CaptureInputKind.Camera) return;
            // For example, selecting camera A and then camera B gives requests 1 and 2. When A's
            // query finishes, formatRequest is already 2, so its formats are dropped.
            int request = ++formatRequest;
            formats.ItemsSource = null;
            // Without a selected camera the list stays empty and loading is left unchanged.
            if (devices.SelectedItem is not CaptureDevice device) return;
            loading = true;
            status.Text = UiStrings.T("Unterstützte Kameraformate werden abgefragt …", "Querying supported camera formats …");
            try
            {
                // Formats above 60 fps are never offered.
                var all = (await CaptureDevices.FormatsAsync(device.Address, lifetime.Token))
                          .Where(f => f.Fps <= 60)
                          .ToArray();
                if (request != formatRequest || lifetime.IsCancellationRequested) return;
                formats.ItemsSource = all;
                // Prefers the exact previous format. Otherwise it takes the last reported format
                // with height up to 1080 and at most 30 fps, and then the first one.
                formats.SelectedItem = all.FirstOrDefault(f => f == previous?.Format) ??
                                       all.LastOrDefault(f => f.Height <= 1080 && f.Fps <= 30) ?? all.FirstOrDefault();
                status.Text = all.Length == 0
                    ? UiStrings.T("Keine Formate gemeldet. Geräteliste aktualisieren oder Kamera erneut wählen.", "No formats reported. Refresh devices or select the camera again.")
                    : UiStrings.T("Bereit. Quelle übernehmen und anschließend Live Capture starten.", "Ready. Use this source, then start Live Capture.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // An error from a stale query or from a closed dialog is not shown.
                if (!lifetime.IsCancellationRequested && request == formatRequest) status.Text = ex.Message;
            }
            finally
            {
                // Only the newest query clears loading, so an older one finishing first cannot
                // unlock Accept while the newest is still pending.
                if (request == formatRequest) loading = false;
            }
        }

        // Fills the shared combo according to kind and selects an item. The selection raises the
        // handlers above for formats, audio context, region and hints.
        async Task RefreshDevicesAsync()
        {
            try
            {
                if (kind is CaptureInputKind.Monitor or CaptureInputKind.Region)
                {
                    var displays = CaptureDisplays.List();
                    devices.ItemsSource = displays;
                    var display = previous?.Screen;
                    // Matches the previous display by device name. If that display is gone the
                    // selection stays empty rather than falling back.
                    devices.SelectedItem = display != null ? displays.FirstOrDefault(d => d.DeviceName == display.DeviceName) : displays.FirstOrDefault();
                    devices.IsEnabled = true;
                    return;
                }
                if (windowSource)
                {
                    var windows = CaptureDesktop.Windows(false, true);
                    devices.ItemsSource = windows;
                    // Falls back to the first window when the previous one no longer exists.
                    devices.SelectedItem = windows.FirstOrDefault(w => w.Handle == previous?.Screen?.WindowHandle) ?? windows.FirstOrDefault();
                    return;
                }
                if (kind == CaptureInputKind.Camera)
                {
                    // Only devices that report video are listed.
                    var devicesList = (await CaptureDevices.ListAsync(lifetime.Token)).Where(d => d.Video).ToArray();
                    if (lifetime.IsCancellationRequested) return;
                    devices.ItemsSource = devicesList;
                    // When editing, only the exact previous device is selected. If it has
                    // disappeared nothing is selected, and Accept reports the missing source.
                    devices.SelectedItem = previous == null ? devicesList.FirstOrDefault() : devicesList.FirstOrDefault(d => d.Address == previous.DeviceId);
                }
                else
                {
                    // Only Microphone and SystemAudio reach this branch. The flag picks capture
                    // endpoints for the microphone and output endpoints otherwise.
                    bool capture = kind == CaptureInputKind.Microphone;
                    var outputs = SystemAudioCapture.Outputs(capture);
                    devices.ItemsSource = outputs;
                    var defaultDevice = previous == null ? SystemAudioCapture.DefaultDevice(capture) : null;
                    // Editing selects the stored device id or nothing. A new source prefers the
                    // current default device, then the first listed one.
                    devices.SelectedItem = previous != null ? outputs.FirstOrDefault(d => d.Id == previous.DeviceId) : outputs.FirstOrDefault(d => d.Id == defaultDevice?.Id) ?? outputs.FirstOrDefault();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                if (!lifetime.IsCancellationRequested) status.Text = ex.Message;
            }
        }
        // Defaults for a new source. Both records are replaced through with-expressions, and
        // Accept reads whichever instance the closures assigned last.
        var videoSettings = previous?.VideoSettings ?? new CaptureVideoSettings(CaptureVideoQuality.High, 8, true, CaptureColorMode.Sdr, CaptureHdrProcessing.Gpu);
        var audioSettings = previous?.AudioSettings ?? new CaptureAudioSettings(CaptureAudioFormat.WaveFloat, 48_000, 192);
        // Decides which settings block is built below and which of the two records Accept stores.
        var isAudio = processAudio || kind is CaptureInputKind.Microphone or CaptureInputKind.SystemAudio;
        if (!isAudio)
        {
            // Screen kinds get colour and HDR choices. Cameras get none and are forced to SDR in
            // the else branch.
            if (kind is CaptureInputKind.Monitor or CaptureInputKind.Region or CaptureInputKind.Window)
            {
                dialog.Text(UiStrings.T("Bildschirmfarben · passend zur Windows-HDR-Einstellung wählen", "Screen colour · match the Windows HDR setting"));
                // The selected index is cast straight to CaptureColorMode, so the entry order must
                // match the enum order.
                var colours = new ComboBox
                {
                    ItemsSource = new[]
                    {
                        UiStrings.T("SDR-Quelle", "SDR source"),
                        UiStrings.T("HDR-Quelle → SDR erzwingen (Tone Mapping)", "HDR source → force SDR (tone mapping)"),
                        UiStrings.T("HDR-Quelle → HDR beibehalten (HEVC · 10 Bit · Beta)", "HDR source → preserve HDR (HEVC · 10 bit · Beta)")
                    },
                    SelectedIndex = (int)videoSettings.ColorMode,
                    Margin = new(0, 0, 0, 10)
                };
                colours.SelectionChanged += (_, _) => videoSettings = videoSettings with { ColorMode = (CaptureColorMode)colours.SelectedIndex };
                dialog.Body.Children.Add(colours);
                var hdrProcessing = new StackPanel { Margin = new(0, 0, 0, 10) };
                hdrProcessing.Children.Add(new TextBlock
                {
                    Text = UiStrings.T("HDR-Farbumrechnung während der Aufnahme", "HDR colour conversion during recording"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new(0, 0, 0, 6)
                });
                // Index 0 is the CPU entry and index 1 the GPU entry, cast directly to
                // CaptureHdrProcessing.
                var processor = new ComboBox
                {
                    ItemsSource = new[]
                    {
                        UiStrings.T("CPU · empfohlen", "CPU · recommended"),
                        UiStrings.T("GPU · benötigt freie Grafikleistung", "GPU · requires available graphics capacity")
                    },
                    SelectedIndex = (int)videoSettings.HdrProcessing
                };
                // With no HdrFramesFactory registered, only GPU processing remains. The setting is
                // forced to Gpu, and the combo is locked on index 1.
                if (CaptureSession.HdrFramesFactory == null)
                {
                    videoSettings = videoSettings with { HdrProcessing = CaptureHdrProcessing.Gpu };
                    processor.SelectedIndex = 1;
                    processor.IsEnabled = false;
                }
                processor.SelectionChanged += (_, _) => videoSettings = videoSettings with { HdrProcessing = (CaptureHdrProcessing)processor.SelectedIndex };
                hdrProcessing.Children.Add(processor);
                hdrProcessing.Children.Add(new TextBlock
                {
                    Text = UiStrings.T("CPU empfohlen: HDR-Farbumrechnung auf der GPU kann deren Auslastung stark erhöhen, besonders während eines Spiels. Die CPU-Option entlastet die GPU bei diesem Arbeitsschritt. Auch die CPU benötigt Reserven für Auflösung und Bildrate. Vor längeren Aufnahmen eine kurze Testaufnahme prüfen. NVIDIA-Videocodierung und Export bleiben unabhängig von dieser Auswahl.", "CPU recommended: HDR colour conversion on the GPU can significantly increase its load, especially while gaming. The CPU option reduces GPU work for this step. The CPU also needs capacity for the selected resolution and frame rate. Check a short recording before longer sessions. NVIDIA video encoding and export remain independent of this choice."),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new(0, 8, 0, 0)
                });
                // The processor choice only affects PreserveHdr. Accept checks HDR support for
                // HdrToSdr regardless, and for PreserveHdr only with GPU processing.
                void UpdateHdrProcessing()
                {
                    hdrProcessing.Visibility = videoSettings.ColorMode == CaptureColorMode.PreserveHdr ? Visibility.Visible : Visibility.Collapsed;
                }
                colours.SelectionChanged += (_, _) => UpdateHdrProcessing();
                UpdateHdrProcessing();
                dialog.Body.Children.Add(hdrProcessing);
                dialog.Text(UiStrings.T("HDR10-Aufnahme und -Export sind Beta. Bei aktiviertem Windows-HDR eine HDR-Option wählen. Die Arbeitsvorschau wird nach SDR umgerechnet; das HDR-Original bleibt für HDR- oder SDR-Export erhalten. Aufnahme, Hardware und Treiber müssen HDR unterstützen. Empfehlung nach einer HDR-Aufnahme: Projekt speichern und das Studio vor der Bearbeitung neu starten. Direkt nach der Aufnahme kann der Ton in der Bearbeitungsvorschau versetzt sein; in den bestätigten Tests war der Export synchron.", "HDR10 recording and export are in beta. Choose an HDR option when Windows HDR is enabled. Editing preview is tone mapped to SDR; the HDR original is retained for HDR or SDR export. Recording hardware and drivers must support HDR. After an HDR recording, save the project and restart Studio before editing. Audio may be out of sync in the editing preview directly after recording; exports were synchronized in the confirmed tests."));
            }
            else
                videoSettings = videoSettings with { ColorMode = CaptureColorMode.Sdr };
            dialog.Text(UiStrings.T("Aufnahmequalität · Originalvideo", "Recording quality · original video"));
            // The index maps onto CaptureVideoQuality, so its order must match the enum.
            var quality = new ComboBox
            {
                ItemsSource = new[]
                {
                    UiStrings.T("Hoch · größere Datei", "High · larger file"),
                    UiStrings.T("Ausgewogen", "Balanced"),
                    UiStrings.T("Kompakt · kleinere Datei", "Compact · smaller file"),
                    UiStrings.T("Eigene Zielbitrate", "Custom target bitrate")
                },
                SelectedIndex = (int)videoSettings.Quality,
                Margin = new(0, 0, 0, 12)
            };
            dialog.Body.Children.Add(quality);
            // Starts visible when the stored quality is already the custom bitrate.
            var bitrate = new StackPanel { Visibility = videoSettings.Quality == CaptureVideoQuality.Bitrate ? Visibility.Visible : Visibility.Collapsed, Margin = new(0, 8, 0, 8) };
            bitrate.Children.Add(new TextBlock { Text = UiStrings.T("Zielbitrate (Mbit/s · 0,25–200)", "Target bitrate (Mbit/s · 0.25–200)") });
            // Limits input to 0.25–200 Mbit/s and writes each change straight into the settings
            // record.
            bitrate.Children.Add(LiveNumberInput.Create(videoSettings.Megabits, 0.25, 200,
                v => videoSettings = videoSettings with { Megabits = v }, () => { }));
            dialog.Body.Children.Add(bitrate);
            quality.SelectionChanged += (_, _) =>
            {
                videoSettings = videoSettings with { Quality = (CaptureVideoQuality)quality.SelectedIndex };
                // Index 3 is the custom entry and must stay last and in line with
                // CaptureVideoQuality.Bitrate.
                bitrate.Visibility = quality.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            };
            var hardware = new CheckBox { Content = UiStrings.T("GPU-Encoding verwenden, wenn NVIDIA verfügbar ist", "Use GPU encoding when NVIDIA is available"), IsChecked = videoSettings.Hardware, Margin = new(0, 8, 0, 8) };
            // Click fires only on user interaction, so the initial IsChecked value does not
            // rewrite the setting.
            hardware.Click += (_, _) => videoSettings = videoSettings with { Hardware = hardware.IsChecked == true };
            dialog.Body.Children.Add(hardware);
            dialog.Text(UiStrings.T("Qualitätsstufen verwenden eine variable Bitrate: Bewegung und Bildrauschen brauchen mehr Daten. Die eigene Bitrate ist ein Zielwert. Ohne passenden GPU-Encoder wird die CPU verwendet. Die Bildrate der Live-Vorschau wählst du neben Live Capture. Die Aufnahme-FPS bleibt davon unabhängig.", "Quality presets use a variable bitrate: motion and image noise require more data. A custom bitrate is a target. Without a compatible GPU encoder, the CPU is used. Choose the live preview frame rate next to Live Capture. Recording FPS is independent."));
        }
        else
        {
            dialog.Text(UiStrings.T("Audioqualität · Originalaufnahme", "Audio quality · original recording"));
            // The index maps onto CaptureAudioFormat, so the five entries must follow the enum
            // order.
            var format = new ComboBox { ItemsSource = new[] { "WAV · " + UiStrings.T("Geräteformat (verlustfrei)", "device format (lossless)"), "WAV · 16-bit PCM", "WAV · 24-bit PCM", "FLAC · " + UiStrings.T("verlustfrei komprimiert", "losslessly compressed"), "AAC · " + UiStrings.T("einstellbare Bitrate", "custom bitrate") }, SelectedIndex = (int)audioSettings.Format, Margin = new(0, 0, 0, 14) };
            dialog.Body.Children.Add(format);
            var rate = new ComboBox { ItemsSource = new[] { 44100, 48000 }, SelectedItem = audioSettings.SampleRate, Margin = new(0, 6, 0, 6) };
            var bits = new ComboBox { ItemsSource = new[] { 64, 96, 128, 160, 192, 256, 320 }, SelectedItem = audioSettings.Kilobits, Margin = new(0, 6, 0, 6) };
            var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8) };
            dialog.Text(UiStrings.T("Abtastrate (Hz)", "Sample rate (Hz)"));
            dialog.Body.Children.Add(rate);
            var bitLabel = new TextBlock { Text = "AAC · kbit/s" };
            dialog.Body.Children.Add(bitLabel);
            dialog.Body.Children.Add(bits);
            dialog.Body.Children.Add(info);
            // The level test applies only to device-based audio. Process audio has no output
            // device to test.
            if (!processAudio)
                CaptureAudioTest.Add(dialog, () => devices.SelectedItem as CaptureAudioOutput, kind == CaptureInputKind.Microphone);
            // Rebuilds all three audio fields from the combos at once. The bitrate is visible only
            // for AAC, and the sample rate is locked for the device-format WAV, which keeps the
            // device's own rate.
            void UpdateAudio()
            {
                audioSettings = audioSettings with
                {
                    Format = (CaptureAudioFormat)format.SelectedIndex,
                    SampleRate = (int)rate.SelectedItem!,
                    Kilobits = (int)bits.SelectedItem!
                };
                bits.Visibility = bitLabel.Visibility = audioSettings.Format == CaptureAudioFormat.Aac ? Visibility.Visible : Visibility.Collapsed;
                rate.IsEnabled = audioSettings.Format != CaptureAudioFormat.WaveFloat;
                info.Text = audioSettings.Format == CaptureAudioFormat.WaveFloat
                    ? UiStrings.T("Unkomprimiertes Geräteformat: keine verlustbehaftete Bitrate. Beispielsweise benötigen 32-bit Float bei 48 kHz und zwei Kanälen 3.072 kbit/s. Der Pegel wird während der Aufnahme angezeigt.", "Uncompressed device format: no lossy bitrate. For example, 32-bit float at 48 kHz with two channels requires 3,072 kbit/s. The signal level is shown while recording.")
                    : UiStrings.T("WAV/FLAC verwenden Bit-Tiefe und Abtastrate; AAC verwendet die gewählte Bitrate. Die Zieldatei wird beim Beenden des Abschnitts erzeugt. Bis dahin bleibt die verlustfreie Aufnahme erhalten.", "WAV/FLAC use bit depth and sample rate; AAC uses the selected bitrate. The target file is created when the segment ends. Until then, the lossless recording is retained.");
            }
            // The final call aligns visibility, enabled state and the info text with the initial
            // settings.
            format.SelectionChanged += (_, _) => UpdateAudio(); rate.SelectionChanged += (_, _) => UpdateAudio(); bits.SelectionChanged += (_, _) => UpdateAudio(); UpdateAudio();
        }

        // Accept is async void and awaits the HDR check, so this flag blocks a second click while
        // the first is still running.
        var accepting = false;
        async void Accept()
        {
            if (accepting) return;
            accepting = true;
            try
            {
                if (processAudio && !ProcessAudioActivation.Supported)
                    throw new IOException(ProcessAudioActivation.Unsupported);
                if (loading) throw new IOException(UiStrings.T("Kameraformate werden noch geladen.", "Camera formats are still loading."));
                // Keeps the previous id so an edited source replaces itself rather than being
                // added anew.
                var id = previous?.Id ?? Guid.NewGuid();
                CaptureInput input;
                if (devices.SelectedItem is CaptureDisplay display)
                {
                    // A region reuses the chosen area with the current fps and cursor settings.
                    // Otherwise the user is asked to pick one now, and cancelling that returns
                    // with the dialog still open.
                    var screenOptions = kind == CaptureInputKind.Region
                        ? (selectedRegion is { } region
                            ? region with { Fps = (int)fps.SelectedItem!, Cursor = cursor.IsChecked == true }
                            : CaptureDesktop.PickRegion(display, (int)fps.SelectedItem!, cursor.IsChecked == true, dialog))
                        : display.Options((int)fps.SelectedItem!, cursor.IsChecked == true);
                    if (screenOptions == null) return;
                    // The name ends in the display number, for example "Region – Display 2" in
                    // English.
                    input = new CaptureInput(id, kind, (kind == CaptureInputKind.Region
                            ? UiStrings.T("Region – Bildschirm ", "Region – Display ")
                            : UiStrings.T("Screen – Bildschirm ", "Screen – Display ")) + display.Number,
                        display.DeviceName, screenOptions);
                }
                else if (devices.SelectedItem is CaptureWindow window)
                {
                    // The device id is "window:" followed by the handle. The approved handles and
                    // identities always include the selected window once. Application paths are
                    // stored only when following is on, and null otherwise.
                    input = new CaptureInput(id, kind, window.Title, "window:" + window.Handle,
                        window.Options((int)fps.SelectedItem!, cursor.IsChecked == true),
                        ApprovedWindows: approved.Select(w => w.Handle).Append(window.Handle).Distinct().ToArray(),
                        WindowIdentities: approved.Append(window).DistinctBy(w => w.Handle).Select(w => new CaptureWindowIdentity(w.Handle, w.ProcessId)).ToArray(),
                        ApplicationPaths: followApplication.IsChecked == true
                            ? approved.Append(window).SelectMany(w => CaptureDesktop.SuggestedApplications(w.ExecutablePath))
                                .Concat(extraApplications).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                            : null,
                        SelectedApplicationPath: window.ExecutablePath);
                }
                else if (devices.SelectedItem is CaptureDevice device && formats.SelectedItem is CaptureFormat format)
                    input = new CaptureInput(id, kind, device.Name, device.Address, null, format);
                else if (devices.SelectedItem is CaptureAudioOutput audio)
                    input = new CaptureInput(id, kind, audio.Name, audio.Id);
                else
                    throw new IOException(UiStrings.T("Bitte eine verfügbare Quelle und gegebenenfalls ein Kameraformat auswählen.", "Select an available source and, for cameras, a supported format."));
                // Exactly one settings record is kept, matching isAudio. LastHdrColorMode
                // remembers the latest non-SDR mode and carries the previous value forward while
                // SDR is chosen.
                input = input with
                {
                    VideoSettings = isAudio ? null : videoSettings,
                    AudioSettings = isAudio ? audioSettings : null,
                    IncludeApplicationAudio = kind == CaptureInputKind.Window
                        ? ((CaptureAudioChoiceMode?)audioChoice?.Mode.SelectedValue).GetValueOrDefault() == CaptureAudioChoiceMode.Window
                        : null,
                    LastHdrColorMode = !isAudio && videoSettings.ColorMode != CaptureColorMode.Sdr
                        ? videoSettings.ColorMode
                        : previous?.LastHdrColorMode
                };
                // Prefixes the window title, so the track reads as app audio or as PC audio
                // excluding that app.
                if (processAudio)
                    input = input with { Name = (kind == CaptureInputKind.ApplicationAudio
                        ? UiStrings.T("Anwendungston · ", "App audio · ")
                        : UiStrings.T("PC-Ton ohne · ", "PC audio excluding · ")) + input.Name };
                // A validation failure throws, and the catch below shows its message without
                // closing the dialog.
                input.Validate(Path.GetTempPath());
                // The audio choice may add a second, separate audio input. It gets a factory for
                // the default output device and is validated the same way.
                var separateAudio = audioChoice?.CreateAudio(input,
                    () => SystemAudioCapture.DefaultDevice(false));
                separateAudio?.Validate(Path.GetTempPath());
                var selection = new CaptureSourceSelection(input, separateAudio);
                // Looks for existing sources whose audio the new input already covers through its
                // exclusion. The user may remove them, keep them, or cancel and stay in the
                // dialog.
                var duplicates = CaptureSourceSelection.IncludedByExclusion(input, existingSources);
                if (duplicates.Length > 0)
                {
                    var addChoice = StudioDialog.Choose(dialog,
                        UiStrings.T("Anwendungston bereits ausgewählt", "App audio already selected"),
                        string.Join("\n", duplicates.Select(s => s.Name)) + "\n\n" +
                        UiStrings.T("Dieser Ton wird bereits separat aufgenommen. „PC-Ton ohne eine Anwendung“ lässt ihn nur auf der PC-Tonspur weg. Soll die separate Anwendungstonspur ebenfalls entfernt werden?",
                            "This audio is already being recorded separately. ‘PC audio excluding an app’ only leaves it out of the PC audio track. Remove the separate app audio track too?"),
                        UiStrings.T("Ja · Anwendungston entfernen", "Yes · remove app audio"),
                        UiStrings.T("Nein · separat weiter aufnehmen", "No · keep recording separately"),
                        UiStrings.T("Abbrechen", "Cancel"));
                    // Choose returns the button index: 0 removes, 1 keeps, and any other value,
                    // including cancel, returns without closing.
                    if (addChoice is not (0 or 1)) return;
                    if (addChoice == 0)
                        selection = selection with { RemoveAudio = duplicates.Select(s => s.Id).ToArray() };
                }
                // Checks the source list as it would be after applying this selection, including
                // any removals chosen above.
                var conflict = CaptureAudioRules.Conflict(selection.ApplyTo(existingSources));
                if (conflict != CaptureAudioConflict.None)
                    throw new IOException(UiStrings.T(
                        CaptureAudioRules.Message(conflict, false), CaptureAudioRules.Message(conflict, true)));
                // Runs only for HDR paths that need the colour-processing support, and may throw
                // into the catch below.
                if (input.VideoSettings?.ColorMode == CaptureColorMode.HdrToSdr ||
                    input.VideoSettings is { ColorMode: CaptureColorMode.PreserveHdr, HdrProcessing: CaptureHdrProcessing.Gpu })
                {
                    status.Text = UiStrings.T("HDR-Farbverarbeitung wird geprüft …", "Checking HDR colour processing …");
                    await CaptureHdrSupport.EnsureAsync(lifetime.Token);
                    if (lifetime.IsCancellationRequested) return;
                }
                // Stored before Close so the Closed handler completes the task with it.
                result = selection;
                dialog.Close();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Clears any partial result and shows the error in the status line, recoloured,
                // while the dialog stays open.
                result = null;
                status.Text = ex.Message;
                status.Foreground = ExportBackendNotice.CpuColor;
            }
            finally
            {
                // Runs on every path, including the early returns, so the button works again.
                accepting = false;
            }
        }
        var accept = dialog.Button(UiStrings.T("Quelle übernehmen", "Use source"), Accept);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), () => dialog.Close());
        // Keeps both buttons pinned outside the scrolling body.
        dialog.FixedActions(new[] { accept, cancel });
        dialog.Closing += (_, _) =>
        {
            // Hands focus back to the owner only when this dialog had it and the owner is still
            // visible.
            if (dialog.IsActive && owner.IsVisible) owner.Activate();
        };
        dialog.Closed += (_, _) =>
        {
            // Cancels first so pending awaits stop before touching the dialog, then completes the
            // task once with the current result.
            lifetime.Cancel();
            completion.TrySetResult(result);
        };
        // Devices are loaded only after the window exists, so the selection events find every
        // control built.
        dialog.Loaded += async (_, _) => await RefreshDevicesAsync();
        dialog.Show();
        // The task stays pending until the Closed handler completes it.
        return completion.Task;
    }
}
