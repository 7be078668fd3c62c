/*
 * Window handlers for preview playback, the media library and track settings. They download a
 * library sound for a cue source, show the play time, and set the preview quality and audio. They
 * also split cues at the playhead, remove media and edit track fades. Most edits return early
 * while IsBusy is set. The download rebuilds the project from a captured session and reloads
 * undo/redo from it. Media removal records the snapshot taken before it as an undo step.
 * HistoryHint summarises the difference between the newest undo snapshot and the current project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaces a library-sound source with the downloaded file while keeping every cue that
        /// uses it. Nothing happens while busy, while a capture is armed, or when the source has no
        /// library-sound reference.
        /// </summary>
        private async Task DownloadCueSoundAsync(MediaAsset source)
        {
            if (IsBusy || armedCapture != null || source.LibrarySound is not { } reference) return;
            if (!AssetCatalog.Supports(reference.Asset, AppVersion)) { Status = UiStrings.T("Update erforderlich · Studio ", "Update required · Studio ") + reference.Asset.MinimumVersion; return; }
            SetProjectBusy(true);
            // Linking to updateLifetime means cancelling that token also stops the download, as do
            // the Cancel button and closing the dialog.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token);
            var dialog = new StudioDialog(this, UiStrings.T("Sound herunterladen", "Download sound"), 520);
            dialog.Text(reference.Asset.Name);
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 12, Margin = new Thickness(0, 10, 0, 10) };
            dialog.Body.Children.Add(bar);
            dialog.Button(UiStrings.T("Abbrechen", "Cancel"), cancellation.Cancel, null, true);
            // The finally block sets completed before closing the dialog. The programmatic close
            // therefore does not cancel; only a close by the user before the end does.
            bool completed = false; dialog.Closed += delegate { if (!completed) cancellation.Cancel(); }; dialog.Show();
            try
            {
                LibrarySoundReference.Validate(source);
                var installed = await assetCatalog.DownloadAsync(reference.Asset, CatalogKind.Sounds, new Progress<double>(value => bar.Value = Math.Clamp(value, 0, 1)), cancellation.Token);
                // Only the file the reference names is wired into the cue; if the
                // catalog entry has no such file, FindIndex returns -1 and the indexer throws,
                // which none of the catch filters take.
                string path = installed.Paths[Array.FindIndex(installed.Asset.Files, file => file.Name == reference.FileName)];
                // Only the entry that is this source, is not a capture, and still holds the same
                // reference is rewritten; every other source passes through unchanged.
                var restored = ProjectStorage.MapSources(CaptureSession(), delegate (MediaAsset item)
                {
                    if (item != source || item.Capture != null || item.LibrarySound != reference) return item;
                    var replacement = item with { LibrarySound = reference };
                    // The length is read from the installed file so the source matches what is now on
                    // disk, and the source is online again.
                    return replacement with { FilePath = path, FileSize = new FileInfo(path).Length, IsOffline = false };
                });
                RestoreProject(restored);
                // Restoring replaces the project, so undo and redo are refilled from the history
                // in the captured session. A missing history leaves both lists empty.
                undo.Clear(); redo.Clear(); undo.AddRange(restored.History?.Undo ?? []); redo.AddRange(restored.History?.Redo ?? []);
                NotifyHistory();
                Status = UiStrings.T("Sound verfügbar. Alle zugehörigen Cues behalten Timing, Schnitt und Lautstärke.", "Sound ready. All related cues retain their timing, trims and volume.");
            }
            catch (OperationCanceledException) { Status = UiStrings.T("Sound-Download abgebrochen.", "Sound download cancelled."); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException or System.Text.Json.JsonException or InvalidDataException) { ShowProjectError(exception); }
            finally { completed = true; dialog.Close(); SetProjectBusy(false); }
        }

        /// <summary>
        /// While a capture is armed the end grows with the position. A timeline ending at 10 s with
        /// the position at 12 s shows 12 s on both sides.
        /// </summary>
        private void UpdatePlayTime(double position)
        {
            double timelineEnd = armedCapture == null ? timeline.End : Math.Max(timeline.End, position);
            PlayTime.Text = VideoExport.Time(position, '.') + " / " + VideoExport.Time(timelineEnd, '.');
        }

        /// <summary>
        /// CancelCurrentPreparation returns the clip whose preparation was stopped, or null if none
        /// was running. That clip is removed together with its media companions, such as the
        /// video's audio.
        /// </summary>
        private void CancelPreviewPreparation_Click(object sender, RoutedEventArgs e)
        {
            var cancelled = Preview.CancelCurrentPreparation();
            if (cancelled == null) return;
            timeline.RemoveGroup(timeline.MediaCompanions(cancelled));
            Status = UiStrings.T("Vorschau abgebrochen. Cue und zugehöriger Videoton entfernt; die Datei bleibt in der Medienbibliothek.", "Preview cancelled. Cue and matching video audio removed; the file remains in the media library.");
        }

        private void PreviewQuality_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Preview == null || PreviewQuality.SelectedIndex < 0) return;
            // Index 1 maps to 720, 2 to 540 and 3 to 1080. Index 0 and any other index give 0. The
            // same value goes to the preview and into the saved preferences.
            int height = PreviewQuality.SelectedIndex == 1 ? 720 : PreviewQuality.SelectedIndex == 2 ? 540 : PreviewQuality.SelectedIndex == 3 ? 1080 : 0;
            Preview.SetPreviewHeight(height);
            preferences = preferences with { PreviewHeight = height };
            SavePreferences();
        }

        public string UndoLabel => $"↶ {undo.Count}"; public string RedoLabel => $"↷ {redo.Count}";
        /// <summary>
        /// An explicit historyFeedback message takes precedence. Otherwise the hint compares the
        /// newest undo snapshot with the current project.
        /// </summary>
        public string HistoryHint => historyFeedback ?? (undo.Count == 0 ? UiStrings.T("Keine Bearbeitung", "No edits") : DescribeChange(undo[^1], CaptureProject()));

        /// <summary>
        /// Returns the first category of change found, in this order: clip removals, edits and
        /// additions; then track renames, link changes, project name, canvas format, track set or
        /// order, volume, mute, and fades. A generic message is the fallback.
        /// </summary>
        private static string DescribeChange(StudioProject before, StudioProject after)
        {
            // Clips are keyed by Id across all tracks, so ToDictionary throws if two clips share
            // an Id.
            var beforeClips = before.Tracks.SelectMany(track => track.Clips.Select(clip => (track.Name, clip))).ToDictionary(clip => clip.clip.Id);
            var afterClips = after.Tracks.SelectMany(track => track.Clips.Select(clip => (track.Name, clip))).ToDictionary(clip => clip.clip.Id);
            string Name(ProjectClip clip, StudioProject project)
            {
                var source = project.Sources[clip.Source];
                string label = clip.Appearance?.Effect is { } effect ? EffectLabel(effect.Kind)
                    : clip.Appearance?.Graphic is { } graphic ? GraphicLabel(graphic.Kind) + (string.IsNullOrEmpty(clip.TextOverride) ? "" : " · " + clip.TextOverride)
                    : (clip.TextOverride ?? (clip.Cue is { } cueNumber ? source.TextDocument.Cues[cueNumber].Text : Path.GetFileName(source.FilePath)));
                // A clip with Number 2 and label "Intro" is shown as "Intro (2)"; number 1 or
                // lower adds nothing.
                return label + (clip.Number > 1 ? $" ({clip.Number})" : "");
            }
            List<string> clipMessages = [];
            foreach (var (id, value) in beforeClips)
            {
                if (!afterClips.ContainsKey(id)) { clipMessages.Add(UiStrings.T("Entfernt: ", "Removed: ") + value.Name + " · " + Name(value.clip, before)); continue; }
                // The source index is zeroed before comparing, so renumbered sources alone do not
                // count as an edit. Instead the file path behind each index is compared, along
                // with the track name.
                if (value.clip with { Source = 0 } != afterClips[id].clip with { Source = 0 } || value.Name != afterClips[id].Name ||
                    before.Sources[value.clip.Source].FilePath != after.Sources[afterClips[id].clip.Source].FilePath)
                    clipMessages.Add(UiStrings.T("Bearbeitet: ", "Edited: ") + afterClips[id].Name + " · " + Name(afterClips[id].clip, after));
            }
            foreach (var (id, value) in afterClips)
                if (!beforeClips.ContainsKey(id)) clipMessages.Add(UiStrings.T("Hinzugefügt: ", "Added: ") + value.Name + " · " + Name(value.clip, after));
            // At most two messages are listed; five changes show the first two followed by "
            // (+3)".
            if (clipMessages.Count > 0) return string.Join(" · ", clipMessages.Take(2)) + (clipMessages.Count > 2 ? $" (+{clipMessages.Count - 2})" : "");
            var renamed = after.Tracks.Where(track => before.Tracks.Any(old => old.Id == track.Id && old.Name != track.Name)).Select(track => track.Name).ToArray();
            if (renamed.Length > 0) return UiStrings.T("Spur umbenannt: ", "Track renamed: ") + string.Join(", ", renamed);
            var relinked = after.Tracks.Where(track => before.Tracks.Any(old => old.Id == track.Id && old.LinkId != track.LinkId)).Select(track => track.Name).ToArray();
            if (relinked.Length > 0) return UiStrings.T("Verankerung geändert: ", "Track links changed: ") + string.Join(", ", relinked);
            if (before.Name != after.Name) return UiStrings.T("Projekt umbenannt: ", "Project renamed: ") + after.Name;
            if (before.AspectRatio != after.AspectRatio)
                return UiStrings.T("Projektformat geändert: ", "Project canvas changed: ") + (after.AspectRatio == VideoAspectRatio.SpotifyCanvas ? "Spotify Canvas" : after.AspectRatio == VideoAspectRatio.Portrait ? "9:16" : after.AspectRatio == VideoAspectRatio.Landscape ? "16:9" : UiStrings.T("Automatisch", "Automatic"));
            // Any added, removed or reordered track changes the Id sequence. All current track
            // names are then listed.
            if (!before.Tracks.Select(track => track.Id).SequenceEqual(after.Tracks.Select(track => track.Id))) return UiStrings.T("Spuren geändert: ", "Tracks changed: ") + string.Join(", ", after.Tracks.Select(track => track.Name));
            var volume = after.Tracks.Where(track => before.Tracks.Any(old => old.Id == track.Id && old.VolumeDb != track.VolumeDb)).ToArray();
            // The format always shows one decimal with a sign: 3 becomes "+3.0", -1.5 becomes
            // "-1.5", and 0 becomes "0.0".
            if (volume.Length > 0) return string.Join(" · ", volume.Select(track => track.Name + ": " + track.VolumeDb.ToString("+0.0;-0.0;0.0") + " dB"));
            var muted = after.Tracks.Where(track => before.Tracks.Any(old => old.Id == track.Id && old.IsMuted != track.IsMuted)).ToArray();
            if (muted.Length > 0) return string.Join(" · ", muted.Select(track => track.Name + UiStrings.T(track.IsMuted ? ": stumm" : ": Ton an", track.IsMuted ? ": muted" : ": unmuted")));
            var fades = after.Tracks.Where(track => before.Tracks.Any(old => old.Id == track.Id && (old.FadeIn != track.FadeIn || old.FadeOut != track.FadeOut)));
            if (fades.Any()) return UiStrings.T("Spureinstellung: ", "Track setting: ") + string.Join(", ", fades.Select(track => track.Name));
            return UiStrings.T("Projekt / Medienbibliothek geändert", "Project / media library changed");
        }

        private void Beginning_Click(object sender, RoutedEventArgs e) { Preview.Seek(0); Timeline.CenterPlayhead(); }
        private void Center_Click(object sender, RoutedEventArgs e) => Timeline.CenterPlayhead();

        private void Split_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusy) return;
            // An empty result means no selected cue contains the playhead. Otherwise the new
            // pieces are selected.
            var results = timeline.SplitGroup(Timeline.Selection, Timeline.Playhead);
            if (results.Length > 0) { Timeline.SelectClips(results); Status = UiStrings.T($"{results.Length} Cue(s) am Zeitkopf geschnitten.", $"Split {results.Length} cue(s) at playhead."); }
            else Status = UiStrings.T("Der Zeitkopf muss innerhalb mindestens eines markierten Cues liegen.", "Place the playhead inside at least one selected cue.");
        }

        private void Mute_Click(object sender, RoutedEventArgs e) { previewMuted = !previewMuted; ApplyPreviewAudio(); }
        /// <summary>
        /// Slider changes before the window has finished initialising are ignored;
        /// ApplyPreviewAudio also returns while any control it touches is still null.
        /// </summary>
        private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (IsInitialized) ApplyPreviewAudio(); }

        private void ApplyPreviewAudio()
        {
            if (Preview == null || PreviewVolume == null || MuteButton == null) return;
            // The slider's 0–100 range becomes a 0–1 gain; 75 gives 0.75.
            Preview.SetAudio(PreviewVolume.Value / 100, previewMuted);
            MuteButton.Content = previewMuted ? "🔇" : "🔊";
            MuteButton.ToolTip = UiStrings.T(previewMuted ? "Ton einschalten" : "Ton stummschalten", previewMuted ? "Unmute" : "Mute");
        }

        private void RemoveMedia_Click(object sender, RoutedEventArgs e)
        {
            // The row's own item wins over the current selection. Marking the event handled keeps
            // the click from reaching the row.
            if ((sender as FrameworkElement)?.DataContext is MediaItem item) RemoveMedia(item);
            else if (SelectedItem != null) RemoveMedia(SelectedItem);
            e.Handled = true;
        }

        private void Media_Context(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt on every opening, and the row's item is selected first so the
            // removal targets it.
            if (sender is not FrameworkElement row || row.DataContext is not MediaItem item) return;
            SelectedItem = item;
            var menu = new ContextMenu { PlacementTarget = row };
            var remove = new MenuItem { Header = UiStrings.T("Aus Medienbibliothek entfernen", "Remove from media library"), IsEnabled = !IsBusy, ToolTip = UiStrings.T("Datei vom Projekt lösen; Original bleibt erhalten.", "Remove the file from the project; keep the original.") };
            remove.Click += (_, _) => RemoveMedia(item);
            menu.Items.Add(remove);
            row.ContextMenu = menu; menu.IsOpen = true; e.Handled = true;
        }

        private async void RemoveMedia(MediaItem item)
        {
            if (IsBusy) return;
            // Usage is counted by file path, ignoring case, so clips whose sources point at the
            // same file all count.
            int use = timeline.AllClips.Count(c => c.Source.FilePath.Equals(item.FilePath, StringComparison.OrdinalIgnoreCase));
            // Capture media used by cues first has those cues removed. Removal then moves to the
            // matching item for the same capture and kind, and the same input when one is set. Use
            // is reset so no second confirmation appears, and removal stops if that step is
            // declined or no such item exists.
            if (use > 0 && item.Source.Capture != null)
            {
                var affected = timeline.AllClips.Where(c => c.Source.FilePath.Equals(item.FilePath, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (!await RemoveCaptureCuesAsync(affected)) return;
                var aggregate = MediaItems.FirstOrDefault(m => m.Source.Capture == item.Source.Capture && m.Source.Kind == item.Source.Kind && (item.Source.CaptureInputId == null || m.Source.CaptureInputId == item.Source.CaptureInputId));
                if (aggregate == null) return;
                item = aggregate; use = 0;
            }
            // Choose returns the index of the pressed button; anything but 0 (Remove) aborts.
            if (use > 0 && StudioDialog.Choose(this, UiStrings.T("Medium entfernen", "Remove media"), UiStrings.T($"„{item.Name}“ ist in {use} Cue(s) verwendet. Diese Cues ebenfalls aus dem Projekt entfernen? Die Originaldatei bleibt erhalten.", $"“{item.Name}” is used by {use} cue(s). Remove those cues from the project too? The original file is kept."), [UiStrings.T("Entfernen", "Remove"), UiStrings.T("Abbrechen", "Cancel")]) != 0) return;
            // The snapshot taken before any change becomes the undo step. The restoring flag stays
            // set until the finally block, which also refreshes the history display.
            Preview.Pause(); var previous = CaptureProject(); restoring = true;
            try
            {
                timeline.RemoveSource(item.Source);
                MediaItems.Remove(item); SelectedItem = MediaItems.FirstOrDefault();
                // A new library is seeded from the remaining items only, so it no longer knows the
                // removed source.
                library = new MediaLibrary(new MediaInspector());
                library.Seed(MediaItems.Select(m => m.Source));
                Remember(previous); Notify("Counts"); Status = UiStrings.T("Medium aus dem Projekt entfernt. Undo stellt es wieder her.", "Media removed from project. Undo restores it.");
            }
            finally { restoring = false; NotifyHistory(); }
        }

        private void ConfigureTrack(TimelineTrack track)
        {
            var dialog = new StudioDialog(this, UiStrings.T("Spurblenden · ", "Track fades · ") + track.Name, 600);
            dialog.Text(UiStrings.T("Diese Ein-/Ausblendung gilt an freien Cue-Anfängen und -Enden der Spur. An Überlappungen wird der automatische Übergang verwendet.", "Apply fades at free cue starts and ends on this track. Overlaps use automatic crossfades."));
            // The fade dialog checks both durations and stores them on the track; the track height
            // stays as it is.
            var fades = new TrackFadeDialog { dialog = dialog, window = this, track = track };
            // Both boxes start from the track's current fades and are kept on the helper so Apply
            // can read them.
            fades.input = fades.AddNumberBox("Fade-In (s)", track.FadeIn); fades.output = fades.AddNumberBox("Fade-Out (s)", track.FadeOut);
            dialog.Button(UiStrings.T("Übernehmen", "Apply"), fades.Apply, null, true);
            dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, true);
            // The status only changes when the dialog returns true; Cancel just closes it.
            if (dialog.ShowDialog() == true) Status = UiStrings.T("Spurblenden angepasst.", "Track fades changed.");
        }
    }
}
