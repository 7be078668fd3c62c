using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Core = DalraTra.Core;
using NAudio.Wave;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;

namespace DalraTra.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens track-wide gain in dB. Behavior intentionally mirrors the VST3
    /// extension: the volume belongs to the source lane, respects mute/solo,
    /// affects preview and export, and participates in shared undo.
    /// </summary>
    private void ChooseTrackVolume(Core.TimelineTrack[] tracks)
    {
        var dialog = new StudioDialog(this, UiStrings.T("Spurlautstärke", "Track volume"), 600);
        dialog.Text(string.Join(" · ", tracks.Select(t => t.Name)));
        dialog.Text(UiStrings.T("0 dB entspricht dem Original. Negative Werte machen die Spur leiser, positive lauter. Die Einstellung gilt für Vorschau und Export und lässt sich rückgängig machen. Spitzen werden beim Verstärken begrenzt.",
            "0 dB keeps the original level. Negative values lower the volume; positive values raise it. The setting affects preview and export and supports Undo. Boosted peaks are limited."));
        // The range is -60 to +12 dB in 0.5 dB steps. With several tracks, the slider starts from
        // the first track's volume.
        var slider = new Slider { Minimum = -60, Maximum = 12, Value = tracks[0].VolumeDb, TickFrequency = .5, IsSnapToTickEnabled = true, Margin = new Thickness(0, 12, 0, 12) };
        var value = new TextBlock();
        var before = CaptureProject();
        // Each track's earlier volume is kept by index, so cancelling restores tracks that had
        // different levels.
        var original = tracks.Select(t => t.VolumeDb).ToArray();
        bool applied = false;
        // Positive values get an explicit plus sign, so +3.5 shows as "+3.5 dB". Negative values
        // use their own sign, as in "-12.0 dB". Zero shows as "0.0 dB" without a sign.
        void ShowValue() => value.Text = $"{slider.Value.ToString(slider.Value < 0 ? "0.0" : "+0.0;-0.0;0.0", CultureInfo.InvariantCulture)} dB";
        slider.ValueChanged += (_, _) =>
        {
            // Every slider move goes straight to the timeline, so preview follows the value before
            // Apply is pressed.
            foreach (var track in tracks) timeline.SetTrackVolume(track, slider.Value);
            ShowValue();
        };
        ShowValue();
        dialog.Body.Children.Add(slider); dialog.Body.Children.Add(value);
        dialog.Button(UiStrings.T("Originalpegel (0 dB)", "Original level (0 dB)"), () => slider.Value = 0, null, true);
        var apply = dialog.Button(UiStrings.T("Übernehmen", "Apply"), () => { applied = true; dialog.Close(); }, null, true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
        dialog.InlineActions(apply, cancel);
        // While the dialog is open, restoring is held true, so live slider edits push no undo
        // steps of their own. Cancel or closing the window puts back each track's own earlier
        // volume, not one shared value. An applied change is remembered as one undo step, and only
        // when the project signature really differs. Dragging away and back to the same value
        // therefore adds nothing.
        restoring = true; try { dialog.ShowDialog(); } finally { if (!applied) for (int i = 0; i < tracks.Length; i++) timeline.SetTrackVolume(tracks[i], original[i]); restoring = false; if (applied && Core.ProjectContent.Signature(before) != Core.ProjectContent.Signature(CaptureProject())) Remember(before); }
    }

    private void ReviewTrackRemoval(Core.TimelineTrack track)
    {
        // Nothing happens while the app is busy or when the removal scope cannot be edited.
        if (IsBusy || !timeline.CanEditCapture(timeline.TrackRemovalScope(track))) return;
        var clips = timeline.TrackRemovalClips(track);
        // A track without removal clips is removed at once, without asking.
        if (clips.Length == 0) { timeline.RemoveEmptyTrack(track); return; }

        Preview.Pause();
        var dialog = new StudioDialog(this, UiStrings.T("Spur entfernen · ", "Remove track · ") + track.Name, 680);
        dialog.Text(UiStrings.T(
            "Es befinden sich noch Cues auf dieser Spur. Möchtest du die komplette Spur entfernen? Die aufgelisteten Cues und zugehörigen Effektspuren werden mit entfernt. Originaldateien und andere Spuren bleiben erhalten.",
            "This track still contains cues. Remove the entire track? The listed cues and dependent effect tracks will also be removed. Original files and other tracks are kept."));
        var list = new ListBox { DisplayMemberPath = "Name", MaxHeight = Math.Max(160, dialog.MaxHeight - 270), Margin = new Thickness(0, 4, 0, 10) };
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(MarginProperty, new Thickness(5));
        // The item template below shows Name with wrapping. DisplayMemberPath must be cleared,
        // because WPF does not allow it together with an ItemTemplate.
        list.DisplayMemberPath = "";
        list.ItemTemplate = new DataTemplate { VisualTree = text };
        dialog.Body.Children.Add(list);
        var position = new TextBlock { TextWrapping = TextWrapping.Wrap };
        dialog.Body.Children.Add(position);
        var reviewing = false;
        void Refresh()
        {
            // The reviewing guard stops re-entry. Setting ItemsSource or SelectedItem raises
            // SelectionChanged, and seeking raises timeline.Changed, and both would call Refresh
            // again.
            if (reviewing) return;
            // The selection is kept by Id, because every refresh rebuilds the items, so the same
            // clip can come back as a new object.
            var selected = (list.SelectedItem as Core.TimelineClip)?.Id;
            reviewing = true;
            var items = timeline.TrackRemovalClips(track);
            list.ItemsSource = items;
            if (items.FirstOrDefault(c => c.Id == selected) is { } review) list.SelectedItem = review;
            if (list.SelectedItem is Core.TimelineClip shown)
            {
                double? pos = Timeline.Playhead >= shown.Start && Timeline.Playhead < shown.End ? Timeline.Playhead : null;
                position.Text = pos is null ? UiStrings.T("Ausgewählter Clip ist momentan nicht unter der Playhead-Position.", "The selected clip is not at the playhead position.") : UiStrings.T("Playhead steht bei ", "Playhead is at ") + pos.Value.ToString("0.###", CultureInfo.InvariantCulture) + " s.";
            }
            else position.Text = "";
            reviewing = false;
        }
        list.SelectionChanged += (_, _) =>
        {
            if (reviewing) return;
            if (list.SelectedItem is not Core.TimelineClip clip) return;
            var current = Timeline.Playhead;
            // The clip is selected in place when the playhead is already within [Start,
            // End). The end is excluded, so a clip ending at 5 s and another starting at
            // 5 s do not both match. Otherwise the preview also seeks to the clip's start.
            Timeline.SelectClips([clip]);
            if (clip.Start > current || clip.End <= current) Preview.Seek(clip.Start);
            Preview.Pause(); Refresh();
        };
        // reviewing is set before Close, so the timeline change caused by the removal does not
        // refresh the list of a dialog that is closing.
        var remove = dialog.Button(UiStrings.T("Ja, entfernen", "Yes, remove"), () => { reviewing = true; dialog.Close(); timeline.RemoveTrackReviewed(track); }, null, true);
        var next = dialog.Button(UiStrings.T("Zum nächsten Clip springen", "Jump to next clip"), () => { var removal = timeline.TrackRemovalClips(track); if ((removal.FirstOrDefault(c => c.Start > Timeline.Playhead) ?? removal.FirstOrDefault()) is { } following) { Timeline.SelectClips([following]); Preview.Seek(following.Start); } Preview.Pause(); Refresh(); }, null, true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
        dialog.FixedActions(remove, next, cancel);
        // The dialog is modeless, so it listens to timeline changes until it closes. The handler
        // is detached on Closed so it does not outlive the dialog.
        EventHandler changed = (_, _) => Refresh();
        timeline.Changed += changed;
        dialog.Closed += (_, _) => timeline.Changed -= changed;
        Refresh();
        dialog.Show();
    }

    private string ChangelogUrl => UiStrings.English ? "https://en.studio-updates.example/changelog" : "https://de.studio-updates.example/changelog";

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.4.2+abc" gives "1.4.2". Without the informational
    /// attribute, the assembly version is used as three parts, and "0.0.0" is the last fallback.
    /// </summary>
    private static string AppVersion => typeof(MainWindow).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public string BetaVersion => "BETA " + AppVersion;

    /// <summary>
    /// An update already downloaded and waiting for restart counts only when it is newer than the
    /// running version. This keeps a stale or equal pending package from being offered again.
    /// </summary>
    private Velopack.VelopackAsset? NormalPendingUpdate
    {
        get
        {
            var pending = updateManager?.UpdatePendingRestart;
            return pending is not null && pending.Version > Velopack.SemanticVersion.Parse(AppVersion) ? pending : null;
        }
    }
    public bool HasUpdate => availableUpdate is not null || NormalPendingUpdate is not null;
    public string UpdateHint => UiStrings.T("Update verfügbar · ", "Update available · ") + (availableUpdate?.TargetFullRelease.Version ?? NormalPendingUpdate?.Version);
    public string UpdateActionLabel => "↓ Update " + (availableUpdate?.TargetFullRelease.Version ?? NormalPendingUpdate?.Version);
    public bool IsCheckingUpdates => updateCheckState == UpdateCheckState.Checking;
    public string UpdateStatusText => updateCheckState switch
    {
        UpdateCheckState.Checking => UiStrings.T("Suche nach Updates …", "Checking for updates …"),
        UpdateCheckState.Available => UpdateHint,
        UpdateCheckState.Current => UiStrings.T("Aktuell · ", "Up to date · ") + AppVersion,
        UpdateCheckState.Unavailable => UiStrings.T("Updatesuche nicht möglich · Erneut versuchen", "Update check unavailable · Retry"),
        UpdateCheckState.Development => UiStrings.T("Updates · Setup-Version erforderlich", "Updates · Installed version required"),
        _ => preferences.CheckUpdatesOnStartup ? UiStrings.T("Updates noch nicht geprüft", "Updates not checked yet") : UiStrings.T("Updatesuche beim Start aus", "Startup update check off")
    };
    public string UpdateStatusHelp => UiStrings.T("Updatesuche und Ergebnis. Klicken zum Prüfen oder Öffnen eines verfügbaren Updates. Download und Installation erfolgen erst nach deiner Auswahl.", "Update check and result. Click to check or open an available update. Download and installation only start when you choose them.");

    private void NotifyUpdateStatus() { Notify(nameof(HasUpdate)); Notify(nameof(UpdateHint)); Notify(nameof(UpdateActionLabel)); Notify(nameof(UpdateStatusText)); Notify(nameof(UpdateStatusHelp)); Notify(nameof(IsCheckingUpdates)); }
    private async void Update_Click(object sender, RoutedEventArgs e) => await CheckUpdatesAsync(manual: true);

    private async Task CheckUpdatesAsync(bool manual)
    {
        // Only one check runs at a time. No check runs after shutdown has begun, and a manual
        // check is ignored while the app is busy.
        if (checkingUpdates || updateLifetime.IsCancellationRequested || manual && IsBusy) return;
        checkingUpdates = true;
        updateCheckState = UpdateCheckState.Checking;
        NotifyUpdateStatus();
        try
        {
            updateManager ??= new Velopack.UpdateManager(UiStrings.English ? "https://en.studio-updates.example/updates/windows/" : "https://de.studio-updates.example/updates/windows/");
            // A copy that is not installed through Velopack cannot update. It reports the
            // Development state instead of contacting the server.
            if (!updateManager.IsInstalled)
            {
                updateCheckState = UpdateCheckState.Development;
                NotifyUpdateStatus();
                if (manual) await ShowUpdateResultAsync("Video Studio · " + AppVersion, UiStrings.T("Diese Version läuft direkt aus dem Entwicklungsordner. Installiere die Setup-Version, um Updates herunterzuladen und im Studio anzuwenden. Dein Visual-Studio-Projekt bleibt dabei erhalten.", "This version runs directly from the development folder. Install the setup version to download and apply updates in the studio. Your Visual Studio project is kept."));
                return;
            }
            // The network check is skipped when a newer package is already pending. It gives up
            // after 15 seconds or when updateLifetime is cancelled.
            if (NormalPendingUpdate is null) availableUpdate = await updateManager.CheckForUpdatesAsync().WaitAsync(TimeSpan.FromSeconds(15), updateLifetime.Token);
            if (updateLifetime.IsCancellationRequested) return;
            updateCheckState = HasUpdate ? UpdateCheckState.Available : UpdateCheckState.Current;
            NotifyUpdateStatus();
            if (HasUpdate)
            {
                // Automatic checks open the dialog only when the window is active, idle and has no
                // owned windows, so they never cover other work. Manual checks always open it.
                if (manual || (!IsBusy && IsActive && OwnedWindows.Count == 0)) await ShowUpdateAsync();
            }
            else if (manual)
                await ShowUpdateResultAsync(UiStrings.T("Auf dem neuesten Stand", "You're up to date"), UiStrings.T("Video Studio ", "Video Studio ") + AppVersion + UiStrings.T(" ist aktuell.", " is up to date."));
        }
        catch (OperationCanceledException ex) when (updateLifetime.IsCancellationRequested) { _ = ex; }
        catch (Exception ex) { _ = ex; updateCheckState = UpdateCheckState.Unavailable; NotifyUpdateStatus(); if (manual && !updateLifetime.IsCancellationRequested) await ShowUpdateResultAsync(UiStrings.T("Updates nicht erreichbar", "Updates unavailable"), UiStrings.T("Die Updateprüfung ist gerade nicht möglich. Prüfe deine Internetverbindung und versuche es später erneut. Du kannst das Studio weiter verwenden.", "Unable to check for updates right now. Check your connection and try again later. You can continue using the studio.")); }
        finally { checkingUpdates = false; }
    }

    private async Task ShowUpdateAsync()
    {
        if (updateManager is null || IsBusy) return;
        // While a live capture is armed, the update waits and only a status message is shown.
        if (armedCapture is not null) { Status = UiStrings.T("Update nach Ende der Live-Capture-Session installieren.", "Install updates after ending the live capture session."); return; }
        var pending = NormalPendingUpdate;
        var version = pending?.Version ?? availableUpdate?.TargetFullRelease.Version;
        var dialog = new StudioDialog(this, UiStrings.T("Video Studio aktualisieren", "Update Video Studio"), 600);
        dialog.Text(UiStrings.T($"Version {version} ist verfügbar. Installiert: {AppVersion}.", $"Version {version} is available. Installed: {AppVersion}."));
        dialog.Text(UiStrings.T("Das Update kommt direkt von studio-updates.example. Deine Projekte und Medien bleiben auf deinem Gerät. Zur Installation wird das Studio neu gestartet; ungespeicherte Änderungen werden vorher abgefragt.", "The update comes directly from studio-updates.example. Your projects and media stay on your device. Installation restarts the studio; you will be asked about unsaved changes first."));
        dialog.Button(UiStrings.T("Änderungen im Changelog ansehen ↗", "View changes in the changelog ↗"), () => OpenLink(ChangelogUrl), null, true);
        if (pending is null && availableUpdate is not null) dialog.Text(UiStrings.T("Download bis zu ", "Download up to ") + FormatSize(availableUpdate.TargetFullRelease.Size));
        var progress = new ProgressBar { Height = 10, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 12) };
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
        dialog.Body.Children.Add(progress); dialog.Body.Children.Add(label);
        // The token is linked to updateLifetime, so the window closing also cancels a running
        // download.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
        bool downloading = false, install = false, rollbackRequested = false;
        var rollback = RollbackButton(dialog, () => { rollbackRequested = true; cts.Cancel(); dialog.Close(); });
        var primary = dialog.Button(pending is null ? UiStrings.T("Update herunterladen", "Download update") : UiStrings.T("Jetzt aktualisieren und neu starten", "Update and restart now"), () => { }, null, true);
        var later = dialog.Button(UiStrings.T("Später", "Later"), dialog.Close, null, true);
        // After a download, the dialog closes with install set, but pending is still null, so
        // nothing is applied in this pass. A later check then finds the package as
        // NormalPendingUpdate. The Later button becomes Cancel, which aborts the download and
        // returns the button to its normal state; a failed download does the same and says why.
        primary.Click += async (_, _) => { primary.IsEnabled = false; later.Content = UiStrings.T("Abbrechen", "Cancel"); later.Click += (_, _) => cts.Cancel(); try { if (pending is null) { downloading = true; await updateManager.DownloadUpdatesAsync(availableUpdate!, v => { progress.Visibility = Visibility.Visible; progress.IsIndeterminate = false; progress.Value = v; label.Text = UiStrings.T("Lade das Update herunter …  ", "Downloading the update …  ") + v + " %"; }, cts.Token); } label.Text = UiStrings.T("Änderungen werden gesichert …", "Saving changes …"); cts.Token.ThrowIfCancellationRequested(); install = true; dialog.Close(); } catch (OperationCanceledException ex) when (cts.IsCancellationRequested) { _ = ex; primary.IsEnabled = true; later.Content = UiStrings.T("Später", "Later"); } catch (Exception ex) { primary.IsEnabled = true; later.Content = UiStrings.T("Später", "Later"); label.Text = $"{UiStrings.T("Download fehlgeschlagen", "Download failed")}: {ex.Message}"; } };
        // Closing the dialog in the middle of a download cancels it, unless it is closing to
        // install.
        dialog.Closing += (_, _) => { if (downloading && !install && !cts.IsCancellationRequested) cts.Cancel(); };
        dialog.ShowDialog();
        if (rollbackRequested) { await ShowRollbackAsync(); return; }
        // Before anything is applied, every condition is checked again, because capture or
        // shutdown could have begun while the dialog was open.
        if (!install || pending is null || updateLifetime.IsCancellationRequested || armedCapture is not null) return;
        // Any project name still being typed is pushed to its source first, so the unsaved-changes
        // prompt sees it.
        ProjectNameInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (!await ConfirmUnsavedAsync()) return;
        Preview.Pause();
        // Velopack applies the update after this process exits and restarts afterwards. allowClose
        // lets Close go through without the usual close handling.
        updateManager.WaitExitThenApplyUpdates(pending, false, true);
        allowClose = true;
        Close();
    }

    private static bool LegalDocumentsPublished => true;

    private string PrivacyUrl => WelcomeDialog.PrivacyUrl(UiStrings.English);

    private string DisclaimerUrl => WelcomeDialog.DisclaimerUrl(UiStrings.English);

    /// <summary>
    /// Shown at every start. Both documents must be ticked until this device has acknowledged the
    /// current legal version; closing the dialog without Continue closes the studio.
    /// </summary>
    private bool ShowWelcome()
    {
        bool mustAcknowledge = LegalDocumentsPublished && preferences.LegalVersion != LegalVersion;
        // "Welcome back" follows an update restart or a version change since the last start.
        bool updated = Program.WasUpdated || preferences.LastSeenAppVersion is { } seen && seen != AppVersion;
        var welcome = new WelcomeDialog(this, AppVersion, updated, mustAcknowledge, ChangeLanguage, OpenLink);
        if (welcome.Dialog.ShowDialog() != true) return false;
        preferences = preferences with { LegalVersion = LegalVersion, LastSeenAppVersion = AppVersion };
        SavePreferences();
        return true;
    }

    // --- Studio panels -------------------------------------------------

    private string PanelName(string key) => key switch { "media" => UiStrings.T("Medien", "Media"), "properties" => UiStrings.T("Eigenschaften", "Properties"), _ => UiStrings.T("Vorschau", "Preview") };

    private void InitializeWorkspace()
    {
        Register("media", MediaPanel, 0); Register("preview", PreviewPanel, 2); Register("properties", PropertiesPanel, 4);
        ReadWorkspace();
        // The layout is saved before closingWorkspace is set. The floating windows' Closing
        // handlers then let them really close instead of only hiding.
        Closed += (_, _) => { SaveWorkspace(); closingWorkspace = true; foreach (var panel in workspacePanels.Values) panel.Window?.Close(); };

        StateChanged += (_, _) => RefreshPresentationVisibility();

        void Register(string key, Border content, int column)
        {
            var panel = new StudioPanel(key, content, column); workspacePanels.Add(key, panel);
            // The content moves from the grid into the panel shell, with the header on top. The
            // shell is what docks and floats.
            WorkspaceGrid.Children.Remove(content);
            var header = new DockPanel { Background = (WpfBrush)FindResource("StudioRaised"), LastChildFill = true, Height = 29 };
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }; DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right); header.Children.Add(actions);
            void Action(string icon, string de, string en, Action run) { var b = new Button { Content = icon, Width = 30, Height = 29, ToolTip = UiStrings.T(de, en) }; b.Click += (_, _) => run(); actions.Children.Add(b); }
            Action("ⓘ", "Hilfe zu diesem Bereich", "Help for this section", () => StudioHelp.Open(Window.GetWindow(this) ?? this, key));
            Action("▾", "Bereich ein-/ausklappen", "Collapse/expand panel", () => { panel.Collapsed = !panel.Collapsed; ApplyWorkspace(); });
            Action("↗", "Fenster lösen / wieder andocken", "Undock / dock window", () => { panel.Floating = !panel.Floating; ApplyWorkspace(); });
            Action("×", "Bereich ausblenden · über Fenster-Menü wieder öffnen", "Hide panel · reopen from Window menu", () => { panel.Visible = false; ApplyWorkspace(); });
            header.Children.Add(new TextBlock { Text = PanelName(key), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            header.MouseLeftButtonDown += (_, _) => header.Focus();
            DockPanel.SetDock(header, System.Windows.Controls.Dock.Top); panel.Shell.Children.Add(header); panel.Shell.Children.Add(content); Grid.SetColumn(panel.Shell, column); WorkspaceGrid.Children.Add(panel.Shell);
        }
    }

    /// <summary>Start-up and a restored studio backup both take the panels and dock sizes from the saved
    /// workspace.</summary>
    private void ReadWorkspace()
    {
        var state = preferences.Workspace; if (state is not null)
        {
            // Saved sizes are clamped to usable ranges. A timeline height that is NaN or infinite
            // falls back to 252.
            dockTimelineHeight = double.IsFinite(state.TimelineHeight) ? Math.Clamp(state.TimelineHeight, 224, 1000) : 252;
            TimelineRow.Height = new GridLength(dockTimelineHeight);
            LibraryColumn.Width = new GridLength(Math.Clamp(state.LibraryWidth, 200, 900));
            InspectorColumn.Width = new GridLength(Math.Clamp(state.InspectorWidth, 220, 900));
            foreach (var p in state.Panels ?? [])
            {
                // Saved entries for unknown panel keys are skipped. Saved floating bounds are at
                // least 320×240 and are moved into a visible area.
                if (!workspacePanels.TryGetValue(p.Key, out var panel)) continue;
                panel.Visible = p.Visible; panel.Floating = p.Floating; panel.Collapsed = p.Collapsed;
                panel.Bounds = SafeWindowBounds(new Rect(p.X, p.Y, Math.Max(320, p.Width), Math.Max(240, p.Height)));
            }
        }
    }

    private static bool TimelineViewIsButton(DependencyObject? item)
    {
        while (item is not null)
        {
            if (item is System.Windows.Controls.Primitives.ButtonBase) return true;
            // Both the visual and the logical parent chains are walked, so parts that are not
            // Visual, such as text content, still reach their button.
            item = item is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item);
        }
        return false;
    }
    private void ApplyWorkspace()
    {
        static bool Docked(StudioPanel p) => p.Visible && !p.Floating;
        // changingWorkspace blocks re-entry, because resizing and showing windows raise events
        // that come back here.
        if (changingWorkspace || workspacePanels.Count == 0) return;
        changingWorkspace = true;
        try
        {
            // The timeline height is taken while it is still absolute, before the timeline is
            // stretched to fill when nothing is docked.
            if (TimelineRow.Height.IsAbsolute) dockTimelineHeight = Math.Clamp(TimelineRow.Height.Value, 224, 1000);
            foreach (var panel in workspacePanels.Values)
            {
                panel.Shell.Visibility = panel.Visible ? Visibility.Visible : Visibility.Collapsed;
                panel.Content.Visibility = panel.Collapsed ? Visibility.Collapsed : Visibility.Visible;
                if (panel.Floating)
                {
                    WorkspaceGrid.Children.Remove(panel.Shell);
                    if (panel.Window is null)
                    {
                        // The shell is made visible before it becomes window content. Visibility
                        // is then controlled by showing or hiding the window.
                        panel.Shell.Visibility = Visibility.Visible;
                        var bounds = SafeWindowBounds(panel.Bounds);
                        var window = new Window
                        {
                            Title = "Video Studio · " + PanelName(panel.Key),
                            DataContext = this,
                            Background = (WpfBrush)FindResource("StudioBackground"),
                            Foreground = (WpfBrush)FindResource("StudioText"),
                            MinWidth = 320,
                            MinHeight = 200,
                            Width = bounds.Width,
                            Height = bounds.Height,
                            Left = bounds.Left,
                            Top = bounds.Top,
                            AllowDrop = true,
                            Content = panel.Shell
                        };
                        // The floating window shares the main window's resources, keys and
                        // drag-drop handling, so panels act the same when undocked.
                        window.Resources.MergedDictionaries.Add(Resources);
                        window.PreviewKeyDown += Studio_KeyDown; window.DragOver += Studio_DragOver; window.Drop += Studio_Drop;
                        window.StateChanged += (_, _) => RefreshPresentationVisibility();
                        window.LocationChanged += (_, _) => RememberBounds(panel);
                        window.SizeChanged += (_, _) => RememberBounds(panel);
                        // Closing a floating panel only hides it, except during app shutdown, and
                        // it can be reopened from the Window menu.
                        window.Closing += (_, e) => { if (closingWorkspace) return; e.Cancel = true; panel.Visible = false; ApplyWorkspace(); };
                        panel.Window = window;
                    }
                    if (panel.Visible) panel.Window.Show(); else panel.Window.Hide();
                }
                else
                {
                    // The shell is detached from the window, because an element can only have one
                    // parent before it returns to the grid.
                    if (panel.Window is not null) { RememberBounds(panel); panel.Window.Content = null; panel.Window.Hide(); }
                    if (!WorkspaceGrid.Children.Contains(panel.Shell)) WorkspaceGrid.Children.Add(panel.Shell);
                    panel.Shell.Visibility = panel.Visible ? Visibility.Visible : Visibility.Collapsed;
                }
                // A panel undocked again after re-docking reuses its hidden window, which got its
                // content back here.
                if (panel.Floating && panel.Window is not null && panel.Window.Content is null) panel.Window.Content = panel.Shell;
            }
            var media = workspacePanels["media"]; var preview = workspacePanels["preview"]; var properties = workspacePanels["properties"];
            ConfigureColumn(LibraryColumn, Docked(media), ref dockLibraryWidth, 200);
            ConfigureColumn(InspectorColumn, Docked(properties), ref dockInspectorWidth, 220);
            PreviewColumn.MinWidth = Docked(preview) ? 250 : 0;
            PreviewColumn.Width = Docked(preview) ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            // A splitter column stays open only when there are docked panels on both sides of it.
            WorkspaceGrid.ColumnDefinitions[1].Width = new GridLength(Docked(media) && (Docked(preview) || Docked(properties)) ? 12 : 0);
            WorkspaceGrid.ColumnDefinitions[3].Width = new GridLength(Docked(preview) && Docked(properties) ? 12 : 0);
            var dockedBelow = workspacePanels.Values.Any(Docked);
            // With nothing docked, the stretched timeline height is remembered, at least 224, to
            // restore later.
            if (!dockedBelow && WorkspaceRow.ActualHeight > 0) dockTimelineHeight = Math.Max(224, TimelineRow.ActualHeight);
            WorkspaceRow.MinHeight = dockedBelow ? 90 : 0; WorkspaceRow.Height = dockedBelow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            WorkspaceSplitRow.Height = new GridLength(dockedBelow ? 12 : 0);
            TimelineRow.Height = dockedBelow ? new GridLength(dockTimelineHeight) : new GridLength(1, GridUnitType.Star);
            RefreshPresentationVisibility();
            SaveWorkspace();
        }
        finally { changingWorkspace = false; }
        RefreshCueInspector();
    }

    private static void ConfigureColumn(ColumnDefinition column, bool visible, ref double saved, double minimum)
    {
        // Only a real width of at least the minimum is kept. This keeps a collapsed 0 width from
        // replacing the remembered width.
        if (column.Width.IsAbsolute && column.Width.Value >= minimum) saved = column.Width.Value;
        column.MinWidth = visible ? minimum : 0;
        column.Width = visible ? new GridLength(saved) : new GridLength(0);
    }
}
