/*
 * Provides the capture setup dialog's logic, plus small static helpers for mode labels, asset and
 * track checks, file-name characters and backup state. A CaptureSetupSession holds the dialog's
 * controls and a working list of capture sources. Every change to that list goes through
 * RefreshRows, which normalizes the default audio devices, rebuilds the visible rows and passes
 * the list on to the layout editor and the feedback panel. Previous sources are restored under the
 * owner's choosingCaptureSource flag. Start validates the settings, saves preferences, creates the
 * folders and storage, and arms the owner's capture state before closing the dialog. OnClosed
 * disposes the monitor numbers only if Start never finished, and then completes the session's
 * task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalraTra.Core;

namespace DalraTra.App {
public partial class MainWindow : Window, INotifyPropertyChanged {
    /// <summary>
    /// Maps a karaoke mode to its German/English label; any value not listed here falls through to
    /// the "Fill letters" label.
    /// </summary>
    static string KaraokeModeLabel(KaraokeMode mode) => mode switch
    {
        KaraokeMode.None => UiStrings.T("Aus · zeitgesteuertes Erscheinen", "Off · timed reveal"),
        KaraokeMode.Under => UiStrings.T("Block unter den Buchstaben", "Block below letters"),
        KaraokeMode.Through => UiStrings.T("Buchstaben durchstreichen", "Strike through letters"),
        KaraokeMode.Background => UiStrings.T("Hintergrund füllen", "Fill background"),
        KaraokeMode.FillUnder => UiStrings.T("Buchstaben füllen + Unterbalken", "Fill letters + underline bar"),
        _ => UiStrings.T("Buchstaben füllen", "Fill letters")
    };

    /// <summary>
    /// Only Assemble and PixelStream3D get their own labels; every other kinetic mode shows the
    /// pixel flight label.
    /// </summary>
    static string KineticModeLabel(KineticMode mode) => mode switch
    {
        KineticMode.Assemble => UiStrings.T("Zufällige Fragmente", "Random fragments"),
        KineticMode.PixelStream3D => UiStrings.T("Räumlicher Pixelschweif", "Spatial pixel stream"),
        _ => UiStrings.T("Pixelflug und Aufbau", "Pixel flight and assembly")
    };

    /// <summary>
    /// True for every asset kind except Text, Title, Effect and Graphic.
    /// </summary>
    static bool IsFileMedia(MediaAsset asset) =>
        asset.Kind is not (MediaKind.Text or MediaKind.Title or MediaKind.Effect or MediaKind.Graphic);

    static bool HasTextClips(TimelineTrack track) =>
        track.Kind == TrackKind.Text && track.Clips.Count > 0;

    /// <summary>
    /// Unlike HasTextClips, this needs at least one clip with a non-null Cue, so a text track whose
    /// clips have no cues gives false.
    /// </summary>
    static bool HasCueClips(TimelineTrack track) =>
        track.Kind == TrackKind.Text && track.Clips.Any(clip => clip.Cue is not null);

    /// <summary>
    /// Replaces any character that Path.GetInvalidFileNameChars reports with an underscore; on
    /// Windows, for example, ':' becomes '_'.
    /// </summary>
    static char SafeFileNameChar(char character) =>
        Path.GetInvalidFileNameChars().Contains(character) ? '_' : character;

    /// <summary>
    /// A backup counts as pending only when it is neither active nor closed.
    /// </summary>
    static bool IsPendingBackup(RecoveryBackup backup) => !backup.Active && !backup.Closed;

    sealed partial class CaptureSetupSession
    {
        /// <summary>
        /// The working source list; the same list object is kept for the whole session and is
        /// changed in place, so whatever holds a reference to it sees the edits.
        /// </summary>
        public List<CaptureInput> sources = null!;
        /// <summary>
        /// Emptied and refilled on every RefreshRows call.
        /// </summary>
        public StackPanel rows = null!;
        public MainWindow owner = null!;
        public StudioDialog dialog = null!;
        public CaptureSetupFeedback feedback = null!;
        public CaptureLayoutEditor arrangement = null!;
        public TextBox folder = null!;
        public TextBox fallback = null!;
        public CheckBox protect = null!;
        public Button fallbackButton = null!;
        public UIElement fallbackHint = null!;
        public CapturePreviewSettings previewSettings = null!;
        public CheckBox globalShortcuts = null!;
        /// <summary>
        /// Set only near the end of Start, before the dialog closes; OnClosed reads it to decide
        /// whether the monitor numbers stay alive.
        /// </summary>
        public bool activated;
        /// <summary>
        /// Completed in OnClosed, whether capture started or the dialog was cancelled.
        /// </summary>
        public TaskCompletionSource completion = null!;

        /// <summary>
        /// Swaps in a copy of the record with the new Layout; an unknown id is ignored. Rows are
        /// not rebuilt here, so the arrangement and feedback are not notified.
        /// </summary>
        internal void UpdateSourceLayout(Guid id, CueAppearance value)
        {
            int index = sources.FindIndex(s => s.Id == id);
            if (index >= 0) sources[index] = sources[index] with { Layout = value };
        }

        /// <summary>
        /// Matches by Id and rebuilds the rows only when a match is found.
        /// </summary>
        internal void ReplaceSource(CaptureInput source)
        {
            int index = sources.FindIndex(s => s.Id == source.Id);
            if (index >= 0)
            {
                sources[index] = source;
                RefreshRows();
            }
        }

        internal void RemoveSources(Guid[] ids)
        {
            // RefreshRows runs even when no id matched.
            sources.RemoveAll(s => ids.Contains(s.Id));
            RefreshRows();
        }

        internal void RefreshRows()
        {
            // Normalization runs first so that the labels and the arrangement see the default
            // audio devices already applied; the result is written back into the same list.
            CaptureInput[] normalized = WithDefaultAudioDevices(sources.ToArray());
            sources.Clear();
            sources.AddRange(normalized);
            rows.Children.Clear();
            if (sources.Count == 0)
                rows.Children.Add(new TextBlock
                {
                    Text = UiStrings.T("Noch keine Quellen ausgewählt. Füge unten die gewünschten Quellen hinzu.", "No sources selected yet. Add the sources you want below."),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 8)
                });
            foreach (CaptureInput source in sources.ToArray())
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var remove = new Button { Content = "×", Width = 30, Padding = new Thickness(0) };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // Each row's handlers capture its own source; removal matches by Id rather than by
                // reference, so it still finds the entry after a later rebuild has replaced the
                // record.
                remove.Click += (_, _) =>
                {
                    sources.RemoveAll(s => s.Id == source.Id);
                    RefreshRows();
                };
                var settings = new Button { Content = UiStrings.T("Einstellen …", "Settings …"), Margin = new Thickness(4, 0, 8, 0) };
                DockPanel.SetDock(settings, Dock.Right);
                row.Children.Add(settings);
                settings.Click += (_, _) => owner.RunCaptureAction(() => EditSourceAsync(source));
                row.Children.Add(new TextBlock
                {
                    Text = (source.IsProcessAudio ? source.Name : CaptureKindName(source.Kind) + " · " + source.Name) +
                        (FollowsDefaultAudio(sources, source) ? UiStrings.T(" · Automatisch (Windows-Standard)", " · Automatic (Windows default)") : ""),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                });
                rows.Children.Add(row);
            }
            // The layout editor and the feedback panel are updated after every rebuild, including
            // when the list is empty.
            arrangement.SetSources(sources, owner.timeline);
            feedback.SourceChanged(sources);
        }

        internal void RestorePreviousSources()
        {
            owner.RunCaptureAction(RestorePreviousSourcesAsync);
        }

        internal async Task RestorePreviousSourcesAsync()
        {
            // A second call while a selection is running returns at once. The flag is cleared in
            // the finally block, so early returns and exceptions also release it.
            if (owner.choosingCaptureSource) return;
            owner.choosingCaptureSource = true;
            try
            {
                feedback.Information(UiStrings.T("Letzte Quellen werden geprüft …", "Checking previous sources …"));
                // One window snapshot is taken and reused for every RestoreSelection call below.
                CaptureWindow[] windows = CaptureDesktop.Windows(false, true);
                var unavailable = new List<string>();
                var colours = new List<string>();
                CaptureInput[] previous = WithDefaultAudioDevices(owner.preferences.CaptureSources.Sources);
                // Cameras are listed only if a previous source is a camera; the set holds the
                // addresses of video devices.
                HashSet<string> cameras = previous.Any(s => s.Kind == CaptureInputKind.Camera)
                    ? (await CaptureDevices.ListAsync(CancellationToken.None)).Where(d => d.Video).Select(d => d.Address).ToHashSet()
                    : new HashSet<string>();
                // The dialog may have closed during the await; returning here leaves the current
                // sources unchanged.
                if (!dialog.IsVisible) return;
                sources.Clear();
                foreach (CaptureInput source in previous)
                {
                    CaptureInput? restored = CaptureDesktop.RestoreSelection(source, windows);
                    // Availability is checked per kind: a camera's address must be listed, an
                    // audio device id must appear among the outputs (system audio when the flag is
                    // true, microphone otherwise), a monitor or region's display name must exist,
                    // and any other kind depends on RestoreSelection. A source is kept only if it
                    // is available and restored is non-null, so a connected camera whose restore
                    // returned null is still reported as unavailable.
                    bool available = source.Kind switch
                    {
                        CaptureInputKind.Camera => cameras.Contains(source.DeviceId),
                        CaptureInputKind.SystemAudio or CaptureInputKind.Microphone =>
                            SystemAudioCapture.Outputs(source.Kind == CaptureInputKind.SystemAudio).Any(output => output.Id == source.DeviceId),
                        CaptureInputKind.Monitor or CaptureInputKind.Region =>
                            CaptureDisplays.List().Any(display => display.DeviceName == source.Screen?.DeviceName),
                        _ => restored is not null
                    };
                    if (available && restored is not null)
                    {
                        // For screen and window sources, the current HDR state may change the
                        // colour mode. A change is reported, for example, as "Name: HDR → SDR"; an
                        // unchanged mode with an unknown HDR state is reported as retained.
                        if (restored.Kind is CaptureInputKind.Monitor or CaptureInputKind.Region or CaptureInputKind.Window)
                        {
                            MonitorHdrState hdr = MonitorHdr.ReadCapture(restored);
                            CaptureInput adjusted = CaptureColourRestore.Apply(restored, hdr.Supported, hdr.Enabled);
                            if (adjusted.VideoSettings?.ColorMode != restored.VideoSettings?.ColorMode)
                                colours.Add(restored.Name + ": " + (adjusted.VideoSettings?.ColorMode switch
                                {
                                    CaptureColorMode.HdrToSdr => "HDR → SDR",
                                    CaptureColorMode.PreserveHdr => "HDR · 10 Bit",
                                    _ => "SDR"
                                }));
                            else if (!hdr.Enabled.HasValue)
                                colours.Add(restored.Name + UiStrings.T(": HDR-Status unbekannt; letzte Farbeinstellung beibehalten.", ": HDR status unknown; previous colour setting retained."));
                            restored = adjusted;
                        }
                        sources.Add(restored);
                    }
                    else unavailable.Add(source.Name);
                }
                // Rows are rebuilt once after the loop. The message then lists the unavailable
                // names joined by "; " and adds a colour line only when there were colour notes.
                RefreshRows();
                feedback.Information(
                    (unavailable.Count == 0
                        ? UiStrings.T("Letzte Auswahl übernommen. Bitte die Quellen vor dem Start prüfen.", "Last selection restored. Check the sources before starting.")
                        : UiStrings.T("Nicht verfügbar oder nicht eindeutig. Bitte erneut auswählen: ", "Unavailable or ambiguous. Please select again: ") + string.Join("; ", unavailable)) +
                    (colours.Count > 0 ? "\n" + UiStrings.T("Bildschirmfarben: ", "Display colours: ") + string.Join("; ", colours) : ""));
            }
            finally
            {
                owner.choosingCaptureSource = false;
            }
        }

        internal void AddSource(CaptureInputKind kind)
        {
            owner.RunCaptureAction(() => AddSourceAsync(kind));
        }

        /// <summary>
        /// A new SourceAdder is created for each call and carries the kind and this session.
        /// </summary>
        internal Task AddSourceAsync(CaptureInputKind kind) => new SourceAdder { kind = kind, setup = this }.AddSourceAsync();

        internal Task EditSourceAsync(CaptureInput source) => new SourceReplacer { setup = this, source = source }.ReplaceSourceAsync();

        internal void TestAudio()
        {
            owner.ShowCaptureAudioTests(dialog, sources);
        }

        internal void BrowseFolder()
        {
            // The picker starts from ExistingFolder of the current text; the text changes only
            // when the user confirms.
            var picker = new OpenFolderDialog { InitialDirectory = ExistingFolder(folder.Text) };
            if (picker.ShowDialog(dialog) == true) folder.Text = picker.FolderName;
        }

        internal void BrowseFallback()
        {
            var picker = new OpenFolderDialog { InitialDirectory = ExistingFolder(fallback.Text) };
            if (picker.ShowDialog(dialog) == true)
            {
                fallback.Text = picker.FolderName;
                // Picking a fallback folder also ticks protect, so Start will use this path.
                protect.IsChecked = true;
            }
        }

        internal void UpdateFallbackVisibility()
        {
            // Any state other than checked, including an indeterminate null, collapses all three
            // fallback controls together.
            Visibility visibility = protect.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            fallback.Visibility = fallbackButton.Visibility = fallbackHint.Visibility = visibility;
        }

        internal void OnProtectChecked(object sender, RoutedEventArgs e) => UpdateFallbackVisibility();

        internal void OnProtectUnchecked(object sender, RoutedEventArgs e) => UpdateFallbackVisibility();

        internal void Start()
        {
            try
            {
                // Starting is refused while a source selection is still running, because it is
                // changing the source list.
                if (owner.choosingCaptureSource)
                {
                    feedback.ShowError(UiStrings.T("Bitte zuerst die Quellenauswahl abschließen.", "Finish choosing a source first."));
                    return;
                }
                // Both paths are made absolute. A relative path resolves against the process's
                // current directory, and an invalid path throws into the catch below. The fallback
                // is used only when protect is checked.
                var configuration = new CaptureConfiguration(
                    Path.GetFullPath(folder.Text),
                    CapturePerformance.Normal,
                    sources.ToArray(),
                    previewSettings.PreviewFps,
                    previewSettings.PreviewHeight,
                    globalShortcuts.IsChecked == true,
                    protect.IsChecked == true ? Path.GetFullPath(fallback.Text) : null);
                // Validation happens before any side effect; ValidateFolders may also throw, which
                // is shown as an error.
                if (!feedback.Validate(configuration)) return;
                if (configuration.FallbackFolder is string fallbackFolder)
                    CaptureStorageBuffer.ValidateFolders(configuration.Folder, fallbackFolder, true);
                Directory.CreateDirectory(configuration.Folder);
                configuration = configuration with { Sources = WithDefaultAudioDevices(configuration.Sources) };
                // Preferences store the root folder; the per-session subfolder is created only on
                // the next lines.
                owner.preferences = owner.preferences with { CaptureSources = configuration, CapturePreviewFps = configuration.PreviewFps };
                owner.SavePreferences();
                owner.Notify("LivePreviewFps");
                owner.captureRootFolder = configuration.Folder;
                // The session folder is derived from the root folder, the project name and the
                // current local time.
                configuration = configuration with { Folder = CaptureSessionFolder.Create(owner.captureRootFolder, owner.ProjectName, DateTime.Now) };
                // A storage buffer exists only when a fallback folder is set; it is registered in
                // captureTransfers and then started.
                owner.activeCaptureStorage = configuration.FallbackFolder is string storageFallback
                    ? CaptureStorageBuffer.Create(configuration.Folder, storageFallback, owner.CaptureTransferJournals, true)
                    : null;
                if (owner.activeCaptureStorage is CaptureStorageBuffer storage)
                {
                    owner.captureTransfers.Add(storage);
                    storage.Start();
                }
                owner.Preview.Pause();
                // The current preview height is saved so it can be restored later; Normal keeps
                // it, other modes derive a reduced height from it.
                owner.capturePreviousHeight = owner.Preview.PreviewHeight;
                // The configuration is built with CapturePerformance.Normal above, and the later
                // copies keep that value, so this call keeps the saved height.
                owner.Preview.SetPreviewHeight(configuration.Performance == CapturePerformance.Normal
                    ? owner.capturePreviousHeight
                    : configuration.PreviewHeight(owner.capturePreviousHeight));
                owner.Remember(owner.CaptureProject());
                owner.timeline.BeginCaptureSession();
                owner.armedCapture = configuration;
                owner.captureClock = new CaptureClock();
                owner.captureSlots.Clear();
                owner.captureProblems.Clear();
                // One slot per source, in source order, each paired with the new track that
                // AddCaptureSourceTrack returns.
                foreach (CaptureInput source in configuration.Sources)
                    owner.captureSlots.Add(new CaptureSlot(source, owner.timeline.AddCaptureSourceTrack(source)));
                owner.Preview.CaptureTransport = true;
                // The preview interval is the inverse of the frame rate; 30 fps, for example,
                // gives about 33.3 ms.
                owner.capturePreview.Interval = TimeSpan.FromSeconds(1.0 / configuration.PreviewFps);
                owner.captureHealth.Start();
                owner.capturePreview.Start();
                owner.RefreshCaptureHotkeys();
                // This is set before dialog.Close so that OnClosed sees an activated session and
                // keeps the monitor numbers.
                activated = true;
                owner.ShowCapturePanel(true);
                dialog.Close();
                owner.NotifyCapture();
                owner.TogglePlayback();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                feedback.ShowError(ex.Message);
            }
        }

        internal void Cancel()
        {
            // The cleanup is left to OnClosed, which sees activated still false.
            dialog.Close();
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            if (!activated)
            {
                owner.monitorNumbers?.Dispose();
                owner.monitorNumbers = null;
            }
            // TrySetResult does not throw if the task has already been completed.
            completion.TrySetResult();
        }
    }
}
}
