/*
 * Nested helper classes of the main window, each holding the few values one job needs.
 * PlaybackDisplay keeps the last shown time and play state, so repeated position reports redraw
 * only what changed. The capture scopes look up a track's capture slot and move it between states
 * through the owner's FinishSourceAsync and StartSourcesAsync. The filter and scope classes carry
 * a captured value (a window, slot, path, selection or clip) for the predicates and record-copying
 * transforms passed to LINQ and dialogs.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DalraTra.Core;
using DalraTra.Gpu;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>Follows the preview position in the time text, the playhead and the play button.</summary>
    private sealed class PlaybackDisplay(MainWindow window) {
        /// <summary>
        /// Starting at negative infinity makes the first call's difference infinite, so the first
        /// position is always written.
        /// </summary>
        double lastDisplayedTime = double.NegativeInfinity;
        /// <summary>
        /// Starts false, so a first call while paused leaves the button and state text as they are.
        /// </summary>
        bool lastPlaying;
        internal void ShowPlayback(double time, bool playing) {
            window.Timeline.SetPlayhead(time, false);
            // While paused, every call updates the text. While playing, the text updates only once
            // time has moved 0.1 s or more: with 2.00 last shown, 2.05 is skipped and 2.12 is
            // shown.
            if (!playing || System.Math.Abs(time - lastDisplayedTime) >= 0.1) {
                window.UpdatePlayTime(time);
                window.RefreshFrameNavigation();
                lastDisplayedTime = time;
            }
            if (playing != lastPlaying) {
                // Timestamps alone left a frozen picture and a counting clock indistinguishable.
                window.PreviewPlayStateText.Text = window.FindResource(playing ? "UiPlaying" : "UiPaused")?.ToString() ?? "";
                window.PlayButton.Content = playing ? "⏸" : "▶";
                window.Timeline.SetPlaybackRunning(playing);
                lastPlaying = playing;
            }
            // Skipped while the timeline reports an interaction, so the view is not recentred
            // under the user.
            if (playing && !window.Timeline.IsInteracting) {
                window.Timeline.CenterPlayhead();
            }
        }
    }
    private sealed class CaptureResumeScope {
        public TimelineTrack track = null!;
        public MainWindow owner = null!;
        internal async Task ToggleAsync() {
            // First throws if no slot belongs to the track.
            var slot = owner.captureSlots.First(s => s.Track == track);
            // A starting or live slot is paused at the current preview position. Its pending start
            // is cancelled first, and it is kept from resuming with the transport.
            if (slot.State is CaptureInputState.Starting or CaptureInputState.Live) {
                slot.ResumeWithTransport = false;
                slot.Starting?.Cancel();
                await owner.FinishSourceAsync(slot, owner.Preview.Position, CaptureInputState.Paused);
            } else if (slot.State is CaptureInputState.Waiting or CaptureInputState.Paused or CaptureInputState.Unavailable or CaptureInputState.Stopped) {
                slot.ResumeWithTransport = true;
                if (owner.Preview.IsTransportRunning)
                    await owner.StartSourcesAsync([slot], false);
                else {
                    slot.State = CaptureInputState.Waiting;
                    owner.NotifyCapture();
                }
            }
        }
    }
    private sealed class CaptureStopScope {
        public TimelineTrack track = null!;
        public MainWindow owner = null!;
        internal async Task StopAsync() {
            // Same steps as pausing, but the slot ends in Stopped.
            var slot = owner.captureSlots.First(s => s.Track == track);
            slot.ResumeWithTransport = false;
            slot.Starting?.Cancel();
            await owner.FinishSourceAsync(slot, owner.Preview.Position, CaptureInputState.Stopped);
        }
    }
    private sealed class OtherWindowFilter {
        public CaptureWindow window = null!;
        internal bool IsOther(CaptureWindowIdentity w) => w.Handle != window.Handle;
    }
    private sealed class OtherSlotFilter {
        public CaptureSlot slot = null!;
        /// <summary>
        /// True for the other slots on the same track, never the slot itself.
        /// </summary>
        internal bool IsOtherOnTrack(CaptureSlot current) => current.Track == slot.Track && current != slot;
    }
    private sealed class SourcePathFilter {
        public string path = "";
        internal bool Matches((string Path, CaptureSource Source, string Title) f) => f.Path == path;
    }
    private sealed class OtherPickerWindowFilter {
        public CaptureWindow window = null!;
        internal bool IsOther(CaptureWindowIdentity w) => w.Handle != window.Handle;
    }
    private sealed class SelectionScope {
        public MainWindow owner = null!;
        public HashSet<TimelineClip> selected = new();
        /// <summary>
        /// An asset counts as unused elsewhere when no unselected clip uses its path, compared
        /// case-insensitively.
        /// </summary>
        internal bool IsUnusedElsewhere(MediaAsset s) => !owner.timeline.AllClips.Any(c => !selected.Contains(c) && c.Source.FilePath.Equals(s.FilePath, StringComparison.OrdinalIgnoreCase));
        internal bool HasSelectedClip(TimelineTrack t) => t.Clips.Any(selected.Contains);
    }
    private sealed class RelinkScope {
        public int decision;
        public StudioDialog dialog = null!;
        public Dictionary<string, MediaAsset> replacements = [];
        public SelectionScope selection = null!;
        /// <summary>
        /// decision 0 or 1 tells the caller which button was chosen. Setting DialogResult closes a
        /// dialog opened with ShowDialog.
        /// </summary>
        internal void ChooseFirst() { decision = 0; dialog.DialogResult = true; }
        internal void ChooseSecond() { decision = 1; dialog.DialogResult = true; }
        internal void CloseDialog() => dialog.Close();
        /// <summary>
        /// Replacements are keyed by the old path. Only FilePath changes and the rest of the record
        /// is copied. Clips without an entry are returned unchanged.
        /// </summary>
        internal GroupClip RelinkGroupClip(GroupClip c) => !replacements.TryGetValue(c.Source.FilePath, out var asset) ? c : c with { Source = c.Source with { FilePath = asset.FilePath } };
        internal MediaAsset RelinkAsset(MediaAsset s) => !replacements.TryGetValue(s.FilePath, out var asset) ? s : s with { FilePath = asset.FilePath };
        internal MediaAsset RelinkLibraryAsset(MediaAsset s) => !replacements.TryGetValue(s.FilePath, out var asset) ? s : s with { FilePath = asset.FilePath };
    }
    private sealed class PathScope {
        public string path = "";
        internal bool MatchesClip(TimelineClip c) => c.Source.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase);
        internal bool MatchesItem(MediaItem m) => m.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class MotionScope {
        public MainWindow owner = null!;
        public DalraTra.Core.TimelineClip clip = null!;
        public DalraTra.Core.MotionAnimation result = null!;
        /// <summary>
        /// Matches the track whose Id equals the ParentId of the track in the clip's row.
        /// </summary>
        internal bool IsParentTrack(DalraTra.Core.TimelineTrack t) => t.Id == owner.timeline.Tracks[owner.timeline.RowOf(clip)].ParentId;
        /// <summary>
        /// Half-open range: a clip from 2 to 5 covers a playhead at 2 but not at 5.
        /// </summary>
        internal bool IsUnderPlayhead(DalraTra.Core.TimelineClip c) => c.Start <= owner.Timeline.Playhead && c.End > owner.Timeline.Playhead;
        /// <summary>
        /// result must be set before this is called, since it replaces only the effect's Motion.
        /// </summary>
        internal DalraTra.Core.CueAppearance WithMotion(DalraTra.Core.TimelineClip c) => c.Appearance with { Effect = c.Appearance.Effect with { Motion = result } };
    }
}
