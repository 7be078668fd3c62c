/*
 * Removes live-capture cues from the timeline and re-points running capture slots at new windows
 * while recording continues. RemoveCaptureCuesAsync asks the user whether to keep or permanently
 * delete the recordings behind the selection. It pauses preview and waits for any pending capture
 * stop before touching files, then reconciles the timeline, media items, clipboard, undo/redo and
 * library in a finally block. ApplyRegionTargetsAsync locks each affected slot, stamps one shared
 * capture instant, and hands any running take to a retiring copy that finishes in the background.
 * It then resets the slot and restarts only the slots that received a window.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Interop;
using DalraTra.Core;
using DalraTra.Gpu;
using Numerics = System.Numerics;
using Path = System.IO.Path;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns true when cues were removed. Returns false when busy, when nothing removable is
    /// selected, when the dialog is cancelled, or when an I/O, access or JSON error is caught.
    /// </summary>
    private async Task<bool> RemoveCaptureCuesAsync(IReadOnlyCollection<TimelineClip> selection)
    {
        if (IsBusy) return false;
        // Kept as a set because later filters call Contains once per clip.
        var selected = timeline.RemovalClips(selection).ToHashSet();
        if (selected.Count == 0 || !timeline.CanEditCapture(selected)) return false;
        // Only clips whose source has Capture data count, deduplicated by path ignoring case.
        // Three clips split from one recording therefore yield one source.
        var sources = selected.Select(c => c.Source).Where(s => s.Capture is not null).DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).ToArray();
        // With no captured sources there are no files to decide about, so the group is removed
        // directly without a dialog.
        if (sources.Length == 0) { timeline.RemoveGroup(selection); return true; }
        try
        {
            // A source qualifies only if no unselected clip uses its path. If a recording is split
            // into three clips and two are selected, it is excluded.
            var candidates = sources.Where(s => !timeline.AllClips.Any(c => !selected.Contains(c) && c.Source.FilePath.Equals(s.FilePath, StringComparison.OrdinalIgnoreCase))).ToArray();
            // Deletable sources must also be owned by the capture registry. Both choices act only
            // on these, so other sources lose their cues but keep their files.
            var deletable = candidates.Where(captureRegistry.Owns).ToArray();
            var dialog = new StudioDialog(this, UiStrings.T("Live-Capture-Cues entfernen", "Remove live capture cues"), 680);
            var tracks = timeline.Tracks.Count(track => track.Clips.Any(clip => selected.Contains(clip)));
            dialog.Text(UiStrings.T($"Auswahl: {selected.Count} Abschnitt(e) auf {tracks} Spur(en). Im Projekt verbleiben {timeline.AllClips.Length - selected.Count} weitere Cues.", $"Selection: {selected.Count} segment(s) on {tracks} track(s). {timeline.AllClips.Length - selected.Count} other cues remain in the project."));
            dialog.Text(UiStrings.T("Diese Auswahl enthält eigene Aufnahmen. Behalten entfernt die Cues. Wenn kein weiterer Cue die Datei benutzt, erhält ein lokal aufgenommenes Original den Zusatz _DeletedCue. Andere Verwendungen bleiben erhalten.", "This selection contains recordings. Keeping removes the cues. If no other cue uses the file, a locally recorded original gets the suffix _DeletedCue. Other uses are preserved."));
            dialog.Text(string.Join("\n", sources.Select(s => Path.GetFileName(s.FilePath))));
            dialog.Text(UiStrings.T("Endgültiges Löschen entfernt die Originalaufnahmen und ihre Vorschaukopien dauerhaft. Der Undo-/Redo-Verlauf wird dann geleert. Bereits gespeicherte andere Projekte können diese Originale anschließend nicht mehr laden.", "Permanent deletion removes original recordings and their preview copies. Undo/redo history is cleared. Other previously saved projects can no longer load these originals."));
            // Closing the dialog without pressing a button leaves -1, which is treated as cancel.
            var decision = -1;
            dialog.Button(UiStrings.T("Dateien behalten", "Keep files"), () => decision = 0, null, true);
            // Permanent deletion is enabled only when every captured source in the selection is
            // deletable.
            var canDelete = deletable.Length == sources.Length;
            if (candidates.Length < sources.Length) dialog.Text(UiStrings.T("Mindestens eine Quelldatei wird noch von einem anderen Abschnitt verwendet. Sie kann hier nicht endgültig gelöscht werden.", "At least one source file is still used by another segment and cannot be permanently deleted here."));
            dialog.Button(UiStrings.T("Aufnahmen endgültig löschen", "Permanently delete recordings"), () => decision = 1, canDelete
                ? UiStrings.T("Originale dauerhaft löschen; Verlauf wird geleert.", "Permanently delete originals; clear history.")
                : UiStrings.T("Nur möglich, wenn alle Originale lokal aufgenommen, unverändert und in keinem weiteren Cue verwendet sind.", "Available only when all originals are unchanged local recordings with no other cue using them."), canDelete);
            dialog.Button(UiStrings.T("Abbrechen", "Cancel"), () => decision = -1, null, true);
            if (dialog.ShowDialog() != true || decision < 0) return false;
            Preview.Pause();
            // A take still being finalized must finish before its file can be renamed or deleted.
            if (captureStopTask is not null) await captureStopTask;
            Preview.ReleasePlayers();
            SetProjectBusy(true);
            // Snapshot taken before any change. It later becomes the undo state when nothing is
            // deleted.
            var capturedProject = CaptureSession();
            var replacements = new Dictionary<string, MediaAsset>(StringComparer.OrdinalIgnoreCase);
            var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Yielding at background priority lets the busy state render before the file work
                // starts.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                foreach (var source in deletable)
                {
                    if (decision == 0) replacements[source.FilePath] = captureRegistry.KeepDeletedCue(source);
                    else { captureRegistry.DeleteOriginal(source); deleted.Add(source.FilePath); }
                    // The preview copy is dropped for both choices because the original path no
                    // longer holds the recording afterwards.
                    await MediaPreviewProxy.RemoveSourceAsync(source.FilePath);
                }
                timeline.RemoveGroup(selection);
            }
            finally
            {
                // This runs even if a file operation threw midway. Only paths already deleted are
                // in the set, so only those clips and media items are purged.
                foreach (var path in deleted)
                {
                    foreach (var clip in timeline.AllClips.Where(c => c.Source.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray()) timeline.Remove(clip);
                    foreach (var item in MediaItems.Where(m => m.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray()) MediaItems.Remove(item);
                }
                if (replacements.Count > 0)
                {
                    // Clipboard clips are re-pointed to the kept assets. Clipboard tracks are
                    // simply dropped instead of remapped.
                    if (clipboardGroup is { } group) clipboardGroup = group with { Clips = group.Clips.Select(clip => replacements.TryGetValue(clip.Source.FilePath, out var kept) ? clip with { Source = kept } : clip).ToArray() };
                    clipboardTracks = null;
                    // Captured after the removal, with sources mapped, so the rebuilt undo and
                    // redo lists refer to the new paths.
                    var keptProject = ProjectStorage.MapSources(CaptureSession(), source => replacements.TryGetValue(source.FilePath, out var kept) ? kept : source);
                    timeline.RelocateCapturedSources(replacements, false);
                    for (int i = 0; i < MediaItems.Count; i++) if (replacements.TryGetValue(MediaItems[i].FilePath, out var kept)) MediaItems[i] = new MediaItem(MediaItems[i].Source with { FilePath = kept.FilePath });
                    undo.Clear(); redo.Clear();
                    undo.AddRange(keptProject.History?.Undo ?? []);
                    redo.AddRange(keptProject.History?.Redo ?? []);
                    // The pre-removal snapshot is remapped too, so remembering it cannot bring
                    // back the old file paths.
                    capturedProject = ProjectStorage.MapSources(capturedProject, source => replacements.TryGetValue(source.FilePath, out var kept) ? kept : source);
                }
                // Deleted files would break history entries, so history and clipboard are cleared.
                // Otherwise the remapped snapshot is passed to Remember without its embedded
                // history.
                if (deleted.Count > 0) { undo.Clear(); redo.Clear(); clipboardGroup = null; clipboardTracks = null; }
                else Remember(capturedProject with { History = null });
                // The library is rebuilt from the surviving media items so it no longer lists
                // removed or renamed sources.
                library = new MediaLibrary(new MediaInspector(null, null)); library.Seed(MediaItems.Select(m => m.Source));
                SetProjectBusy(false);
                Notify(nameof(Counts)); NotifyHistory();
                // Seeking to the current position refreshes the preview after its players were
                // released.
                Preview.Seek(Preview.Position);
            }
            // Reached only when no exception escaped. It reports the choice even if some sources
            // were not processed.
            Status = decision == 0
                ? UiStrings.T("Cues entfernt; Aufnahmedateien behalten.", "Cues removed; recording files kept.")
                : UiStrings.T("Aufnahmen endgültig gelöscht; Verlauf geleert.", "Recordings permanently deleted; history cleared.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Other exception types are not caught here and propagate to the caller.
            ShowProjectError(ex);
            return false;
        }
    }

    /// <summary>
    /// Each change pairs a slot with its new window, or null to wait for one. Changes are applied
    /// together at one frozen timeline position.
    /// </summary>
    private async Task ApplyRegionTargetsAsync((CaptureSlot Slot, CaptureWindow? Window)[] changes)
    {
        // If any track cannot accept another retiring capture, the whole batch is skipped, not
        // applied partly.
        if (changes.Length == 0 || changes.Any(change => !retiringCaptures.HasCapacity(change.Slot.Track.Id))) return;
        var taken = new List<CaptureSlot>();
        var retiring = new List<CaptureSlot>();
        CaptureClock? at = null;
        double frozen = 0;
        try
        {
            // Gates are taken in array order, and taken records exactly which ones the finally
            // block must release.
            foreach (var change in changes) { await change.Slot.Gate.WaitAsync(); taken.Add(change.Slot); }
            // Returning here leaves at null, so the code after the finally does nothing.
            if (endingCapture || captureFinishing || !Preview.IsTransportRunning) return;
            // One clock instant is used for all changes, so every retired take ends at the same
            // position, frozen.
            at = captureClock!.At(captureClock.Elapsed);
            frozen = Preview.CapturePosition(at);
            foreach (var change in changes)
            {
                var slot = change.Slot;
                if (slot.Take is not null)
                {
                    // The copy keeps the running take so it can finish independently while the
                    // original slot is reused for the new target.
                    var retiringSlot = new CaptureSlot(slot.Input, slot.Track)
                    {
                        Take = slot.Take, Clock = slot.Clock, Start = slot.Start, Offset = slot.Offset,
                        HasTimelineStart = slot.HasTimelineStart, RequestedEnd = frozen, State = slot.State, Error = slot.Error
                    };
                    RequestSourceStop(retiringSlot, frozen);
                    retiring.Add(retiringSlot);
                }
                // The slot is reset so the next take starts fresh with no timeline start, frame,
                // error or end request.
                slot.Take = null;
                slot.HasTimelineStart = false;
                slot.DisplayedFrame = null;
                slot.Error = null;
                slot.RequestedEnd = null;
                if (change.Window is not null)
                {
                    // Any existing identity with the same handle is removed before appending, so
                    // the handle appears once.
                    slot.Input = slot.Input with
                    {
                        Screen = change.Window.Options(slot.Input.Screen.Fps, slot.Input.Screen.Cursor),
                        WindowIdentities = (slot.Input.WindowIdentities ?? []).Where(w => w.Handle != change.Window.Handle).Append(new CaptureWindowIdentity(change.Window.Handle, change.Window.ProcessId)).ToArray(),
                    };
                }
                // A slot without a window waits and shows the message set below. A slot with a
                // window is ready to start.
                slot.State = change.Window is null ? CaptureInputState.Waiting : CaptureInputState.Ready;
                // Setting the retry time to now lets the slot be tried without delay.
                slot.RetryAfter = DateTime.UtcNow;
                if (change.Window is null) slot.Error = UiStrings.T("Warte auf ein sichtbares Fenster der gewählten Anwendung. Andere Quellen laufen weiter.", "Waiting for a visible window of the selected application. Other sources keep recording.");
            }
        }
        finally { foreach (var slot in taken) slot.Gate.Release(); }
        // Null means the gates were taken but nothing was changed, so no cleanup or restart
        // follows.
        if (at is null) return;
        foreach (var change in changes) Preview.RemoveCaptureFrame(change.Slot.Track.Id);
        var retargeted = changes.Where(change => change.Window is not null).ToArray();
        // Each retiring take finishes in the background under its track id, ending at the shared
        // frozen position.
        foreach (var slot in retiring) retiringCaptures.Add(slot.Track.Id, FinishSourceAsync(slot, frozen, CaptureInputState.Stopped));
        // Restarts only the retargeted slots, passing the shared instant and a map from input id
        // to window. Otherwise only a capture notification is raised.
        if (retargeted.Length > 0) await StartSourcesAsync(retargeted.Select(c => c.Slot).ToArray(), false, CancellationToken.None, at,
            retargeted.ToDictionary(c => c.Slot.Input.Id, c => c.Window!));
        else NotifyCapture();
    }
}
