using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow : Window
{
    private sealed partial class AudioEffectSliders
    {
        public CuePanelBuilder panel = null!;
        public AudioEffects extra = null!;

        internal void AddModulationSliders()
        {
            // Stored effect amounts are 0 to 1 and shown as 0 to 100 percent; modulation rate is
            // in hertz on its own 0.1 to 2 scale.
            panel.AddSlider("Chorus (%)", "Chorus (%)", extra.Chorus * 100d, 0d, 100d, panel.SetChorus, null, null);
            panel.AddSlider("Flanger (%)", "Flanger (%)", extra.Flanger * 100d, 0d, 100d, panel.SetFlanger, null, null);
            panel.AddSlider("Phaser (%)", "Phaser (%)", extra.Phaser * 100d, 0d, 100d, panel.SetPhaser, null, null);
            panel.AddSlider("Modulationsgeschwindigkeit (Hz)", "Modulation rate (Hz)", extra.ModulationHz, 0.1, 2d, panel.SetModulationRate, null, null);
            panel.AddSlider("Overdrive (%)", "Overdrive (%)", extra.Overdrive * 100d, 0d, 100d, panel.SetOverdrive, null, null);
            panel.AddSlider("Bitcrusher (%)", "Bitcrusher (%)", extra.Bitcrusher * 100d, 0d, 100d, panel.SetBitcrusher, null, null);
        }
    }

    private sealed class AppearanceChange
    {
        public Func<CueAppearance, CueAppearance> change;

        internal CueAppearance Apply(TimelineClip clip)
        {
            return change(clip.Appearance ?? AppearanceRules.Default);
        }
    }

    private sealed class TextFillButton
    {
        public CueStyle style;
        public Button button;
        public Action<CueStyle> apply;
        public CuePanelBuilder editor;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Snapshot taken before any change so the finally block can compare signatures and
            // push exactly one undo step for the whole dialog session.
            var before = editor.owner.CaptureProject();
            var wasRestoring = editor.owner.restoring;
            // Restoring is raised so live previews applied while the dialog is open do not each
            // record their own undo entry; the previous value is kept so a nested call leaves an
            // outer restore untouched.
            editor.owner.restoring = true;
            editor.owner.choosingColour = true;
            // Metadata of every compatible selected clip is copied up front; it is the only way
            // back to the starting look when the dialog is cancelled after live previews.
            var originals = editor.owner.CompatibleSelection(editor.clip)
                                  .Select(clip => (clip, ProjectTimeline.CopyMetadata(clip)))
                                  .ToArray();
            try
            {
                // An existing graphic text style wins; otherwise the style is read from the clip's
                // subtitle appearance.
                style = editor.clip.Appearance?.Graphic?.TextStyle ?? SubtitleAppearance.Read(editor.clip, true);
                var chosen = TextFillEditor.Show(Window.GetWindow(button) ?? editor.owner, style,
                                                 editor.clip.TextOverride ?? editor.clip.Cue?.Text ?? "", apply,
                                                 editor.clip.Duration, editor.clip.SourceOffset, editor.owner.Preview.ProjectCanvas);
                // A null result means cancel. Only a confirmed style is applied again and kept;
                // the early return still runs the finally block, so the undo step is recorded.
                if (chosen is not null)
                {
                    style = chosen;
                    apply(chosen);
                    return;
                }
                // Cancel path: each clip gets its captured metadata back, undoing whatever the
                // live preview wrote.
                foreach (var (clip, metadata) in originals)
                {
                    editor.owner.timeline.PasteMetadata(metadata, [clip]);
                }
            }
            finally
            {
                // Flags are reset before the signature check so the Remember call below runs with
                // normal state.
                editor.owner.restoring = wasRestoring;
                editor.owner.choosingColour = false;
                // An undo entry is stored only for the outermost call and only when the project
                // really differs, so opening and cancelling leaves history unchanged.
                if (!wasRestoring && ProjectContent.Signature(before) != ProjectContent.Signature(editor.owner.CaptureProject()))
                {
                    editor.owner.Remember(before);
                }
            }
        }
    }

    private sealed class LocalLightControls
    {
        public LocalHdrLight local;
        public Button mark;
        public Button curve;
        public CuePanelBuilder editor;

        internal void UpdateLight(Func<LocalHdrLight, LocalHdrLight> update)
        {
            // When the clip has no local light yet, the light held by this control is the starting
            // point for the update.
            editor.ModifyAppearance(appearance => appearance with { LocalLight = update(appearance.LocalLight ?? local) });
        }

        internal void OnMarkClick(object sender, RoutedEventArgs e)
        {
            // The editor dialog is closed first because region marking happens by hand in the
            // preview, which the dialog would otherwise cover.
            if (Window.GetWindow(mark) is StudioDialog dialog)
            {
                dialog.Close();
            }
            editor.owner.Preview.Pause();
            editor.owner.Timeline.SelectClips([editor.clip]);
            // End is exclusive: a playhead sitting exactly on End counts as outside, and the
            // preview jumps to the middle of the clip so the marked frame shows its content.
            if (editor.owner.Timeline.Playhead < editor.clip.Start || editor.owner.Timeline.Playhead >= editor.clip.End)
            {
                editor.owner.Preview.Seek(editor.clip.Start + editor.clip.Duration / 2d);
            }
            editor.owner.Preview.BeginLightRegionSelection(editor.clip);
            editor.owner.Preview.Focus();
        }

        internal void SetShape(LightMaskShape value)
        {
            UpdateLight(light => light with { Shape = value });
        }

        internal void SetSoftness(double value)
        {
            // The slider reads 0 to 100; the stored softness is 0 to 1.
            UpdateLight(light => light with { Softness = value / 100d });
        }

        internal void SetWhiteNits(double value)
        {
            UpdateLight(light => light with { WhiteNits = value });
        }

        internal void SetPeakNits(double value)
        {
            UpdateLight(light => light with { PeakNits = value });
        }

        internal void OnCurveClick(object sender, RoutedEventArgs e)
        {
            editor.owner.Preview.Pause();
            var light = editor.clip.Appearance?.LocalLight ?? local;
            // Length is in source time: offset plus duration scaled by playback rate, never below
            // 0.1. Offset 2, duration 4, rate 1.5 gives 8.
            var length = Math.Max(0.1, editor.clip.SourceOffset + editor.clip.Duration * editor.clip.PlaybackRate);
            // Default curve when none exists: starts and ends at the current white level, with a
            // midpoint peak of at least 1500 nits, so the first edit shows a visible rise.
            var animation = light.Animation ?? new HdrLightAnimation(
                [
                    new HdrLightKeyframe(0d, light.WhiteNits),
                    new HdrLightKeyframe(length / 2d, Math.Max(light.WhiteNits, 1500d)),
                    new HdrLightKeyframe(length, light.WhiteNits)
                ], 1d, MotionRepeat.Once, false, EffectEasing.Smooth);
            // The editor gets the source window of the clip, starting at the offset and as long as
            // duration times rate.
            var chosen = HdrLightEditor.Show(Window.GetWindow(curve) ?? editor.owner, animation,
                                             editor.clip.SourceOffset, editor.clip.Duration * editor.clip.PlaybackRate);
            // Cancel leaves the light unchanged.
            if (chosen is null)
            {
                return;
            }
            UpdateLight(current => current with { Animation = chosen });
            editor.RefreshLight();
        }

        internal void OnClearCurveClick(object sender, RoutedEventArgs e)
        {
            UpdateLight(current => current with { Animation = null });
            editor.RefreshLight();
        }
    }

    private sealed class TrackMixControls
    {
        public TimelineTrack track;
        public CuePanelBuilder editor;

        internal void SetVolume(double value)
        {
            editor.owner.timeline.SetTrackVolume(track, value);
        }

        internal void SetMuted(bool value)
        {
            editor.owner.timeline.SetTrackMuted(track, value);
        }
    }

    private sealed class PositionControls
    {
        public VideoFrameSize frame;
        public CuePanelBuilder editor;

        internal void SetX(double value)
        {
            // Slider 0 to 100 maps to an offset from the frame centre: 50 is centre, 0 and 100 are
            // half a frame to either side. At width 1920, a value of 75 gives X = 480.
            editor.ModifyAppearance(appearance => appearance with { X = (value - 50d) * frame.Width / 100d });
        }

        internal void SetY(double value)
        {
            // Same mapping as X, using frame height. At height 1080, a value of 25 gives Y = -270.
            editor.ModifyAppearance(appearance => appearance with { Y = (value - 50d) * frame.Height / 100d });
        }
    }

    private sealed class RenameTrackDialog
    {
        public TextBox input;
        public MainWindow window;
        public TimelineTrack track;
        public StudioDialog dialog;
        public Button save;

        internal void Commit()
        {
            // Blank or whitespace names are ignored, so the dialog stays open; this matches the
            // Save button being disabled.
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                return;
            }
            window.timeline.RenameTrack(track, input.Text);
            dialog.DialogResult = true;
        }

        internal void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            save.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        }

        internal void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the rename even though no default button is shown; Handled stops the
            // key from reaching other handlers.
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            input.Focus();
            input.SelectAll();
        }
    }

    private sealed class PasteModeDialog
    {
        public StudioDialog dialog;
        public PasteMode? selectedMode;

        internal void AddChoice(PasteMode choice, string label, string help, bool enabled)
        {
            dialog.Button(label, () =>
            {
                // The choice is kept before DialogResult closes the dialog, so the caller can read
                // it once ShowDialog returns; after Cancel it stays null.
                selectedMode = choice;
                dialog.DialogResult = true;
            }, help, enabled);
        }

        internal void Cancel()
        {
            dialog.Close();
        }
    }

    private sealed class MediaItemMatch
    {
        public MediaAsset asset;

        internal bool Matches(MediaItem item)
        {
            // File paths are compared without regard to case.
            return item.FilePath.Equals(asset.FilePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TimelineContextMenu
    {
        public ContextMenu menu;
        public MainWindow window;
        public TimelineClip clip;
        public TimelineTrack[] audioTracks;
        public TimelineClip[] subtitleSelection;
        public TimelineTrack subtitleTrack;
        public TimelineTrack fxParent;
        public TimelineTrack parent;
        public MediaAsset sound;
        public LibrarySoundReference librarySound;

        internal void AddItem(string de, string en, Action action, bool enabled = true, string? command = null)
        {
            var item = new MenuItem
            {
                Header = UiStrings.T(de, en),
                ToolTip = UiStrings.T(de, en),
                IsEnabled = enabled,
                InputGestureText = command == null ? "" : StudioShortcuts.Gesture(command)
            };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        internal void RenameSelectedTrack()
        {
            window.RenameTrack(window.Timeline.TrackSelection.First());
        }

        internal void ChooseVolume()
        {
            window.ChooseTrackVolume(audioTracks);
        }

        internal bool IsSubtitleCue(TimelineClip candidate)
        {
            // A subtitle cue must carry a cue, sit on a row that exists (RowOf returns a negative
            // number for no row) and that row must be a subtitle track.
            return candidate.Cue is not null && window.timeline.RowOf(candidate) >= 0
                   && window.timeline.Tracks[window.timeline.RowOf(candidate)].Kind == TrackKind.Subtitle;
        }

        internal void ConvertSubtitlesToText()
        {
            // Ignored while the window is busy, so the timeline is not changed during an ongoing
            // operation.
            if (window.IsBusy)
            {
                return;
            }
            window.Preview.Pause();
            var converted = window.timeline.ConvertSubtitlesToText(subtitleSelection);
            // Each generated source is added to the media list once, matched by file path, so
            // converting many cues does not list the same file twice.
            foreach (var source in converted.Select(c => c.Source).DistinctBy(s => s.FilePath))
            {
                if (!window.MediaItems.Any(m => m.FilePath == source.FilePath))
                {
                    window.MediaItems.Add(new MediaItem(source));
                }
            }
            // The library is created on demand, with no inspector paths, so the new sources can be
            // seeded even when no library existed yet.
            window.library ??= new MediaLibrary(new MediaInspector((string?)null, null));
            window.library.Seed(converted.Select(c => c.Source));
            window.Timeline.SelectClips(converted);
            window.Notify("Counts");
            window.Status = UiStrings.T($"{converted.Length} Untertitel-Cue(s) in Text umgewandelt. Zeiten, Gestaltung und Karaoke bleiben erhalten und werden ins Video gerendert. Rückgängig ist möglich.",
                                        $"Converted {converted.Length} subtitle cue(s) to text. Timing, styling and karaoke are preserved and rendered into the video. You can undo this change.");
        }

        internal void ChooseVttProfile()
        {
            window.ChooseVttProfile(subtitleTrack);
        }

        internal void ShowProperties()
        {
            window.ShowCueProperties(clip);
        }

        internal void ChoosePlaybackRate()
        {
            window.ChoosePlaybackRate(clip);
        }

        internal bool IsEffectParent(TimelineTrack track)
        {
            // An effect track is tied to its parent only when ParentId is set; a track without a
            // parent matches nothing.
            return fxParent.ParentId is Guid parentId && track.Id == parentId;
        }

        internal void AddEffectTrack()
        {
            window.timeline.AddEffectTrack(parent);
        }

        internal void EditText()
        {
            window.EditText(clip);
        }

        internal async void DownloadSound()
        {
            await window.DownloadCueSoundAsync(sound);
        }

        internal async void DownloadTemplateSounds()
        {
            await window.DownloadTemplateSoundsAsync();
        }

        internal void OpenLicense()
        {
            window.OpenLink(librarySound.Asset.LicenseUrl);
        }

        internal async void Relink()
        {
            await window.RelinkAsync(clip.Source);
        }
    }

    private sealed class MediaLinkToggle
    {
        public bool linked;
        public bool capture;
        public TimelineClip partner;
        public TimelineContextMenu context;

        internal void Toggle()
        {
            // SetMediaLinked returns false when no partner was found; the messages use the old
            // linked value, so they describe the reverse of the state before the toggle.
            var changed = context.window.timeline.SetMediaLinked(context.clip, !linked);
            context.window.Status = changed
                ? capture
                    ? UiStrings.T(linked ? "Aufnahmespuren gelöst." : "Zusammengehörige Aufnahmespuren verankert.",
                                  linked ? "Recording tracks unlinked." : "Matching recording tracks linked.")
                    : UiStrings.T(linked ? $"{context.clip.Name}: Video und Ton gelöst." : $"{context.clip.Name}: mit {partner?.Name} verankert.",
                                  linked ? $"{context.clip.Name}: video and audio unlinked." : $"{context.clip.Name}: linked with {partner?.Name}.")
                : UiStrings.T("Kein zeitlich passender Partner-Cue gefunden.", "No time-aligned partner cue found.");
        }
    }

    private sealed class AudioTrackMute
    {
        public bool mute;
        public TimelineContextMenu context;

        internal void Apply()
        {
            foreach (var track in context.audioTracks)
            {
                context.window.timeline.SetTrackMuted(track, mute);
            }
        }
    }

#if LEGACY_ASSET_BROWSER // Repeats InitializeAssetBrowser for the older asset browser in MainWindow.AudioExport.cs.
    private sealed partial class AssetPageTabs
    {
        public MainWindow window;
        public WrapPanel tabs;
        public UIElement original;
        public Point? mediaDown;

        internal void AddTab(string de, string en, Action open)
        {
            var action = new AssetTabAction { scope = this, open = open };
            var button = new Button
            {
                Content = UiStrings.T(de, en),
                Padding = new Thickness(7d, 5d, 7d, 5d),
                MinHeight = 28d,
                Margin = new Thickness(1d),
                FontSize = 11d
            };
            button.Click += action.OnClick;
            tabs.Children.Add(button);
        }

        internal void RestoreOriginal()
        {
            window.assetPage.Content = original;
        }

        internal void ShowRemoteImages()
        {
            window.ShowRemoteAssets(false);
        }

        internal void ShowRemoteVideos()
        {
            window.ShowRemoteAssets(true);
        }

        internal void ShowRemoteSoundEffects()
        {
            window.ShowRemoteAssets(CatalogKind.Sounds);
        }

        internal void ShowRemoteMusic()
        {
            window.ShowRemoteAssets(CatalogKind.Sounds);
        }

        internal void OnMediaMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a button does not start a possible media drag; any other press keeps its
            // position in the media list and clears the timeline selection.
            mediaDown = !TimelineViewIsButton(e.OriginalSource as DependencyObject)
                ? e.GetPosition(window.MediaList)
                : null;
            if (mediaDown.HasValue)
            {
                window.Timeline.SelectClips([]);
            }
        }
    }
#endif
}
