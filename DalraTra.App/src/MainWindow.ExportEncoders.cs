/*
 * Holds nested helpers for MainWindow: the export dialog's encoder probing and selection, the
 * project colour-mode and aspect-ratio menu items, the keyboard shortcut editor, and the command
 * row of the personal history page. When the dialog loads, OnLoaded probes every encoder through
 * ExportEncoding.ProbeAsync, first as SDR at 8 bits and then as HDR at each value in depths, and
 * stores the results in availability keyed by (encoder, bits). It then sets encodersReady, and
 * from then on RefreshEncoderChoices rebuilds each codec item from that table whenever colour,
 * depth or AI settings change. In the shortcut editor, clicking a key button sets recording, the
 * next key press is stored through Apply, and Apply saves the keymap or rolls back the overrides
 * if saving fails.
 */
using Microsoft.Win32;
using DalraTra.Core;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private sealed partial class ExportOptionsDialog
    {
        /// <summary>
        /// Called from the colour and depth handlers, from RefreshAiOptions and at the end of
        /// OnLoaded. Until encodersReady is set, it only updates visibility and the hint text.
        /// </summary>
        internal void RefreshEncoderChoices()
        {
            depthLabel.Visibility = depth.Visibility = IsHdr() ? Visibility.Visible : Visibility.Collapsed;
            whiteLabel.Visibility = referenceWhite.Visibility = whiteHint.Visibility = IsHdr() ? Visibility.Visible : Visibility.Collapsed;
            // The depth picker stays locked while probing runs and whenever AI is on, because
            // RefreshAiOptions pins the depth to 10.
            depth.IsEnabled = encodersReady && IsHdr() && !UsesAi();
            colourHint.Text = IsHdr()
                ? UiStrings.T("HDR10: 10 Bit, PQ/ST 2084 und BT.2020. Auch reine SDR-Projekte sind möglich. SDR-Bilder, Videos, Texte und Grafiken verwenden das SDR-Referenzweiß; eigene Lichtwerte haben Vorrang. 12 Bit wird nur für geeignete Projekte und nach erfolgreicher HEVC-CPU-Prüfung angeboten; NVIDIA verwendet 10 Bit. Kein Dolby Vision. HDR-Farbgestaltung bitte im HDR-Player prüfen.", "HDR10: 10 bits, PQ/ST 2084 and BT.2020. SDR-only projects are supported. SDR images, video, text and graphics use the SDR reference white; custom light levels take precedence. 12 bits is offered only for eligible projects after a successful HEVC CPU check; NVIDIA uses 10 bits. No Dolby Vision. Check HDR colour styling in an HDR player.")
                : UiStrings.T(
                    hasHdr ? "HDR-Quellen werden für SDR mit Tone Mapping umgerechnet." : "SDR-Ausgabe in BT.709. HDR kann unabhängig von den Quelldateien oben ausgewählt werden.",
                    hasHdr ? "HDR sources are tone mapped for SDR output." : "SDR output in BT.709. HDR can be selected above regardless of the source files.");
            // Before probing finishes, availability is incomplete, so the item states written by
            // OnLoaded's first pass are left as they are.
            if (!encodersReady)
            {
                return;
            }

            // The depth to check is forced to 10 when UsesAi() holds, comes from SelectedDepth() when IsHdr()
            // holds, and is 8 otherwise.
            int bits = UsesAi() ? 10 : IsHdr() ? SelectedDepth() : 8;
            foreach ((VideoEncoder encoder, ComboBoxItem item) in choices)
            {
                // A pair that was never probed gives null and counts as unavailable. For example,
                // an encoder for which ExportColor.SupportsDepth(encoder, 12) is false has no
                // 12-bit entry, so it is disabled and shows the generic tooltip.
                EncoderAvailability? found = availability.GetValueOrDefault((encoder, bits));
                bool enabled = found?.Available ?? false;
                // With AI on, only the two NVIDIA encoders can stay enabled, and both also require
                // the H265Nvidia probe at this depth to have passed. Av1Nvidia is therefore
                // disabled whenever H265Nvidia failed, even if its own probe passed.
                if (enabled && UsesAi())
                {
                    enabled = encoder is VideoEncoder.H265Nvidia or VideoEncoder.Av1Nvidia
                        && (availability.GetValueOrDefault((VideoEncoder.H265Nvidia, bits))?.Available ?? false);
                }

                item.IsEnabled = enabled;
                item.Content = EncoderDescription(encoder) + (item.IsEnabled ? "" : UiStrings.T(" · nicht verfügbar", " · unavailable"));
                item.ToolTip = !item.IsEnabled
                    ? found?.Detail ?? UiStrings.T("Diese Kombination aus Encoder und Farbtiefe wird nicht unterstützt.", "This encoder and bit-depth combination is not supported.")
                    : UiStrings.T("Encoder und Farbtiefe erfolgreich geprüft.", "Encoder and bit depth checked successfully.");
            }

            // When the current choice has just become unavailable, the first enabled encoder in
            // this preference order is selected. If none of them is enabled, the selection becomes
            // null, and the next line then disables the next button.
            if (codec.SelectedItem is not ComboBoxItem selected || !selected.IsEnabled)
            {
                codec.SelectedItem = new[] { VideoEncoder.H265Nvidia, VideoEncoder.Av1Nvidia, VideoEncoder.H265, VideoEncoder.H264Nvidia, VideoEncoder.H264 }
                    .Select(ChoiceFor)
                    .FirstOrDefault(item => item.IsEnabled);
            }

            next.IsEnabled = codec.SelectedItem is ComboBoxItem current && current.IsEnabled;
            UpdateQuality();
        }

        internal ComboBoxItem ChoiceFor(VideoEncoder encoder) => choices[encoder];

        internal void OnColourChanged(object sender, SelectionChangedEventArgs e) => RefreshEncoderChoices();

        internal void OnDepthChanged(object sender, SelectionChangedEventArgs e) => RefreshEncoderChoices();

        /// <summary>
        /// Setting ai.IsChecked to false raises Unchecked, which calls OnAiUnchecked and so this
        /// method again. The updatingAi flag makes that nested call return at once.
        /// </summary>
        internal void RefreshAiOptions()
        {
            if (updatingAi)
            {
                return;
            }

            updatingAi = true;
            try
            {
                // Spotify Canvas output turns AI off and locks its checkbox.
                ai.IsEnabled = !IsSpotifyCanvas();
                if (IsSpotifyCanvas())
                {
                    ai.IsChecked = false;
                }

                // AI forces the resolution at index 1 and a depth of 10, and the resolution picker
                // stays disabled while AI is on.
                if (UsesAi())
                {
                    resolution.SelectedIndex = 1;
                    depth.SelectedItem = 10;
                }

                resolution.IsEnabled = !UsesAi();
                aiSettings.Visibility = UsesAi() ? Visibility.Visible : Visibility.Collapsed;
                RefreshEncoderChoices();
                UpdateResolutionHints();
                UpdateEstimate();
            }
            finally
            {
                // The flag is cleared in finally, so an exception cannot leave later AI refreshes
                // permanently blocked.
                updatingAi = false;
            }
        }

        internal void OnAiChecked(object sender, RoutedEventArgs e) => RefreshAiOptions();

        internal void OnAiUnchecked(object sender, RoutedEventArgs e) => RefreshAiOptions();

        internal void OnAiSourceChanged(object sender, SelectionChangedEventArgs e) => RefreshAiOptions();

        /// <summary>
        /// Closing the window cancels the dialog's source. OnLoaded catches the resulting
        /// OperationCanceledException and returns without updating any controls.
        /// </summary>
        internal void OnClosed(object? sender, EventArgs e) => cancel.Cancel();

        /// <summary>
        /// This is async void, so any exception other than the two caught below reaches the
        /// dispatcher rather than a caller.
        /// </summary>
        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string executable = MediaTools.Find("ffmpeg", null);
                foreach (VideoEncoder encoder in Enum.GetValues<VideoEncoder>())
                {
                    // The first pass stores each result under depth 8. These entries are what
                    // RefreshEncoderChoices reads when neither IsHdr() nor UsesAi() holds.
                    EncoderAvailability result = await ExportEncoding.ProbeAsync(executable, encoder, token, false, 8);
                    availability[(encoder, 8)] = result;
                    // Checked after each probe, so the dialog's controls are no longer touched
                    // once a cancellation has arrived during the await.
                    token.ThrowIfCancellationRequested();
                    ComboBoxItem item = choices[encoder];
                    item.IsEnabled = result.Available;
                    item.Content = EncoderDescription(encoder) + (result.Available ? "" : UiStrings.T(" · nicht verfügbar", " · unavailable"));
                    item.ToolTip = result.Available
                        ? UiStrings.T("Encoderprüfung erfolgreich.", "Encoder check passed.")
                        : UiStrings.T("FFmpeg, Grafikkarte oder Treiber unterstützen diesen Encoder aktuell nicht.\n", "FFmpeg, the graphics card or its driver currently cannot use this encoder.\n") + result.Detail;
                    // The first encoder that passes becomes the default selection if nothing was
                    // selected before.
                    if (codec.SelectedIndex < 0 && result.Available)
                    {
                        codec.SelectedItem = item;
                    }
                }

                // The second pass probes in HDR mode, only for encoder and depth pairs that
                // ExportColor.SupportsDepth accepts. The status text names the depth being
                // checked.
                foreach (int bits in depths)
                {
                    foreach (VideoEncoder encoder in Enum.GetValues<VideoEncoder>().Where(item => ExportColor.SupportsDepth(item, bits)))
                    {
                        detection.Text = UiStrings.T($"HDR-Encoder mit {bits} Bit werden geprüft …", $"Checking {bits}-bit HDR encoders …");
                        availability[(encoder, bits)] = await ExportEncoding.ProbeAsync(executable, encoder, token, true, bits);
                        token.ThrowIfCancellationRequested();
                    }
                }

                // The saved encoder is restored only if it passed the 8-bit probe, because item
                // enabled states still come from the first pass at this point.
                if (choices[saved.Encoder].IsEnabled)
                {
                    codec.SelectedItem = choices[saved.Encoder];
                }

                quality.SelectedIndex = window.preferences.QualityPreset;
                UpdateQuality();
                // Written after UpdateQuality, so the box ends up showing the saved number,
                // formatted in the invariant culture.
                qualityValue.Text = saved.Quality.ToString(CultureInfo.InvariantCulture);
                UpdateEstimate();
                // Must be set before the next call, otherwise RefreshEncoderChoices stops early
                // and never applies the depth-specific results.
                encodersReady = true;
                RefreshEncoderChoices();
                codec.IsEnabled = rate.IsEnabled = quality.IsEnabled = qualityValue.IsEnabled = speed.IsEnabled = true;
                // This replaces the state RefreshEncoderChoices gave the next button: it is
                // enabled if any encoder item at all is enabled, and the status message below
                // follows the same result.
                next.IsEnabled = choices.Values.Any(item => item.IsEnabled);
                UpdateSubtitleControls();
                detection.Text = next.IsEnabled
                    ? UiStrings.T("Prüfung abgeschlossen. Nicht verfügbare Optionen sind ausgegraut.", "Check complete. Unavailable options are disabled.")
                    : UiStrings.T("Kein verwendbarer Encoder gefunden. Details stehen im Hinweis der jeweiligen Option.", "No usable encoder found. See each option's tooltip for details.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException ex)
            {
                // An I/O failure during probing is shown in the status text, and the codec, rate
                // and quality controls stay disabled.
                detection.Text = UiStrings.Error(ex.Message);
            }
        }
    }

    /// <summary>
    /// Builds checkable menu items for the project's colour mode and aspect ratio. Each item is
    /// given its own choice object, whose OnClick applies the value it captured to owner.timeline.
    /// </summary>
    private sealed class ProjectFormatMenu
    {
        public MainWindow owner;
        public ContextMenu menu;

        internal void OnEditReferenceWhite(object sender, RoutedEventArgs e) => owner.EditReferenceWhite();

        internal void AddColourMode(ExportColorMode? mode, string de, string en)
        {
            // Each item gets its own choice instance, so its Click handler carries the mode it was
            // built for.
            ColourModeChoice choice = new() { menu = this, mode = mode };
            MenuItem item = new()
            {
                Header = UiStrings.T(de, en),
                IsCheckable = true,
                IsChecked = owner.timeline.ColorMode == choice.mode
            };
            item.Click += choice.OnClick;
            menu.Items.Add(item);
        }

        internal void AddAspectRatio(VideoAspectRatio ratio, string de, string en)
        {
            AspectRatioChoice choice = new() { menu = this, ratio = ratio };
            MenuItem item = new()
            {
                Header = UiStrings.T(de, en),
                IsCheckable = true,
                IsChecked = owner.timeline.AspectRatio == choice.ratio
            };
            item.Click += choice.OnClick;
            menu.Items.Add(item);
        }
    }

    private sealed class ColourModeChoice
    {
        public ExportColorMode? mode;
        public ProjectFormatMenu menu;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Passes the captured mode, which may be null, straight to the timeline and then
            // reports the change in the status bar.
            menu.owner.timeline.SetColorMode(mode);
            menu.owner.Status = UiStrings.T("Projektfarbausgabe geändert. Die Arbeitsvorschau bleibt SDR; HDR-Lichthelligkeit ist an Texten und Grafiken einstellbar.", "Project colour output changed. Editing preview stays SDR; HDR light brightness can be adjusted on text and graphics.");
        }
    }

    private sealed class AspectRatioChoice
    {
        public VideoAspectRatio ratio;
        public ProjectFormatMenu menu;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Applies the captured ratio to the timeline; the status text says export follows the
            // canvas.
            menu.owner.timeline.SetAspectRatio(ratio);
            menu.owner.Status = UiStrings.T("Projektformat geändert. Der Export übernimmt die Arbeitsfläche.", "Project format changed. Export follows the canvas.");
        }
    }

    /// <summary>
    /// Non-null recording holds the command whose next key press will be captured. StopRecording
    /// clears it and turns SuppressEscape back off.
    /// </summary>
    private sealed class ShortcutEditor
    {
        public string? recording;
        public StudioDialog dialog;
        public StackPanel rows;
        public TextBox search;
        public MainWindow owner;

        internal void StopRecording()
        {
            recording = null;
            dialog.SuppressEscape = false;
        }

        /// <summary>
        /// Discards and recreates every row for the shortcuts that match the search. The reset and
        /// key buttons are docked to the right and added first, so the label added last fills the
        /// remaining width.
        /// </summary>
        internal void Rebuild()
        {
            rows.Children.Clear();
            foreach (StudioShortcut shortcut in StudioShortcuts.All.Where(Matches))
            {
                ShortcutRow row = new() { editor = this, shortcut = shortcut };
                ShortcutKeyButton keyButton = new() { row = row };
                DockPanel line = new() { Margin = new Thickness(0, 4, 0, 4) };
                rows.Children.Add(line);
                Button reset = new()
                {
                    Content = "↺",
                    ToolTip = UiStrings.T("Standard wiederherstellen", "Restore default"),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                DockPanel.SetDock(reset, Dock.Right);
                line.Children.Add(reset);
                // A null or empty gesture is shown as unassigned.
                string gesture = StudioShortcuts.Gesture(row.shortcut.Command);
                keyButton.key = new Button
                {
                    Content = gesture is { Length: > 0 } ? gesture : UiStrings.T("Nicht belegt", "Unassigned"),
                    Width = 155,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                DockPanel.SetDock(keyButton.key, Dock.Right);
                line.Children.Add(keyButton.key);
                line.Children.Add(new TextBlock
                {
                    Text = UiStrings.T(row.shortcut.German, row.shortcut.English),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                });
                reset.Click += row.OnResetClick;
                keyButton.key.Click += keyButton.OnKeyClick;
            }
        }

        /// <summary>
        /// A shortcut is shown if the search text matches its gesture, its label in the current
        /// language, or its keymap id.
        /// </summary>
        internal bool Matches(StudioShortcut shortcut) =>
            ShortcutHelp.Matches(search.Text, StudioShortcuts.Gesture(shortcut.Command), UiStrings.T(shortcut.German, shortcut.English), StudioKeymap.Ids[shortcut.Command]);

        /// <summary>
        /// Copies the overrides before running change. If the change or the save to KeymapPath
        /// throws one of the listed exceptions, the copy is restored, the rows are rebuilt and the
        /// message is shown. Any other exception propagates.
        /// </summary>
        internal void Apply(Action change)
        {
            Dictionary<string, string> previous = new(StudioShortcuts.Keymap.Overrides);
            try
            {
                change();
                StudioShortcuts.Keymap.Save(KeymapPath);
                owner.UpdateShortcutHints();
                StopRecording();
                Rebuild();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                StudioShortcuts.Keymap.RestoreOverrides(previous);
                StopRecording();
                Rebuild();
                StudioDialog.Info(dialog, "Video Studio", ex.Message);
            }
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses pass through untouched unless a recording is active.
            if (recording is not string command)
            {
                return;
            }

            // Every key is consumed while recording. If ShortcutInput yields an empty string,
            // recording stays active and waits for the next key.
            e.Handled = true;
            string value = ShortcutInput.Of(e);
            if (value.Length == 0)
            {
                return;
            }

            Apply(() => StudioShortcuts.Keymap.Set(command, value));
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            StopRecording();
            Rebuild();
        }

        internal void ImportKeymap()
        {
            StopRecording();
            OpenFileDialog file = new() { Filter = "Keymap JSON|*.json" };
            if (file.ShowDialog(dialog) == true)
            {
                // Runs the import through Apply, so a failed import or save restores the earlier
                // overrides.
                Apply(() => StudioShortcuts.Keymap.Import(file.FileName));
            }
        }

        internal void ExportKeymap()
        {
            StopRecording();
            SaveFileDialog file = new()
            {
                Filter = "Keymap JSON|*.json",
                FileName = "DalraTra-Keymap.json",
                DefaultExt = ".json",
                AddExtension = true
            };
            if (file.ShowDialog(dialog) == true)
            {
                try
                {
                    // Export only writes the current keymap to the chosen file and changes nothing
                    // in memory, so a failure just shows its message.
                    StudioShortcuts.Keymap.Save(file.FileName);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    StudioDialog.Info(dialog, "Video Studio", ex.Message);
                }
            }
        }

        internal void ResetKeymap()
        {
            StopRecording();
            // Choose returns the index of the pressed button, and 0 is Reset.
            if (StudioDialog.Choose(dialog, "Video Studio", UiStrings.T("Alle eigenen Tastaturbelegungen zurücksetzen?", "Reset all custom shortcuts?"), new[] { UiStrings.T("Zurücksetzen", "Reset"), UiStrings.T("Abbrechen", "Cancel") }) == 0)
            {
                Apply(StudioShortcuts.Keymap.Reset);
            }
        }
    }

    private sealed class ShortcutRow
    {
        public StudioShortcut shortcut;
        public ShortcutEditor editor;

        internal void OnResetClick(object sender, RoutedEventArgs e) => editor.Apply(ClearShortcut);

        /// <summary>
        /// Setting the command to null restores its default; editor.Apply saves the change and
        /// refreshes the rows.
        /// </summary>
        internal void ClearShortcut() => StudioShortcuts.Keymap.Set(shortcut.Command, null);
    }

    private sealed class ShortcutKeyButton
    {
        public Button key;
        public ShortcutRow row;

        /// <summary>
        /// Ends any earlier recording first, then marks this row's command as being recorded, shows
        /// the prompt on its button and moves focus there.
        /// </summary>
        internal void OnKeyClick(object sender, RoutedEventArgs e)
        {
            row.editor.StopRecording();
            row.editor.recording = row.shortcut.Command;
            row.editor.dialog.SuppressEscape = true;
            key.Content = UiStrings.T("Tasten drücken …", "Press keys …");
            key.Focus();
        }
    }

    /// <summary>The command row of the personal history page.</summary>
    private sealed class PersonalHistoryCommands
    {
        public MainWindow owner;
        public WrapPanel commands;
        public StackPanel list;
        public TextBox query;

        /// <summary>
        /// Adds a button that runs action when clicked; the sender and event arguments are ignored.
        /// </summary>
        internal void AddCommand(string label, Action action)
        {
            Button button = new()
            {
                Content = label,
                FontSize = 11,
                Margin = new Thickness(2),
                Padding = new Thickness(5)
            };
            button.Click += (_, _) => action();
            commands.Children.Add(button);
        }
    }
}
