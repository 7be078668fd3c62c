/*
 * Event handlers and small helpers for the main window: timeline add, zoom, layout reset, the
 * import-error banner, the accent theme submenu, number and duration formatting, showing live
 * capture frames, the preview-preparation overlay, and the window's load and close lifecycle.
 * Handlers that change state without raising change events themselves call Notify afterwards, so
 * bindings re-read the affected properties. Window_Loaded runs startup in a fixed order: welcome
 * screen, workspace, size clamp, recovery, startup project, then the update check.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DalraTra.Core;
using System.Globalization;

namespace DalraTra.App;

public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns early when nothing is selected or the window is busy. A MediaImportException is
    /// shown in the status line instead of propagating.
    /// </summary>
    private void AddSelected_Click(object sender, RoutedEventArgs e) { if (SelectedItem is null || IsBusy) return; try { timeline.AddOnOwnTrack(SelectedItem.Source); Status = UiStrings.T("Datei erneut auf eigener Spur angelegt.", "File added again on its own track."); } catch (MediaImportException ex) { Status = UiStrings.Error(ex.Message); } }

    private void ImportDetails_Click(object sender, RoutedEventArgs e)
    {
        // Lists at most 12 failures, each as the file name followed by its error on the next line.
        var details = importFailures.Take(12).Select(f => f.FileName + "\n" + UiStrings.Error(f.Reason));
        var text = string.Join("\n\n", details);
        // With 15 failures, 12 are listed and the text ends with "… and 3 more files."
        if (importFailures.Count > 12) text += UiStrings.T($"\n\n… und {importFailures.Count - 12} weitere Dateien.", $"\n\n… and {importFailures.Count - 12} more files.");
        StudioDialog.Info(this, UiStrings.T("Import nicht vollständig möglich", "Import could not be completed"), text);
    }

    private void DismissImportErrors_Click(object sender, RoutedEventArgs e)
    {
        importFailures.Clear();
        // Clearing the list raises no change event, so the two properties derived from it are
        // notified explicitly.
        Notify(nameof(HasFailures)); Notify(nameof(FailureSummary));
    }

    /// <summary>
    /// 0.8 and 1.25 are reciprocals, so one zoom out undoes one zoom in (0.8 × 1.25 = 1).
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Timeline.Zoom(.8);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Timeline.Zoom(1.25);
    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        ResetWorkspace();
        // The side columns get fixed widths of 240 and 260, the preview takes the remaining star
        // space, and the timeline row gets 252.
        LibraryColumn.Width = new GridLength(240); PreviewColumn.Width = new GridLength(1, GridUnitType.Star); InspectorColumn.Width = new GridLength(260);
        WorkspaceRow.Height = new GridLength(1, GridUnitType.Star); TimelineRow.Height = new GridLength(252);
    }
    /// <summary>
    /// With CallerMemberName, a call with no argument from a property setter passes that property's
    /// name.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    private void AddThemeMenu(ContextMenu menu)
    {
        var themes = new MenuItem { Header = "Themes", ToolTip = UiStrings.T("Akzentfarbe für das Studio wählen", "Choose the studio accent color") };
        foreach (var preset in StudioAccent.Presets)
        {
            var item = new MenuItem
            {
                Header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children =
                {
                    new Ellipse { Width = 13, Height = 13, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(preset.Color)), Margin = new Thickness(0, 0, 9, 0) },
                    new TextBlock { Text = UiStrings.T(preset.German, preset.English) }
                } },
                IsCheckable = true,
                IsChecked = StudioAccent.Current == preset.Id
            };
            // Each foreach iteration has its own preset variable, so each item applies its own
            // accent. The choice is stored through a record with-copy and saved. The timeline
            // labels and preview are then refreshed so elements already drawn pick up the new
            // accent.
            item.Click += (_, _) =>
            {
                StudioAccent.Apply(preset.Id);
                preferences = preferences with { Accent = preset.Id };
                SavePreferences();
                Timeline.RefreshLabels();
                Preview.RefreshAccent();
            };
            themes.Items.Add(item);
        }
        menu.Items.Add(themes);
    }

    /// <summary>
    /// Arms are checked in order. Any kind not listed falls through to the transform/transition
    /// label.
    /// </summary>
    internal static string EffectCategory(EffectKind effect) => effect switch
    {
        EffectKind.ZoomIn or EffectKind.ZoomOut or EffectKind.FlipHorizontal => UiStrings.T("Basis / Bild", "Basic / image"),
        EffectKind.Opacity or EffectKind.Brightness or EffectKind.Temperature or EffectKind.HueShift or EffectKind.Duotone => UiStrings.T("Farbe / Look", "Colour / look"),
        EffectKind.Blur or EffectKind.DirectionalBlur or EffectKind.Sharpen => UiStrings.T("Unschärfe", "Blur"),
        EffectKind.Twirl or EffectKind.Ripple or EffectKind.Distortion or EffectKind.Pinch => UiStrings.T("Verzerrung", "Distortion"),
        EffectKind.Pixelate or EffectKind.Noise or EffectKind.Scanlines or EffectKind.Vignette or EffectKind.Vhs or EffectKind.ChromaticAberration or EffectKind.Glitch =>
            UiStrings.T("Digital / Retro", "Digital / retro"),
        EffectKind.Strobe => UiStrings.T("Blitz / Rhythmus", "Flash / rhythm"),
        EffectKind.Pan or EffectKind.PunchZoom or EffectKind.Rotate or EffectKind.FlipVertical => UiStrings.T("Basis / Bild", "Basic / image"),
        EffectKind.Tint or EffectKind.Contrast or EffectKind.Saturation or EffectKind.Grayscale => UiStrings.T("Farbe / Look", "Colour / look"),
        EffectKind.Bulge or EffectKind.LensDistortion or EffectKind.MotionBlur or EffectKind.RadialBlur => "Blur / Distortion",
        EffectKind.FlashWhite or EffectKind.Pulse or EffectKind.Shake => UiStrings.T("Blitz / Rhythmus", "Flash / rhythm"),
        _ => UiStrings.T("Transformation / Übergang", "Transform / transition")
    };

    private async Task ShowCaptureFrameAsync(
        CaptureSlot slot,
        LiveCaptureTake take,
        byte[] bytes)
    {
        // Decoding runs on the thread pool. OnLoad reads the whole stream during EndInit, so the
        // stream can be disposed when the lambda returns. Freeze lets the bitmap be used on the UI
        // thread.
        var image = await Task.Run(() =>
        {
            using var stream = new MemoryStream(bytes);
            var loaded = new System.Windows.Media.Imaging.BitmapImage();
            loaded.BeginInit();
            loaded.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            loaded.StreamSource = stream;
            loaded.EndInit();
            loaded.Freeze();
            return loaded;
        });
        // After the await the slot may have moved on. The frame is shown only if this same take
        // and byte array are still current (reference equality, not content), the slot is live and
        // live preview is on. Otherwise the stale frame is dropped.
        if (
            LivePreviewEnabled &&
            ReferenceEquals(slot.Take, take) &&
            ReferenceEquals(slot.DisplayedFrame, bytes) &&
            slot.State == CaptureInputState.Live)
        {
            Preview.SetCaptureFrame(
                slot.Track.Id,
                image,
                slot.Input.Kind == CaptureInputKind.Window);
        }
    }

    /// <summary>
    /// Busy means the retiring-capture set has no room for this slot's track id.
    /// </summary>
    private bool CaptureFinalizerBusy((CaptureSlot Slot, CaptureWindow Window) state) =>
        !retiringCaptures.HasCapacity(state.Slot.Track.Id);

    /// <summary>
    /// A nine-character colour such as "#FF112233" loses the two characters after '#' and becomes
    /// "#112233". Other lengths are returned unchanged.
    /// </summary>
    internal static string WithoutAlpha(string color) =>
        color.Length == 9 ? "#" + color[3..] : color;

    /// <summary>
    /// Commas become dots, so "1,5" parses as 1.5 under the invariant culture. Infinity and NaN are
    /// rejected.
    /// </summary>
    internal static bool TryParseNumber(TextBox box, out double value) =>
        double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
        double.IsFinite(value);


    /// <summary>
    /// Seconds are rounded up and clamped to a non-negative value. Hours do not wrap at 24, so
    /// 90061.2 becomes 90062 s, shown as "25:01:02". A negative input shows "00:00:00".
    /// </summary>
    internal static string FormatDuration(double seconds) =>
        TimeSpan.FromSeconds(Math.Clamp(
            Math.Ceiling(seconds),
            0,
            TimeSpan.MaxValue.TotalSeconds - 1)) is { } duration
            ? $"{(long)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}"
            : "";


    /// <summary>
    /// Any encoder value not listed gets the AV1 description.
    /// </summary>
    internal static string EncoderDescription(VideoEncoder value) => value switch
    {
        VideoEncoder.H264 => UiStrings.T("H.264 · CPU · breite Player-Unterstützung", "H.264 · CPU · broad player support"),
        VideoEncoder.H265 => UiStrings.T("H.265 / HEVC · CPU", "H.265 / HEVC · CPU"),
        VideoEncoder.H264Nvidia => "H.264 · NVIDIA (h264_nvenc)",
        VideoEncoder.H265Nvidia => "H.265 / HEVC · NVIDIA (hevc_nvenc)",
        _ => "AV1 · NVIDIA (av1_nvenc)"
    };

    /// <summary>
    /// Wrapping the text in a centred TextBlock lets long labels break across lines inside the
    /// button.
    /// </summary>
    internal static void SetWrappedContent(Button button, string text) =>
        button.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };

    private void SyncPreviewOverlaySelection()
    {
        // The overlay selection is left alone while the preview is being edited. A selected
        // capture layout takes precedence over the first selected timeline item.
        if (Preview.IsEditing) return;
        Preview.SelectOverlay(SelectedCaptureLayout() ?? Timeline.Selection.FirstOrDefault());
    }
    private void SelectClipOrLayout(TimelineClip clip)
    {
        // A clip that belongs to a capture layout selects its layout track instead of the clip.
        if (timeline.CaptureLayoutTrack(clip) is { } track)
            Timeline.SelectTracks([track]);
        else Timeline.SelectClips([clip]);
    }
    private void OpenClipEditor(TimelineClip clip)
    {
        // Clips with a cue open the text editor; all others open the cue properties.
        if (clip.Cue is not null)
            EditText(clip); else ShowCueProperties(clip);
    }
    private void SeekPreview(double time) => Preview.Seek(time);
    private void ChooseVolumeForTrack(TimelineTrack track) => ChooseTrackVolume([track]);
    private void ShowTimelineStatus(string message) => Status = message;

    private void ShowPreviewPreparationBackend(PreviewPreparationBackend? backend)
    {
        PreviewPreparationBackendText.Text = backend?.Text ?? "";
        // A null backend hides the label. Its colour is set only when a backend exists.
        PreviewPreparationBackendText.Visibility = backend is null
            ? Visibility.Collapsed : Visibility.Visible;
        if (backend is not null) PreviewPreparationBackendText.Foreground = backend.Color;
    }

    private void ShowPreviewPreparation(string? message, double? fraction)
    {
        // Hiding the preparation overlay also hides the backend label. A null fraction makes the
        // bar indeterminate with no percent text. For example, 0.426 gives a bar value of 42.6 and
        // the text "43 %".
        if (message is null) PreviewPreparationBackendText.Visibility = Visibility.Collapsed;
        PreviewPreparation.Visibility = message is null
            ? Visibility.Collapsed : Visibility.Visible;
        PreviewPreparationText.Text = message ?? "";
        PreviewPreparationBar.IsIndeterminate = fraction is null;
        PreviewPreparationBar.Value = (fraction ?? 0) * 100;
        PreviewPreparationPercent.Text = fraction is null ? "" : (fraction.Value * 100).ToString("0") + " %";
        // The cancel button appears only while the preview reports a clip id being prepared.
        CancelPreviewPreparationButton.Visibility = Preview.PreparingClipId is null
            ? Visibility.Collapsed : Visibility.Visible;
        // The resources are looked up on every call, so the button reflects whatever resource
        // values are current.
        CancelPreviewPreparationButton.Content = FindResource("UiCancelPreviewPreparation");
        CancelPreviewPreparationButton.ToolTip = FindResource("UiCancelPreviewPreparationHint");
    }
    private void Timeline_Changed(object? sender, EventArgs e)
    {
        // Any timeline change refreshes the play time and frame navigation, notifies the derived
        // labels and history, and refreshes the cue inspector.
        UpdatePlayTime(Preview.Position); RefreshFrameNavigation();
        Notify(nameof(Counts)); Notify(nameof(ProjectFormatLabel)); Notify(nameof(ProjectResolutionLabel)); NotifyHistory(); RefreshCueInspector();
    }
    /// <summary>
    /// Matches by file path. If no item matches, the selection is cleared to null.
    /// </summary>
    private void SelectMediaAsset(MediaAsset asset) => SelectedItem = MediaItems.FirstOrDefault(m => m.Source.FilePath == asset.FilePath);
    private void ShowPreviewStatus(string message) => Status = message;
    private void Window_Closed(object? sender, EventArgs e)
    {
        // Cancels pending update and import work, disposes the preview and closes the shortcut
        // window, if one is open.
        updateLifetime.Cancel();
        importCancellation?.Cancel(); Preview.Dispose(); shortcutWindow?.Close();
    }
    private async void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        // If the welcome step returns false, allowClose is set before closing and the rest of
        // startup is skipped.
        if (!ShowWelcome()) { allowClose = true; Close(); return; }
        ApplyWorkspace();
        // The window is shrunk if needed so it fits the available work area.
        var available = DialogWorkArea.AvailableSize(this, this);
        Width = Math.Min(Width, available.Width);
        Height = Math.Min(Height, available.Height);
        // Recovery finishes before any startup project loads. That project loads only when the
        // window is not busy and the unsaved-changes prompt is confirmed.
        await StartRecoveryAsync();
        if (Program.StartupProjectPath is { } startup && !IsBusy && await ConfirmUnsavedAsync())
            await LoadProjectPathAsync(startup);
        // The update check runs only if the window is still visible after the earlier steps.
        if (IsVisible && preferences.CheckUpdatesOnStartup)
            await CheckUpdatesAsync(false);
    }

}
