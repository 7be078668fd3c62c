/*
 * Builds the studio's main window and wires its parts together. The constructor loads the language
 * and preferences, then attaches one ProjectTimeline model to both the Timeline control and the
 * Preview. It subscribes to their events so that selection, seeking, edit locks and preparation
 * progress pass between them and the window's status line and menus. The workspace helpers store
 * each panel's bounds and the dock sizes in preferences, build the Window menu, reset the layout,
 * and keep a restored window rectangle on one monitor's work area. Media import runs under a
 * single cancellation source whose presence marks the window busy, and an undo snapshot is
 * recorded only if the media or clip count changed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DalraTra.Core;
using Velopack;
using static DalraTra.App.DialogWorkArea;

namespace DalraTra.App;

/// <summary>Desktop shell coordinating import, asset preparation, preview, timeline, project files and export.</summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Only a panel with its own window in the Normal state records its rectangle, so docked,
    /// minimized or maximized panels keep their last stored Bounds.
    /// </summary>
    private void RememberBounds(StudioPanel panel)
    {
        var window = panel.Window;
        if (window is not null && window.WindowState == WindowState.Normal)
            panel.Bounds = new Rect(window.Left, window.Top, window.Width, window.Height);
    }

    /// <summary>
    /// The presentation stays active only while the preview panel exists, is visible, is not
    /// collapsed, and its host is not minimized: the main window when docked, or the panel's own
    /// window when floating. A floating panel without a window compares null against Minimized,
    /// which counts as not minimized.
    /// </summary>
    private void RefreshPresentationVisibility()
    {
        if (!workspacePanels.TryGetValue("preview", out var preview)) return;
        Preview.SetPresentationActive(preview is { Visible: true, Collapsed: false } &&
            (!preview.Floating ? WindowState != WindowState.Minimized : preview.Window?.WindowState != WindowState.Minimized));
    }

    private void SaveWorkspace()
    {
        // Nothing is saved before panels are registered, so an empty workspace never overwrites
        // the stored panel layout.
        if (workspacePanels.Count == 0) return;
        foreach (var panel in workspacePanels.Values) RememberBounds(panel);
        // Live column sizes below 200 (library) or 220 (inspector) are treated as hidden, and the
        // remembered dock size is stored instead; for example, a library column measured at 0
        // saves dockLibraryWidth. The timeline height is read only once the workspace row has a
        // height, and it is stored as at least 224.
        preferences = preferences with
        {
            Workspace = new WorkspacePreferences(workspacePanels.Values.Select(p => new PanelPreferences(p.Key, p.Visible, p.Floating, p.Collapsed, p.Bounds.X, p.Bounds.Y, p.Bounds.Width, p.Bounds.Height)).ToArray(),
                LibraryColumn.ActualWidth >= 200 ? LibraryColumn.ActualWidth : dockLibraryWidth,
                InspectorColumn.ActualWidth >= 220 ? InspectorColumn.ActualWidth : dockInspectorWidth,
                WorkspaceRow.ActualHeight > 0 ? Math.Max(224, TimelineRow.ActualHeight) : dockTimelineHeight)
        };
        // Writes the whole preferences record, not just its workspace part.
        SavePreferences();
    }

    private void AddWindowMenu(ContextMenu menu)
    {
        // Builds a Window submenu with one checkable entry per registered panel, followed by a
        // separator and a reset entry.
        var menus = new MenuItem { Header = UiStrings.T("Fenster", "Window") };
        foreach (var panel in workspacePanels.Values)
        {
            var item = new MenuItem { Header = PanelName(panel.Key), IsCheckable = true, IsChecked = panel.Visible };
            item.Click += (_, _) =>
            {
                // Showing a panel also uncollapses it, so it reappears at full size.
                panel.Visible = item.IsChecked;
                if (panel.Visible) panel.Collapsed = false;
                ApplyWorkspace();
                // The floating window is read only after ApplyWorkspace has applied the new
                // visibility; a minimized one is restored before Activate so it comes to the
                // front.
                if (panel.Visible && panel.Floating && panel.Window is { } floating)
                {
                    if (floating.WindowState == WindowState.Minimized) floating.WindowState = WindowState.Normal;
                    floating.Activate();
                }
            };
            menus.Items.Add(item);
        }
        var reset = new MenuItem { Header = UiStrings.T("Ansicht zurücksetzen", "Reset workspace") };
        // Routes through the reset button's click handler with empty event arguments, so the menu
        // and the button behave the same.
        reset.Click += (_, _) => ResetLayout_Click(this, new());
        menus.Items.Add(new Separator());
        menus.Items.Add(reset);
        menu.Items.Add(menus);
    }

    private void ResetWorkspace()
    {
        // Docks, shows and expands every panel.
        foreach (var panel in workspacePanels.Values)
        {
            panel.Visible = true;
            panel.Floating = false;
            panel.Collapsed = false;
        }
        // Both the live grid sizes and the remembered dock fields get the defaults (252, 240,
        // 260), so a later SaveWorkspace of a hidden column still writes the defaults.
        TimelineRow.Height = new GridLength(252);
        dockTimelineHeight = 252;
        dockLibraryWidth = 240;
        dockInspectorWidth = 260;
        LibraryColumn.Width = new(240);
        InspectorColumn.Width = new(260);
        ApplyWorkspace();
        // Timeline tracks are expanded again after the layout is applied, as part of the same
        // reset.
        foreach (var track in timeline.Tracks)
            timeline.SetTrackCollapsed(track, false);
    }

    private Rect SafeWindowBounds(Rect bounds)
    {
        // Monitor work areas arrive in device pixels, and TransformFromDevice converts them to WPF
        // units. For example, at 150 % scaling a 1920-pixel-wide area becomes 1280 units. Without
        // a presentation source yet, the identity matrix is used.
        var transform = System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        var monitors = new List<Rect>();

        // The callback returns true in every case so enumeration continues; a monitor whose info
        // cannot be read is skipped.
        MonitorCallback callback = (IntPtr monitor, IntPtr _, ref MonitorRect _, IntPtr _) =>
        {
            var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
            if (!GetMonitorInfo(monitor, ref info)) return true;
            var topLeft = transform.Transform(new Point(info.WorkArea.Left, info.WorkArea.Top));
            var bottomRight = transform.Transform(new Point(info.WorkArea.Right, info.WorkArea.Bottom));
            monitors.Add(new Rect(topLeft, bottomRight));
            return true;
        };
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);

        // Takes the first work area the bounds overlap. The strict comparisons mean a window that
        // only touches an edge does not count.
        var current = monitors.FirstOrDefault(monitor =>
            bounds.Left < monitor.Right && bounds.Right > monitor.Left &&
            bounds.Top < monitor.Bottom && bounds.Bottom > monitor.Top);
        // With no overlapping monitor, FirstOrDefault gives a default Rect of zero width; the
        // width check catches this and the primary work area is used.
        if (current.IsEmpty || current.Width == 0) current = SystemParameters.WorkArea;
        // Size is held between 320 by 200 and the work area; for example, a saved width of 2560 on
        // a 1280-wide area becomes 1280. The Max calls keep the range valid when the work area is
        // smaller than the minimum.
        var width = Math.Clamp(bounds.Width, 320, Math.Max(320, current.Width));
        var height = Math.Clamp(bounds.Height, 200, Math.Max(200, current.Height));
        // Position is clamped so the whole rectangle fits. For example, X 1500 with width 400 on a
        // 0 to 1280 area becomes 880.
        return new(
            Math.Clamp(bounds.X, current.Left, Math.Max(current.Left, current.Right - width)),
            Math.Clamp(bounds.Y, current.Top, Math.Max(current.Top, current.Bottom - height)),
            width, height);
    }

    /// <summary>
    /// Bound media list; import reuses an entry whose path matches case-insensitively instead of
    /// adding a second one.
    /// </summary>
    public ObservableCollection<MediaItem> MediaItems { get; } = [];
    private readonly ProjectTimeline timeline = new();
    private readonly PersonalLibrary personalLibrary = new(Path.Combine(SettingsDirectory, "Library", "personal.json"));
    private readonly AssetCatalog assetCatalog = new(Path.Combine(SettingsDirectory, "Assets"));
    private readonly System.Windows.Media.MediaPlayer soundPreview = new();
    private readonly ContentControl assetPage = new();
    /// <summary>
    /// Non-null exactly while an import runs. IsBusy reads it, and the progress callback compares
    /// it with its own import.
    /// </summary>
    private CancellationTokenSource? importCancellation;
    /// <summary>
    /// Replaced in the constructor by the localized text once the language preference is loaded.
    /// </summary>
    private string status = "Bereit · Dateien hinzufügen oder ins Studio ziehen";
    private List<ImportFailure> importFailures = [];
    private readonly CaptureRegistry captureRegistry = new(Path.Combine(SettingsDirectory, "captures.json"));
    private readonly List<CaptureSlot> captureSlots = [];
    private readonly List<string> captureProblems = [];
    private readonly CaptureFinalizers retiringCaptures = new();
    private readonly DispatcherTimer captureHealth = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer capturePreview = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Dictionary<Guid, (ProgressBar Meter, TextBlock Text)> captureMeters = [];
    private readonly Dictionary<Guid, TextBlock> capturePreviewNotices = [];
    private bool livePreviewEnabled = true;
    private readonly List<CaptureStorageBuffer> captureTransfers = [];
    private readonly DispatcherTimer captureTransferTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer hdrMonitorTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
    private string hdrPreviewNotice = "";
    private TimelineClip[] historySelection = [];
    private Dictionary<Guid, string> storedHistoryStates = [];
    /// <summary>
    /// Undo and redo keep whole-project snapshots rather than individual edits.
    /// </summary>
    private List<StudioProject> undo = [];
    private List<StudioProject> redo = [];
    private string projectName = UiStrings.T("Unbenanntes Projekt", "Untitled project");
    /// <summary>
    /// Loaded by the field initializer, which runs before the constructor body, so the constructor
    /// can already use the accent and other preferences.
    /// </summary>
    private StudioPreferences preferences = StudioPreferences.Load(Path.Combine(SettingsDirectory, "preferences.json"));
    private readonly DispatcherTimer recoveryTimer = new(DispatcherPriority.Background) { Interval = RecoveryCheckpoint.Interval };
    private readonly RecoveryCheckpoint recoveryCheckpoint = new();
    /// <summary>
    /// Each window session gets its own recovery file name from its start time and a random GUID.
    /// </summary>
    private readonly string recoveryPath = Path.Combine(SettingsDirectory, "Recovery", $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.palkasvideo.json");
    private bool recoveryRunning;
    private StudioStorageUsage storageUsage = new(0, 0, 0, 0, false);
    private readonly DispatcherTimer storageTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource updateLifetime = new();
    /// <summary>
    /// Panels by key; SaveWorkspace does nothing while this is empty, and
    /// RefreshPresentationVisibility does nothing without a "preview" entry.
    /// </summary>
    private readonly Dictionary<string, StudioPanel> workspacePanels = [];
    /// <summary>
    /// Last dock sizes, used when the live grid reports a hidden size; the defaults match
    /// ResetWorkspace.
    /// </summary>
    private double dockTimelineHeight = 252;
    private double dockLibraryWidth = 240, dockInspectorWidth = 260;
    public MainWindow()
    {
        // Restore the remembered language before any language-dependent string is pulled in.
        UiStrings.LoadPreference();
        // Applied before InitializeComponent builds the controls.
        StudioAccent.Apply(preferences.Accent);
        InitializeComponent();
        // Only versions containing a hyphen are appended to the window title.
        if (AppVersion.Contains('-')) Title += " · " + AppVersion;
        DataContext = this;
        Status = UiStrings.T("Bereit · Dateien hinzufügen oder ins Studio ziehen", "Ready · Add files or drop them into the studio");
        Timeline.ShowBrightnessHandles = preferences.ShowBrightnessHandles;
        // The same ProjectTimeline instance is attached here and to Preview below, so both
        // controls work on one model.
        Timeline.Attach(timeline);
        Timeline.RenameRequested += RenameTrack;
        Timeline.RemoveTrackRequested += ReviewTrackRemoval;
        StudioShortcuts.Validate();
        LoadKeymap();
        InitializeWorkspace();
        InitializeHdrNotice();
        InitializeAssetBrowser();
        Timeline.ViewChanged += RefreshCueInspector;
        Preview.Attach(timeline);
        InitializeCapture();
        InitializeRecovery();
        InitializeFrameNavigation();
        InitializeStorage();
        // Subscribed after RefreshCueInspector, so on each view change the inspector refreshes
        // first. While a preview overlay is being edited, the selection is not pushed into the
        // preview, and a selected capture layout takes precedence over the first selected clip.
        Timeline.ViewChanged += () =>
        {
            if (!Preview.IsEditing) Preview.SelectOverlay(SelectedCaptureLayout() ?? Timeline.Selection.FirstOrDefault());
        };
        // Reverse direction: clicking an overlay selects its hosting capture-layout track when
        // there is one, and otherwise the clip itself.
        Preview.OverlaySelected += clip =>
        {
            var host = timeline.CaptureLayoutTrack(clip);
            if (host != null) Timeline.SelectTracks([host]);
            else Timeline.SelectClips([clip]);
        };
        Preview.OverlayEditRequested += clip =>
        {
            // Clips carrying a Cue open the text editor; all others open the cue property sheet.
            if (clip.Cue != null) EditText(clip);
            else ShowCueProperties(clip);
        };
        // During an overlay edit the timeline and the toolbar entry points are disabled, and
        // EditCompleted enables them again.
        Preview.EditStarted += () => { Timeline.IsEnabled = false; ImportButton.IsEnabled = ProjectMenu.IsEnabled = InteractionMenu.IsEnabled = SettingsButton.IsEnabled = false; };
        Preview.EditCompleted += () => { Timeline.IsEnabled = true; ImportButton.IsEnabled = ProjectMenu.IsEnabled = InteractionMenu.IsEnabled = SettingsButton.IsEnabled = true; };
        // Maps the stored preview height to a combo index: 720 to 1, 540 to 2, 1080 to 3, and any
        // other value to 0.
        PreviewQuality.SelectedIndex = preferences.PreviewHeight == 720 ? 1 : preferences.PreviewHeight == 540 ? 2 : preferences.PreviewHeight == 1080 ? 3 : 0;
        Timeline.SeekRequested += time => Preview.Seek(time);
        Timeline.ContextRequested += ShowCueMenu;
        Timeline.VolumeRequested += track => ChooseTrackVolume([track]);
        // Same lock pattern as overlay editing, applied while a track volume is being adjusted.
        Timeline.VolumeEditStarted += () => { Timeline.IsEnabled = false; ToolbarButton.IsEnabled = ProjectMenu.IsEnabled = SettingsButton.IsEnabled = false; };
        Timeline.VolumeEditCompleted += () => { Timeline.IsEnabled = true; ToolbarButton.IsEnabled = ProjectMenu.IsEnabled = SettingsButton.IsEnabled = true; };
        Preview.Notice += message => Status = message;
        // Playback never waits for decoded frames, so nothing explains an empty preview by itself.
        // Say what is really being prepared.
        System.Action<string?, double?> showPreparation = (message, fraction) =>
        {
            // A null message hides the whole overlay together with the backend text. A null
            // fraction gives an indeterminate bar with no percentage; for example, a fraction of
            // 0.42 sets the bar to 42 and the label to "42 %".
            if (message is null) PreviewPreparationBackendText.Visibility = Visibility.Collapsed;
            PreviewPreparation.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
            PreviewPreparationText.Text = message ?? "";
            PreviewPreparationBar.IsIndeterminate = fraction is null;
            PreviewPreparationBar.Value = (fraction ?? 0) * 100;
            PreviewPreparationPercent.Text = fraction is { } part ? (part * 100).ToString("0") + " %" : "";
            // The cancel button depends only on whether Preview names a clip being prepared, not
            // on the message.
            CancelPreviewPreparationButton.Visibility = Preview.PreparingClipId is null ? Visibility.Collapsed : Visibility.Visible;
            // Resources are looked up on every change so they follow the current culture.
            CancelPreviewPreparationButton.Content = FindResource("UiCancelPreviewPreparation");
            CancelPreviewPreparationButton.ToolTip = FindResource("UiCancelPreviewPreparationHint");
        };
        // A backend exists only while something is being prepared, so its absence hides the half it named.
        Preview.PreparationBackendChanged += backend =>
        {
            PreviewPreparationBackendText.Text = backend?.Text ?? "";
            PreviewPreparationBackendText.Visibility = backend is null ? Visibility.Collapsed : Visibility.Visible;
            if (backend is not null) PreviewPreparationBackendText.Foreground = backend.Color;
        };
        Preview.PreparationChanged += showPreparation;
        Preview.PlaybackBackendChanged += (PreviewPreparationBackend? backend) =>
        {
            PreviewPlaybackBackendText.Text = backend?.Text ?? "";
            PreviewPlaybackBackendText.Visibility = backend is null ? Visibility.Collapsed : Visibility.Visible;
            if (backend is not null) PreviewPlaybackBackendText.Foreground = backend.Color;
        };
        Preview.PausedFrameLoadingChanged += loading =>
        {
            // Paused-frame loading reuses the overlay with an indeterminate bar. When loading
            // ends, the overlay is hidden only if no other preparation is still running.
            if (loading) showPreparation(FindResource("UiPausedFrameLoading")?.ToString(), null);
            else if (!Preview.Preparing) showPreparation(null, null);
        };
        Preview.PositionChanged += new PlaybackDisplay(this).ShowPlayback;
        timeline.Changing += BeforeTimelineChange;
        // After every timeline change, the play time, frame navigation, counts, format labels,
        // undo and redo state, and the cue inspector are refreshed.
        timeline.Changed += (_, _) => { UpdatePlayTime(Preview.Position); RefreshFrameNavigation(); Notify(nameof(Counts)); Notify(nameof(ProjectFormatLabel)); Notify(nameof(ProjectResolutionLabel)); NotifyHistory(); RefreshCueInspector(); };
        // Maps the timeline's media selection back to the library item with the same path; with no
        // match, SelectedItem becomes null.
        Timeline.SelectedMedia += asset => SelectedItem = MediaItems.FirstOrDefault(m => m.Source.FilePath == asset.FilePath);
        Timeline.Notice += message => Status = message;
        // Closing cancels the update check and any running import, then disposes the preview.
        Closed += (_, _) => { updateLifetime.Cancel(); importCancellation?.Cancel(); Preview.Dispose(); shortcutWindow?.Close(); };
        Closing += Project_Closing;
        PreviewKeyDown += Studio_KeyDown;
        Loaded += async (_, _) =>
        {
            // Start clean: neither a stored project nor an unsaved timeline is touched automatically.
            if (!ShowWelcome()) { allowClose = true; Close(); return; }
            // The workspace is applied only once the window has loaded and the welcome step has
            // succeeded.
            ApplyWorkspace();
            // A saved size from a larger monitor must not leave any part off this one.
            var area = DialogWorkArea.AvailableSize(this, this);
            // For example, a stored width of 2400 on a 1920-wide area is reduced to 1920; smaller
            // sizes stay unchanged.
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);
            // Recovery finishes before any startup project is opened.
            await StartRecoveryAsync();
            // A double-clicked .palkasvideo.json; checked in the same place as the welcome view.
            var startupProject = Program.StartupProjectPath;
            // A startup project opens only when nothing is busy and any unsaved changes have been
            // confirmed.
            if (startupProject is not null && !IsBusy && await ConfirmUnsavedAsync())
                await LoadProjectPathAsync(startupProject, false, false);
            // Only when the window is really shown — no network access in Design Mode.
            if (IsVisible && preferences.CheckUpdatesOnStartup)
                await CheckUpdatesAsync(false);
        };
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Busy covers an import, a project operation or a capture. While it holds, imports, drops and
    /// selection are blocked.
    /// </summary>
    public bool IsBusy => importCancellation is not null || projectBusy || CaptureBusy;
    public bool CanImport => !IsBusy;
    public bool HasFailures => importFailures.Count > 0;
    /// <summary>
    /// Shows the count plus only the first failure's file name and localized reason; for example,
    /// three failures give the count 3 followed by the first file.
    /// </summary>
    public string FailureSummary => importFailures.Count == 0 ? "" :
        UiStrings.T($"{importFailures.Count} Datei(en) konnten nicht übernommen werden. ", $"{importFailures.Count} file(s) could not be imported. ") + importFailures[0].FileName + ": " + UiStrings.Error(importFailures[0].Reason);
    public bool HasSelection => SelectedItem is not null && !IsBusy;
    public string Status { get => status;
        private set { status = value; Notify(nameof(Status)); } }
    public string Counts => UiStrings.T($"{MediaItems.Count} Medien · {timeline.ClipCount} Clips", $"{MediaItems.Count} media · {timeline.ClipCount} clips");
    public MediaItem? SelectedItem { get => selectedItem;
        // HasSelection is raised too, because it depends on SelectedItem.
        set { selectedItem = value; Notify(nameof(SelectedItem)); Notify(nameof(HasSelection)); RefreshCueInspector(); } }
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = UiStrings.T("Medien ins Video Studio aufnehmen", "Add media to Video Studio"), Multiselect = true, CheckFileExists = true, Filter = UiStrings.T("Alle unterstützten Medien|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.mxf;*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.aif;*.aiff;*.wma;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff;*.srt;*.vtt;*.lrc;*.sbv;*.txt;*.ttml;*.itt;*.dfxp;*.palkaslyrics;*.ass;*.html;*.htm|Videos|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.mxf|Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.aif;*.aiff;*.wma|Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff|Lyrics und Untertitel|*.srt;*.vtt;*.lrc;*.sbv;*.txt;*.ttml;*.itt;*.dfxp;*.palkaslyrics;*.ass;*.html;*.htm|Alle Dateien|*.*", "All supported media|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.mxf;*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.aif;*.aiff;*.wma;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff;*.srt;*.vtt;*.lrc;*.sbv;*.txt;*.ttml;*.itt;*.dfxp;*.palkaslyrics;*.ass;*.html;*.htm|Video|*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.mxf|Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.aif;*.aiff;*.wma|Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff|Lyrics and subtitles|*.srt;*.vtt;*.lrc;*.sbv;*.txt;*.ttml;*.itt;*.dfxp;*.palkaslyrics;*.ass;*.html;*.htm|All files|*.*") };
        // ShowDialog returns a nullable bool, so only an explicit true starts the import.
        if (dialog.ShowDialog(this) == true) await ImportFilesAsync(dialog.FileNames);
    }
    private void Studio_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are handled; while busy, the drop effect is None.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = IsBusy ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }
    private async void Studio_Drop(object sender, DragEventArgs e)
    {
        // Checked again at drop time, since the state may have changed after DragOver.
        if (IsBusy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await ImportFilesAsync(paths);
    }
    private async Task ImportFilesAsync(string[] paths)
    {
        // Checked again here because only one import may hold the single cancellation field.
        if (IsBusy) return;
        Preview.Pause();
        // The snapshot is taken before any change so the whole import becomes one undo step.
        var beforeImport = CaptureProject();
        importCancellation = new CancellationTokenSource();
        // The local copy lets the progress callback ignore reports once the field no longer refers
        // to this import.
        var currentImport = importCancellation;
        Notify(nameof(IsBusy)); Notify(nameof(IsImporting)); Notify(nameof(CanImport)); Notify(nameof(HasSelection));
        importFailures = [];
        Notify(nameof(HasFailures));
        var clipFailures = new List<ImportFailure>();
        var clipsAdded = 0;
        try
        {
            // The library is created on the first import and reused afterwards.
            library ??= new MediaLibrary(new MediaInspector());
            var progress = new Progress<ImportProgress>(p =>
            {
                if (ReferenceEquals(importCancellation, currentImport)) Status = UiStrings.T($"Lese Datei {p.Current} von {p.Total}: ", $"Reading file {p.Current} of {p.Total}: ") + p.FileName;
            });
            var report = await library.ImportAsync(paths, asset =>
            {
                // A file already in the list is reused and reselected rather than added twice.
                var item = MediaItems.FirstOrDefault(m => string.Equals(m.FilePath, asset.FilePath, StringComparison.OrdinalIgnoreCase));
                if (item is null) { item = new(asset); MediaItems.Add(item); }
                SelectedItem = item;
                try
                {
                    // Only the first video on a timeline without video clips renames an untitled
                    // project after the file name.
                    var firstVideo = asset.Kind == MediaKind.Video && projectName == "Unbenanntes Projekt" && !timeline.AllClips.Any(c => c.Source.Kind == MediaKind.Video);
                    var before = timeline.ClipCount;
                    timeline.AddOnOwnTrack(asset);
                    // Clips are counted by the change in ClipCount, so an asset that adds no clip
                    // counts zero.
                    clipsAdded += timeline.ClipCount - before;
                    if (firstVideo)
                    {
                        projectName = Path.GetFileNameWithoutExtension(asset.FilePath);
                        Notify(nameof(ProjectName));
                    }
                }
                catch (MediaImportException ex) { clipFailures.Add(new(item.Name, ex.Message)); }
                Notify(nameof(Counts));
            }, progress, importCancellation.Token);
            // Library failures and per-clip failures are merged into one list for the summary and
            // the details.
            importFailures = [.. report.Failures, .. clipFailures];
            Status = $"{(report.Cancelled ? UiStrings.T("Import abgebrochen", "Import cancelled") : UiStrings.T("Import abgeschlossen", "Import complete"))} · {UiStrings.T($"{report.Added} neue Medien · {clipsAdded} neue Clips", $"{report.Added} new media · {clipsAdded} new clips")}";
            if (report.Duplicates > 0) Status += UiStrings.T($" · {report.Duplicates} aus Bibliothek wiederverwendet", $" · {report.Duplicates} reused from library");
            if (importFailures.Count > 0) Status += UiStrings.T($" · {importFailures.Count} nicht vollständig übernommen", $" · {importFailures.Count} not fully imported");
        }
        catch (OperationCanceledException) { Status = UiStrings.T("Import abgebrochen. Bereits geladene Dateien bleiben erhalten.", "Import cancelled. Completed files are kept."); }
        catch (MediaImportException ex)
        {
            Status = UiStrings.Error(ex.Message);
            importFailures.Add(new("Import", ex.Message));
        }
        finally
        {
            // Disposed and cleared in finally, so IsBusy becomes false even after cancellation or
            // an error.
            importCancellation.Dispose(); importCancellation = null;
            // An undo entry is recorded only if the media or clip count differs from the snapshot,
            // so an import that added nothing leaves history unchanged.
            if (MediaItems.Count != beforeImport.Sources.Length || timeline.ClipCount != beforeImport.Tracks.Sum(t => t.Clips.Length)) Remember(beforeImport);
            Notify(nameof(IsBusy)); Notify(nameof(IsImporting)); Notify(nameof(CanImport)); Notify(nameof(HasSelection));
            Notify(nameof(HasFailures)); Notify(nameof(FailureSummary)); Notify(nameof(Counts));
        }
        // Failure details open after the busy state is cleared, and only when the window is
        // visible.
        if (HasFailures && IsVisible) ImportDetails_Click(this, new RoutedEventArgs());
    }
    /// <summary>
    /// Only signals the token; cleanup happens in ImportFilesAsync's finally block.
    /// </summary>
    private void CancelImport_Click(object sender, RoutedEventArgs e) => importCancellation?.Cancel();
}
