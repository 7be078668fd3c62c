/*
 * Nested helper classes give MainWindow's dialogs and event handlers a shared object to hold their
 * state. Whoever builds the UI fills the public fields first, then wires the methods up as click,
 * change or closing handlers or as predicates. The catalog card plays or uses an asset from the
 * online library, and SaveOptions, RecoveryActions and RollbackDialog keep their dialog's buttons
 * in step with flags such as clearing or downloading. The match classes and StillFrameScope carry
 * one captured value, such as a track, source or time, so their methods can serve as LINQ filters.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using NAudio.Wave;
using Velopack;
using DalraTra.Core;
using DalraTra.Gpu;
namespace DalraTra.App;
public partial class MainWindow
{
    /// <summary>One card of the online library: its actions use, import and play a sample of its asset.</summary>
    private sealed class CatalogCard
    {
        public MainWindow window = null!;
        public CatalogKind kind;
        public CatalogAsset asset = null!;
        /// <summary>
        /// Installed copies to search; an asset counts as installed only if both Id and Version
        /// match, so the empty default means nothing is installed.
        /// </summary>
        public InstalledAsset[] local = [];
        /// <summary>
        /// Receives the error text when a sample cannot be played.
        /// </summary>
        public TextBlock info = null!;

        /// <summary>The installed copy of this card's asset; an older version counts as not installed.</summary>
        private InstalledAsset? InstalledCatalogAsset() => local.FirstOrDefault(l => l.Asset.Id == asset.Id && l.Asset.Version == asset.Version);

    /// <summary>
    /// Does nothing unless the exact catalog version is installed.
    /// </summary>
    internal async void Use(object sender, RoutedEventArgs e)
    {
        var installed = InstalledCatalogAsset();
        if (installed is not null)
            await window.UseCatalogContentAsync(installed, kind);
    }
    /// <summary>
    /// Imports only the first file of the installed copy.
    /// </summary>
    internal async void Import(object sender, RoutedEventArgs e)
    {
        var installed = InstalledCatalogAsset();
        if (installed is not null)
            await window.ImportFilesAsync([installed.Paths[0]]);
    }
    /// <summary>
    /// Works as a toggle: clicking the button that is already playing stops playback and returns,
    /// while any other click stops the current sample and starts this one.
    /// </summary>
    internal async void Preview(object sender, RoutedEventArgs e)
    {
        var play = (Button)sender;
        var same = ReferenceEquals(window.playingSampleButton, play);
        window.StopSoundPreview();
        // Snapshot taken after stopping; if soundRequest differs once the file is ready, a later
        // click has replaced this request.
        var request = window.soundRequest;
        if (same) return;
        // Blocks repeat clicks while the file is fetched; finally turns the button back on on
        // every exit path.
        play.IsEnabled = false;
        try
        {
            // Uses the installed file when the exact version is present, otherwise fetches a
            // preview file, which the window's update lifetime token can cancel.
            var file = InstalledCatalogAsset()?.Paths[0] ?? await window.assetCatalog.PreviewAsync(asset, window.updateLifetime.Token);
            // Stale request: a fetched preview is deleted, but an installed file is never deleted
            // because the check runs again here.
            if (request != window.soundRequest) { if (InstalledCatalogAsset() is null) window.assetCatalog.DeletePreview(file); return; }
            // The if covers only the path assignment, so soundPreviewPath is set only for fetched
            // previews, while playback and the stop symbol always follow.
            if (InstalledCatalogAsset() is null) window.soundPreviewPath = file; window.soundPreview.Open(new Uri(file)); window.soundPreview.Play(); play.Content = "■"; window.playingSampleButton = play;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or InvalidOperationException)
        { info.Text = UiStrings.T("Hörprobe nicht verfügbar: ", "Sample unavailable: ") + ex.Message; }
        finally { play.IsEnabled = true; }
    }
    }

    private sealed class SaveOptions
    {
        /// <summary>
        /// AddChoice appends boxes here, so disabling the panel disables every added choice at
        /// once.
        /// </summary>
        public WrapPanel choices;
        public RadioButton package;
        public CheckBox video, audio, text, image, history;
        public TextBlock size;
        public StudioProject project;
        public TextBox name;
        public StudioDialog dialog;
        internal CheckBox AddChoice(string label, bool chosen)
        { var box = new CheckBox{Content=label,ToolTip=label, IsChecked=chosen,Margin=new Thickness(0,5,18,5)}; choices.Children.Add(box); return box; }
        /// <summary>
        /// The last flag is forced true whenever the package option is off; in package mode it
        /// follows the history box.
        /// </summary>
        internal ProjectSaveOptions Selected() => new(package.IsChecked == true, video.IsChecked == true, audio.IsChecked == true, text.IsChecked == true, image.IsChecked == true, package.IsChecked != true || history.IsChecked == true);
        /// <summary>
        /// Choices and history are enabled only in package mode; when history is disabled it is
        /// checked, matching what Selected reports, and the size estimate is recomputed on each
        /// change.
        /// </summary>
        internal void Refresh()
        { choices.IsEnabled = package.IsChecked == true; history.IsEnabled = package.IsChecked == true; if (!history.IsEnabled) history.IsChecked = true;
            size.Text = UiStrings.T("Geschätzte Gesamtgröße: ", "Estimated total size: ") + MainWindow.FormatSize(ProjectStorage.EstimateSize(project, Selected())); }
        internal void OptionChanged(object sender, RoutedEventArgs e) => Refresh();
        internal void ModeChanged(object sender, RoutedEventArgs e) => Refresh();
        /// <summary>
        /// A blank or whitespace-only name keeps the dialog open and moves focus back to the name
        /// box.
        /// </summary>
        internal void Accept()
        {
            if (!string.IsNullOrWhiteSpace(name.Text))
            {
                dialog.DialogResult = true;
                return;
            }
            name.Focus();
        }
        internal void Cancel() => dialog.Close();
    }

    private sealed class ProjectSave
    {
        public string path;
        public StudioProject project;
        public string name;
        public ProjectSaveOptions saveOptions;
        public ProjectOperationProgress progress;
        /// <summary>
        /// Saves a copy of the project carrying the entered name, leaving the original record
        /// unchanged; the default token means the save cannot be cancelled.
        /// </summary>
        internal Task Save() => ProjectStorage.SaveAsync(path, project with { Name = name }, saveOptions, default, progress.Progress);
    }

    private sealed class ParentTrackMatch
    {
        public TimelineTrack target;
        internal bool IsParent(TimelineTrack t) => t.Id == target.ParentId;
        internal bool IsVideoParent(TimelineTrack t) => t.Id == target.ParentId && t.Kind == TrackKind.Video;
        /// <summary>
        /// True for video tracks other than the parent that hold at least one clip with a video
        /// source.
        /// </summary>
        internal bool IsOtherVideoTrack(TimelineTrack t) =>
            t.Kind == TrackKind.Video && t.Id != target.ParentId && t.Clips.Any(c => c.Source.Kind == MediaKind.Video);
    }

    private sealed class SourceMatch
    {
        public MediaAsset source;
        /// <summary>
        /// Plain string equality, so paths that differ only in case or form do not match.
        /// </summary>
        internal bool Matches(MediaItem m) => m.FilePath == source.FilePath;
    }

    private sealed class RecoveryActions
    {
        public RecoveryBackup[] backups;
        public CheckBox closed, unrecovered;
        public Button remove;
        public bool clearing;
        public MainWindow window;
        public TextBlock status;
        public StudioDialog dialog;
        /// <summary>
        /// Active backups are never selected; the other backups are picked by category, closed ones
        /// by the first box and unrecovered ones by the second.
        /// </summary>
        internal RecoveryBackup[] Selected() => backups.Where(b => !b.Active && (b.Closed ? closed.IsChecked == true : unrecovered.IsChecked == true)).ToArray();
        internal void Refresh() => remove.IsEnabled = !clearing && Selected().Length > 0;
        /// <summary>
        /// Rescans the disk and rebuilds both labels and the status text; on an IO or access error
        /// the list is emptied and the message is shown, and Refresh runs in either case.
        /// </summary>
        internal void Reload(string? result=null)
        {
            try
            {
                backups = window.RecoveryFiles().Scan();
                closed.Content = new TextBlock{ Text=UiStrings.T("Beendete / bereits wiederhergestellte Sitzungen · ","Closed / already recovered sessions · ")+Summary(true),TextWrapping=TextWrapping.Wrap };
                unrecovered.Content = new TextBlock{ Text=UiStrings.T("Noch nicht wiederhergestellte Absturzstände · ","Crash backups not yet recovered · ")+Summary(false),TextWrapping=TextWrapping.Wrap };
                var active = UiStrings.T("Geschützte aktuelle / laufende Sicherungen: ", "Protected current / running backups: ") + backups.Count(b => b.Active);
                status.Text = (result is null ? "" : result + Environment.NewLine) + active;
                if (backups.Any(b => !b.Active && !b.Closed)) status.Text += Environment.NewLine + UiStrings.T("Nicht wiederhergestellte Stände werden nur gelöscht, wenn du sie ausdrücklich auswählst.", "Unrecovered states are deleted only when explicitly selected.");
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { backups=[]; status.Text=ex.Message; }
            Refresh();
        }
        /// <summary>
        /// Counts and sums bytes only for inactive backups in the requested category, giving text
        /// such as "3 · " plus the formatted size.
        /// </summary>
        internal string Summary(bool completed){var matches=backups.Where(b=>!b.Active&&b.Closed==completed).ToArray();return matches.Length+" · "+MainWindow.FormatSize(matches.Sum(b=>b.Bytes));}
        internal void Changed(object sender,RoutedEventArgs e)=>Refresh();
        internal void SelectionChanged(object sender, RoutedEventArgs e) => Refresh();
        /// <summary>
        /// Keeps the dialog open while a clear is running.
        /// </summary>
        internal void Closing(object? sender, System.ComponentModel.CancelEventArgs e) => e.Cancel = clearing;
    }

    private sealed class RecoveryClear
    {
        public RecoveryBackup[] selected;
        public int lost;
        public RecoveryBackupFiles files;
        /// <summary>
        /// The flag passed on is true only when lost is positive.
        /// </summary>
        internal (long, int, int) Run() => files.Clear(selected, lost > 0);
    }

    private sealed class RollbackDialog
    {
        public MainWindow window;
        public bool downloading;
        public bool downloaded;
        public bool install;
        public StudioDialog dialog;
        public Button primary;
        public ProgressBar bar;
        public Button close;
        public bool open;
        public CancellationTokenSource cancel;
        public TextBlock label;
        public UpdateManager manager;
        public UpdateInfo target;
        internal void OpenReleasePage() => window.OpenLink(RollbackRelease.Page(UiStrings.English));
        /// <summary>
        /// The primary button works in two steps: the first click downloads and verifies, and a
        /// click after success sets install and closes the dialog. The downloading flag ignores
        /// clicks while a download runs.
        /// </summary>
        internal async void Download(object sender, RoutedEventArgs e)
        {
            if (downloading) return;
            if (downloaded)
            {
                install = true;
                dialog.Close();
                return;
            }
            downloading = true;
            primary.IsEnabled = false;
            bar.Visibility = Visibility.Visible;
            close.Content = UiStrings.T("Download abbrechen", "Cancel download");
            // Progress created on the UI thread posts each report back to that thread, so
            // ShowProgress can touch controls.
            IProgress<int> progress = new Progress<int>(ShowProgress);
            try
            {
                await RollbackRelease.DownloadAsync(manager, target, MainWindow.AppVersion, value => progress.Report(value), cancel.Token);
                downloaded = true;
                window.availableUpdate = null;
                window.updateCheckState = UpdateCheckState.Current;
                primary.Content = UiStrings.T("Zu 0.7.0 zurückkehren und neu starten", "Restore 0.7.0 and restart");
                label.Text = UiStrings.T("Paket geprüft. Der Rückwechsel erfolgt erst nach deiner Bestätigung.", "Package verified. Restoring requires your confirmation.");
                close.Content = UiStrings.T("Später", "Later");
            }
            catch (OperationCanceledException)
            {
                // Cleared before Close so the Closing handler lets the dialog shut instead of
                // cancelling it again.
                downloading = false;
                dialog.Close();
            }
            catch (Exception)
            {
                // Other failures keep the dialog open; downloaded stays false, so the re-enabled
                // primary button starts a fresh attempt.
                label.Text = UiStrings.T("Rollback konnte nicht heruntergeladen oder geprüft werden. Die installierte Version bleibt erhalten.", "The rollback could not be downloaded or verified. Your installed version is kept.");
                close.Content = UiStrings.T("Schließen", "Close");
            }
            finally
            {
                downloading = false;
                // Stays disabled after a cancel, because the dialog is closing.
                primary.IsEnabled = !cancel.IsCancellationRequested;
                window.NotifyUpdateStatus();
            }
        }
        internal void ShowProgress(int value)
        {
            // Ignores late reports after the dialog is closed, the download has finished or a
            // cancel has been requested.
            if (open && !downloaded && !cancel.IsCancellationRequested)
            {
                bar.Value = value;
                label.Text = UiStrings.T("Download: ", "Download: ") + value + " %";
            }
        }
        /// <summary>
        /// While downloading, closing only requests a cancel and disables both buttons; the cancel
        /// path in Download then closes the dialog.
        /// </summary>
        internal void Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!downloading) return;
            cancel.Cancel();
            primary.IsEnabled = close.IsEnabled = false;
            e.Cancel = true;
        }
    }

    private sealed class StillFrameScope
    {
        public double time;
        public double duration;
        public MainWindow window;
        public TimelineTrack[] matches;
        public StudioDialog dialog;
        public TimelineClip video;
        public string path;
        public CancellationTokenSource lifetime;
        /// <summary>
        /// Both ends are inclusive: for a clip spanning 2 to 5 and time 5 this is true, while
        /// IsVideoBeforeEnd is false because End is not greater than 5.
        /// </summary>
        internal bool IsVideoAtTime(TimelineClip c) => c.Source.Kind == MediaKind.Video && !c.AudioOnly && c.Start <= time && c.End >= time;
        internal bool IsVideoBeforeEnd(TimelineClip c) => IsVideoAtTime(c) && c.End > time;
        internal void SetDuration(double value) => duration = value;
        /// <summary>
        /// Null when no capture sources are configured or none has the asset's capture id.
        /// </summary>
        internal CaptureInputKind? CaptureKind(MediaAsset asset) =>
            window.preferences.CaptureSources?.Sources.FirstOrDefault(s => s.Id == asset.CaptureInputId)?.Kind;
        /// <summary>
        /// Compares by reference with the first match, so matches must not be empty.
        /// </summary>
        internal bool IsFirstMatch(StillAudioChoice o) => ReferenceEquals(o.Track, matches[0]);
        internal void Accept() => dialog.DialogResult = true;
        internal Task<MediaAsset> CreateAsync() => StillFrameImage.CreateAsync(video, time, path, lifetime.Token);
    }

    private sealed class CaptureAssetMatch
    {
        public MediaAsset asset;
        internal bool Matches(CaptureInput s) => s.Id == asset.CaptureInputId;
    }

    private sealed partial class ExportScope
    {
        /// <summary>
        /// Holds the range inputs, progress UI, paths and flags as one object, so the export
        /// handlers share a single state.
        /// </summary>
        public TextBox from;
        public TextBox to;
        public CheckBox range;
        public MainWindow window;
        public double start;
        public double end;
        public StudioDialog dialog;
        public bool running;
        public bool cleaning;
        public CancellationTokenSource cancel;
        public StudioDialog progressDialog;
        public TextBlock text;
        public Button close;
        public string staging;
        public ProjectTimeline copy;
        public ProgressBar progress;
        public ComboBox format;
        public string final;
        public ExportDelivery delivery;
        public bool cancelled;
        public string root;
    }
}
