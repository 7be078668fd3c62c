/*
 * Nested handler and state classes that back several of the main window's dialogs and lists. The
 * asset browser handlers start a move drag from the media list once the pointer travels far
 * enough, and stop sample playback when it ends, closes or fails. The text clip editor holds a
 * working cue style that every control change rebuilds through ApplyStyle, and it yields a result
 * only after Confirm validates all fields. The export session keeps one export's progress dialog
 * state. Its flags (running, cleaning, finished, finalizing, renderFinished) decide which progress
 * reports still reach the labels, timers and hardware panel.
 */
using DalraTra.Core;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MediaBrushes = System.Windows.Media.Brushes;
using DalraTra.App;

namespace DalraTra.App
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>The asset browser's media list drag and sample playback handlers.</summary>
        private sealed partial class AssetBrowserHandlers
        {
            /// <summary>
            /// Owning window, assigned after construction; it must be set before any handler runs,
            /// because every handler reads it.
            /// </summary>
            public MainWindow window = null!;
            /// <summary>Where the left button went down in the media list; null when no drag may start.</summary>
            public System.Windows.Point? mediaDown;

            /// <summary>
            /// A drag starts only while the left button is held, mediaDown is set, an item is
            /// selected and the window is not busy, and only after the pointer has moved at least 6
            /// units. For example, with the press at (10,10), a move to (14,14) is about 5.66 away
            /// and is ignored, while a move to (16,10) reaches 6 and starts the drag.
            /// </summary>
            internal void MediaMouseMove(object sender, MouseEventArgs e)
            {
                if (e.LeftButton != MouseButtonState.Pressed) { mediaDown = null; return; }
                if (mediaDown is not { } down || (e.GetPosition(window.MediaList) - down).Length < 6 || window.SelectedItem == null || window.IsBusy) return;
                // Cleared before the blocking DoDragDrop call so later moves in the same press
                // cannot start a second drag; a new press has to set it again.
                mediaDown = null;
                DragDrop.DoDragDrop(window.MediaList, new DataObject(AssetDragFormat, window.SelectedItem!.Source), DragDropEffects.Move);
            }
            internal void SoundPreviewEnded(object sender, EventArgs e) => window.StopSoundPreview();
            internal void SoundPreviewClosed(object sender, EventArgs e) => window.StopSoundPreview();
            /// <summary>
            /// Playback is stopped first, and then the exception's message is appended to the
            /// localized status text.
            /// </summary>
            internal void SoundPreviewFailed(object sender, ExceptionEventArgs e) { window.StopSoundPreview(); window.Status = UiStrings.T("Hörprobe konnte nicht abgespielt werden: ", "Could not play sample: ") + e.ErrorException.Message; }
        }

        /// <summary>
        /// Pairs an open action with the asset browser handlers, so that opening stops any playing
        /// sample before the action runs; both fields must be assigned before the click arrives.
        /// </summary>
        private sealed class SoundPreviewHandlers
        {
            public System.Action open;
            public MainWindow.AssetBrowserHandlers preview;
            public SoundPreviewHandlers() { }
            internal void OpenClicked(object sender, RoutedEventArgs e) { preview.window.StopSoundPreview(); open.Invoke(); }
        }



        /// <summary>
        /// Dialog controls and the starting style are assigned from outside. The style field is the
        /// working copy, rewritten by ApplyStyle, PreviewFill, EditFill and MoveTo. The result
        /// field stays null until Confirm succeeds.
        /// </summary>
        private sealed class TextClipEditor
        {
            public StudioDialog dialog;
            public CueStyle style;
            public TextBox content;
            public ComboBox font;
            public MainWindow owner;
            public Slider opacity;
            public WrapPanel options;
            public TextBox size;
            public TextBox color;
            public TextBox background;
            public CheckBox bgEnabled;
            public CheckBox bold;
            public CheckBox italic;
            public CheckBox underline;
            public TextDesignView design;
            public TextBlock opacityLabel;
            public TimelineClip? clip;
            public TextBox? duration;
            /// <summary>
            /// Text, final style and duration in seconds, set only by a successful Confirm.
            /// </summary>
            public (string Text, CueStyle Style, double Duration)? result;
            public TextChangedEventHandler textChangedHandler;
            public RoutedEventHandler checkedHandler;
            public RoutedEventHandler uncheckedHandler;
            /// <summary>
            /// Created lazily in EditFill as PreviewFill when still null, so one delegate is reused
            /// across fill editor openings.
            /// </summary>
            public System.Action<CueStyle> fillPreview;

            internal void BrowseFonts()
            {
                // The browser receives the current style and text so it can preview them; a null
                // return means nothing was chosen and the list stays as it was.
                var chosen = FontBrowser.Show(dialog, style, content.Text, MainWindow.SettingsDirectory);
                if (chosen == null) return;
                // The chosen name and file are folded into a copy of the style, and the catalog
                // entry returned for it replaces the browser's pick, so the combo box gets the
                // catalog's own item.
                chosen = FontCatalog.EnsureChoice(style with { Font = chosen.Name, FontFile = chosen.File });
                // The item list is rebuilt around the choice before selecting it, so the selection
                // exists in ItemsSource.
                font.ItemsSource = FontCatalog.ChoicesFor(chosen);
                font.SelectedItem = chosen;
            }

            internal void LoadFontFile()
            {
                var installed = FontCatalog.Load(dialog);
                if (installed == null) return;
                font.ItemsSource = FontCatalog.ChoicesFor(installed);
                font.SelectedItem = installed;
            }

            internal void ShowFontInfo() => owner.ShowFontInformation(dialog);

            /// <summary>
            /// Appends a label and then a text box to the dialog body; AddColorButton relies on
            /// this order and inserts its button right after the box.
            /// </summary>
            internal TextBox AddField(string label, string value)
            {
                dialog.Body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 3) });
                var field = new TextBox { Text = value, ToolTip = label };
                dialog.Body.Children.Add(field);
                return field;
            }

            /// <summary>
            /// For background fields the colour and the opacity slider are one ARGB value: the
            /// slider's 0–100 becomes alpha, and the picked alpha goes back into the slider. For
            /// example, opacity 50 gives alpha Math.Round(127.5) = 128, and a picked alpha of 128
            /// sets the slider to about 50.2.
            /// </summary>
            internal void AddColorButton(TextBox field, string de, string en, bool isBackground)
            {
                var button = new Button { Content = UiStrings.T(de, en), Margin = new Thickness(0, 4, 0, 6) };
                int index = dialog.Body.Children.IndexOf(field);
                dialog.Body.Children.Insert(index + 1, button);
                button.Click += (_, _) =>
                {
                    // Saved because the live callback below writes into the field and slider while
                    // the picker is open; a null result restores both.
                    string previous = field.Text;
                    double previousOpacity = opacity.Value;
                    try
                    {
                        // Unparseable field text throws here before the picker opens; the catch
                        // only marks the field's border.
                        var current = (Color)ColorConverter.ConvertFromString(field.Text)!;
                        if (isBackground) current.A = (byte)Math.Round(opacity.Value * 255.0 / 100.0);
                        string chosen = StudioColorPicker.Show(dialog, UiStrings.T(de, en), current.ToString(),
                            value =>
                            {
                                var selected = (Color)ColorConverter.ConvertFromString(value)!;
                                // Live callback from the picker: a background field keeps only
                                // #RRGGBB while alpha moves to the slider, and other fields take
                                // the value unchanged.
                                field.Text = isBackground
                                    ? $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}"
                                    : value;
                                if (isBackground) opacity.Value = selected.A * 100.0 / 255.0;
                            }, allowTransparency: true);
                        if (chosen == null)
                        {
                            field.Text = previous;
                            opacity.Value = previousOpacity;
                            return;
                        }
                        var color = (Color)ColorConverter.ConvertFromString(chosen)!;
                        field.Text = isBackground ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : chosen;
                        if (isBackground) opacity.Value = color.A * 100.0 / 255.0;
                    }
                    catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
                    { field.BorderBrush = MediaBrushes.Salmon; }
                };
            }

            internal CheckBox AddOption(string de, string en, bool value)
            {
                var check = new CheckBox { Content = UiStrings.T(de, en), IsChecked = value, Margin = new Thickness(0, 0, 16, 0) };
                options.Children.Add(check);
                return check;
            }
            /// <summary>
            /// Returns false and leaves the style untouched when size is outside 17–625 %, no
            /// StudioFont is selected, or either colour text fails to parse. Size is stored as
            /// percent × 0.48, so 100 % gives 48, and the text box then shows Math.Clamp(48 × 0.45,
            /// 10, 90) = 21.6.
            /// </summary>
            internal bool ApplyStyle()
            {
                if (!MainWindow.TryParseNumber(size, out double sizePercent) || sizePercent < 17 || sizePercent > 625)
                    return false;
                if (font.SelectedItem is not StudioFont chosen) return false;
                try
                {
                    // Parsed only to validate; the colour text itself is stored as typed.
                    ColorConverter.ConvertFromString(color.Text);
                    var fillColor = (Color)ColorConverter.ConvertFromString(background.Text)!;
                    // Alpha for the stored background: opacity 40 gives Math.Round(102) = 0x66, so
                    // fill #FF0000 is stored as #66FF0000. An unchecked background always gives
                    // alpha 00, and any alpha typed into the field is dropped.
                    byte visibleByte = bgEnabled.IsChecked == true
                        ? (byte)Math.Round(opacity.Value * 2.55)
                        : (byte)0;
                    style = style with
                    {
                        Font = chosen.Name,
                        FontFile = chosen.File,
                        Size = sizePercent * 0.48,
                        Color = color.Text,
                        Background = $"#{visibleByte:X2}{fillColor.R:X2}{fillColor.G:X2}{fillColor.B:X2}",
                        Bold = bold.IsChecked == true, Italic = italic.IsChecked == true, Underline = underline.IsChecked == true
                    };
                    // The design view and the content box both mirror the new style, so the dialog
                    // shows the result without a separate preview step.
                    design.Text = content.Text;
                    design.CueAppearance = style;
                    design.InvalidateVisual();
                    content.FontFamily = FontCatalog.Resolve(style);
                    content.FontSize = Math.Clamp(style.Size * 0.45, 10, 90);
                    content.Foreground = TextOverlay.ColorBrush(style.Color, MediaBrushes.White);
                    content.Background = TextOverlay.ColorBrush(style.Background, MediaBrushes.Transparent);
                    content.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
                    content.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
                    content.TextDecorations = style.Underline ? TextDecorations.Underline : null;
                    // With the background unchecked, slider and field are disabled and the label
                    // reads 0 % whatever the slider holds.
                    opacity.IsEnabled = background.IsEnabled = bgEnabled.IsChecked == true;
                    opacityLabel.Text = UiStrings.T("Deckkraft: ", "Opacity: ") + (bgEnabled.IsChecked == true ? opacity.Value : 0).ToString("0") + " %";
                    return true;
                }
                catch (Exception ex) when (ex is FormatException or NotSupportedException) { return false; }
            }
            /// <summary>
            /// These change handlers all re-run ApplyStyle and ignore its result, so invalid input
            /// simply leaves the last valid style in place.
            /// </summary>
            internal void ContentChanged(object sender, TextChangedEventArgs e) { ApplyStyle(); }
            internal void OptionChecked(object sender, RoutedEventArgs e) { ApplyStyle(); }
            internal void OptionUnchecked(object sender, RoutedEventArgs e) { ApplyStyle(); }
            internal void OpacityChanged(object a, RoutedPropertyChangedEventArgs<double> b) { ApplyStyle(); }
            internal void FontChanged(object sender, SelectionChangedEventArgs e) { ApplyStyle(); }

            /// <summary>
            /// The duration handed to the fill editor is the clip's own duration when editing a
            /// clip. Otherwise it is the entered value if it lies above 0 and up to 604800, and 5
            /// in any other case; for example, a new clip with "abc" typed uses 5.
            /// </summary>
            internal void EditFill()
            {
                double fillDuration = clip?.Duration
                    ?? (duration != null && MainWindow.TryParseNumber(duration, out double enteredDuration)
                        && enteredDuration > 0 && enteredDuration <= 604800 ? enteredDuration : 5);
                var choice = TextFillEditor.Show(dialog, style, content.Text,
                    fillPreview ??= PreviewFill,
                    fillDuration, clip?.SourceOffset ?? 0, owner.Preview.ProjectCanvas);
                // Null means the fill editor returned no choice, and the method returns before
                // changing style or colour text.
                if (choice == null) return;
                // Only the fill is taken from the choice; its colour goes through the colour field
                // so ApplyStyle validates and stores it.
                style = style with { Fill = choice.Fill };
                color.Text = choice.Color;
                ApplyStyle();
            }

            /// <summary>
            /// Copies only Fill and Color from the previewed style, leaving font, size and position
            /// as they are.
            /// </summary>
            internal void PreviewFill(CueStyle v) { style = style with { Fill = v.Fill }; color.Text = v.Color; ApplyStyle(); }

            /// <summary>
            /// Centres the anchors and alignment so x and y name the text's centre, then refreshes
            /// the preview.
            /// </summary>
            internal void MoveTo(double x, double y) { style = style with { X = x, Y = y, XAnchor = "center", YAnchor = "center", Align = "center" }; ApplyStyle(); }

            /// <summary>
            /// Validation repeats ApplyStyle and adds two checks: the text must not be blank, and a
            /// shown duration field must hold a value above 0 and up to 604800. On failure the
            /// dialog stays open with a notice.
            /// </summary>
            internal void Confirm()
            {
                if (!ApplyStyle() || string.IsNullOrWhiteSpace(content.Text)
                    || (duration != null && (!MainWindow.TryParseNumber(duration, out double d) || d <= 0 || d > 604800)))
                {
                    StudioDialog.Info(dialog, "Video Studio",
                        UiStrings.T("Bitte gültigen Text, Farben, Größe (17–625 %) und Dauer eingeben.",
                            "Enter valid text, colours, size (17–625%) and duration."));
                    return;
                }
                // A comma is turned into a dot and parsed invariantly, so "2,5" becomes 2.5.
                // Without a duration field the clip's duration is used, so clip must be set in
                // that case.
                result = (content.Text, style, duration == null ? clip!.Duration : double.Parse(duration.Text.Replace(',', '.'), CultureInfo.InvariantCulture));
                dialog.DialogResult = true;
            }
        }

        /// <summary>
        /// Fields are filled by the code that runs the export; the methods here only translate its
        /// callbacks into dialog updates and honour the cancel and close requests. The cancel
        /// token, the running and cleaning flags and the progress dialog are shared by all of them.
        /// </summary>
        private sealed class ExportSession
        {
            public bool canvasConversion;
            public VideoFrameSize canvas;
            public VideoFrameSize projectCanvas;
            public VideoExportOptions options;
            public string final;
            public Stopwatch phaseWatch;
            public ExportSpeedTracker phaseSpeed;
            public ExportSpeedPanel speeds;
            public TextBlock sectionLabel;
            public ExportBackendNotice backendNotice;
            public string currentLayer;
            public TextBlock timing;
            public Stopwatch elapsed;
            public bool finished;
            public bool finalizing;
            public ExportProgress phaseProgress;
            public bool preparingLayer;
            public ExportDiagnostics diagnostics;
            public double lastHardwareSample;
            public Task<NvidiaExportSample> hardwareSample;
            public NvidiaExportSample latestHardware;
            public ExportHardwarePanel hardwarePanel;
            public TextBlock frames;
            public ExportStageProgress stages;
            public TextBlock label;
            public bool running;
            public bool cleaning;
            public CancellationTokenSource cancel;
            public Button cancelButton;
            public DispatcherTimer timingTimer;
            public MainWindow owner;
            public string staging;
            public ProjectTimeline exportTimeline = null!;
            public TimelineClip[] layers = null!;
            public string safeName;
            public long totalFrames;
            public bool renderFinished;
            public AiProjectExport? aiExport;
            public ExportDelivery delivery;
            public string outcome;
            public StudioDialog progressDialog;
            public string root;
            public bool cancelled;

            /// <summary>
            /// Text positions are scaled per axis. With canvas conversion the factor is canvas size
            /// over project size, so 1920×1080 to 1280×720 moves X 960 to 640. Otherwise both axes
            /// use Resolution / 1080, so 2160 doubles them.
            /// </summary>
            internal CueAppearance ScaledAppearance(TimelineClip clip)
            {
                var style = clip.Appearance ?? AppearanceRules.Default;
                double scaleX = canvasConversion ? (double)canvas.Width / projectCanvas.Width : options.Resolution / 1080.0;
                double scaleY = canvasConversion ? (double)canvas.Height / projectCanvas.Height : options.Resolution / 1080.0;
                return style with { X = style.X * scaleX, Y = style.Y * scaleY };
            }

            /// <summary>
            /// Case-insensitive comparison against the final output path.
            /// </summary>
            internal bool IsNotFinal(string path) => !path.Equals(final, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// A new phase gets a fresh stopwatch and speed tracker, so speed and remaining time
            /// are not averaged across phases.
            /// </summary>
            internal void RestartPhase()
            {
                phaseWatch.Restart();
                phaseSpeed = new();
                speeds.Show(null);
                sectionLabel.Visibility = Visibility.Collapsed;
            }

            internal void ShowLayerBackend(LayerRenderBackend backend) => backendNotice.Layer(backend, currentLayer);

            /// <summary>
            /// Elapsed time is always shown, and nothing is added once finished. Otherwise a
            /// finalizing note, or a remaining-time part from phaseProgress, is appended: null
            /// progress shows that the estimate is still being calculated, 0 shows the stage
            /// finishing, and any other value shows an approximate time, with the English text
            /// adding a trailing " remaining".
            /// </summary>
            internal void UpdateTiming()
            {
                timing.Text = UiStrings.T("Vergangen: ", "Elapsed: ") + MainWindow.FormatDuration(elapsed.Elapsed.TotalSeconds);
                if (finished) return;
                if (finalizing) { timing.Text += UiStrings.T(" · Videodatei wird fertiggestellt …", " · Finalizing video file …"); return; }
                double? remaining = phaseProgress == null ? null : ExportMetrics.RemainingSeconds(phaseProgress);
                timing.Text += remaining != null && remaining != 0
                    ? UiStrings.T(preparingLayer ? " · Diese Ebene bei aktuellem Tempo noch ca. " : " · Videobilder bei aktuellem Tempo noch ca. ",
                        preparingLayer ? " · This layer at current speed: about " : " · Video frames at current speed: about ") + MainWindow.FormatDuration(remaining.Value) + UiStrings.T("", " remaining")
                    : remaining == 0 ? UiStrings.T(" · Phase wird abgeschlossen …", " · Finishing stage …")
                    : UiStrings.T(" · Restdauer wird berechnet …", " · Calculating remaining time …");
            }

            /// <summary>
            /// Timer handler. It samples hardware at most once every 2 elapsed seconds and never
            /// while an earlier sample is still running, after diagnostics end, or when none exist.
            /// </summary>
            internal async void TimingTick(object sender, EventArgs e)
            {
                UpdateTiming();
                if (diagnostics == null || finished || elapsed.Elapsed.TotalSeconds - lastHardwareSample < 2
                    || hardwareSample != null && !hardwareSample.IsCompleted) return;
                // Updated before the sample starts, so a failed or slow sample still waits the
                // full 2 seconds before the next one.
                double at = lastHardwareSample = elapsed.Elapsed.TotalSeconds;
                // The progress, phase name and diagnostics are copied into locals so the
                // background task works on a snapshot rather than on fields the UI keeps changing.
                var measured = phaseProgress;
                string phase = finalizing ? "finalizing" : preparingLayer ? "preparing" : "rendering";
                var trace = diagnostics;
                hardwareSample = Task.Run(() => trace.Sample(at, phase, measured));
                try
                {
                    latestHardware = await hardwareSample;
                    if (!finished) hardwarePanel.Show(phaseProgress?.Process, latestHardware);
                }
                catch (Exception) { }
            }
            /// <summary>
            /// A speed carried by the report wins; otherwise the phase tracker derives it from the
            /// frame count and the phase stopwatch. The stored phaseProgress carries that speed,
            /// which UpdateTiming uses for the remaining time.
            /// </summary>
            internal void ReportProgress(ExportProgress value)
            {
                var speed = value.Speed ?? phaseSpeed.Update(value.Frame, phaseWatch.Elapsed.TotalSeconds,
                    value.Stage == ExportStage.Finalizing);
                phaseProgress = value with { Speed = speed };
                hardwarePanel.Show(value.Process, latestHardware);
                frames.Text = value.Frame.ToString("N0") + " / " + value.TotalFrames.ToString("N0") + UiStrings.T(" Bilder", " frames");
                speeds.Show(speed);
                if (value.Section is { } section)
                {
                    sectionLabel.Visibility = Visibility.Visible;
                    // GPU or mixed composition takes the GPU colour; otherwise a fallback takes
                    // the prepared colour and anything else the CPU colour.
                    sectionLabel.Foreground = section.Composition is ExportComposition.Gpu or ExportComposition.Mixed
                        ? ExportBackendNotice.GpuColor
                        : section.IsFallback ? ExportBackendNotice.PreparedColor : ExportBackendNotice.CpuColor;
                    sectionLabel.ToolTip = section.FallbackReason == null ? null
                        : ExportBackendNotice.LocalReason(section.FallbackReason);
                    sectionLabel.Text = UiStrings.T("Abschnitt ", "Section ") + section.Number + " / " + section.Count
                        + " · " + VideoExport.Time(section.Start, '.') + " – " + VideoExport.Time(section.End, '.') + Environment.NewLine
                        + (section.Sources.Length == 0 ? UiStrings.T("Bildlücke · schwarzes Bild", "Picture gap · black frame") : string.Join(" + ", section.Sources))
                        + Environment.NewLine + (section.Composition is ExportComposition.Gpu or ExportComposition.Mixed ? UiStrings.T("Bildaufbau und Codierung: GPU", "Composition and encoding: GPU")
                            : section.GpuEncoding ? UiStrings.T("Farbumrechnung / Bildaufbau: CPU · Codierung: GPU", "Colour conversion / composition: CPU · encoding: GPU")
                            : UiStrings.T("Farbumrechnung / Bildaufbau und Codierung: CPU", "Colour conversion / composition and encoding: CPU"))
                        + (section.FallbackReason == null ? "" : Environment.NewLine + ExportBackendNotice.ShortReason(section.FallbackReason));
                }
                if (value.Stage == ExportStage.Finalizing) sectionLabel.Visibility = Visibility.Collapsed;
                UpdateTiming();
            }
            /// <summary>
            /// Setting finalizing stops ReportRender from updating the render bar and percentage,
            /// and makes UpdateTiming show the finalizing note.
            /// </summary>
            internal void BeginFinalizing()
            {
                finalizing = true;
                stages.Finalizing(); label.Text = UiStrings.T("Videodatei wird fertiggestellt … Bei großen Dateien kann dieser Abschluss etwas dauern.", "Finalizing video file … Large files may take some time to finish."); UpdateTiming();
            }
            /// <summary>
            /// Signals the token only during a run and not while temporary files are being cleaned
            /// up.
            /// </summary>
            internal void RequestCancel() { if (running && !cleaning) cancel.Cancel(); }
            internal void ShowCancelling() { label.Text = UiStrings.T("Export wird abgebrochen · temporäre Dateien werden entfernt …", "Cancelling export · removing temporary files …"); cancelButton.IsEnabled = false; }
            /// <summary>
            /// Only changes the label and disables the button; signalling the token is left to
            /// RequestCancel.
            /// </summary>
            internal void CancelClicked(object sender, RoutedEventArgs e) { if (running && !cleaning) ShowCancelling(); }
            /// <summary>
            /// While running, closing is always refused; the first attempt also cancels the export.
            /// Once running is false the dialog closes normally.
            /// </summary>
            internal void ProgressClosing(object a, CancelEventArgs closing)
            {
                if (!running) return;
                if (!cleaning) { cancel.Cancel(); ShowCancelling(); }
                closing.Cancel = true;
            }
            internal void ReportReversePreparation(string message, double fraction)
            {
                // Ignored after cancellation or cleanup starts, and after the export finished, so
                // late reports cannot overwrite the cancelling or final text.
                if (cancel.IsCancellationRequested || cleaning || finished) return;
                label.Text = message; stages.CurrentLabel.Text = UiStrings.T("Rückwärtsquelle vorbereiten", "Prepare reverse source"); stages.Current.Value = fraction * 100;
                ShowLayerBackend(new(false, UiStrings.T("Rückwärtsquellen werden in diesem Entwicklungsstand auf der CPU vorbereitet.", "Reverse sources are prepared on the CPU in this development build."), false));
            }
            internal CueStyle WebVttStyle(TimelineClip c) => TextOverlay.WebVttStyle(c, canvas.Width, canvas.Height);
            internal void ReportRender(ExportProgress value)
            {
                // Late render reports are dropped the same way, and also once rendering has
                // finished.
                if (cancel.IsCancellationRequested || cleaning || finished || renderFinished) return;
                // The first finalizing report switches the session into finalizing; later reports
                // still pass through ReportProgress for frames and speed.
                if (value.Stage == ExportStage.Finalizing) BeginFinalizing();
                if (!finalizing)
                {
                    stages.ReportRender(value.Fraction);
                    label.Text = (aiExport?.RequiresUpscale != true ? UiStrings.T("Video wird gerendert: ", "Rendering video: ") : UiStrings.T("Projekt für KI-Upscaling vorbereiten: ", "Preparing project for AI upscaling: "))
                        + ExportMetrics.RenderPercent(value) + " %";
                }
                ReportProgress(value);
            }
            /// <summary>
            /// The backend notice is refreshed on every route change. A restarted route also resets
            /// the render bar, stage timers and stored progress, and reports zero of totalFrames so
            /// counters start over.
            /// </summary>
            internal void RouteChanged(VideoRenderRoute route)
            {
                backendNotice.Encoding(ExportEncoding.IsNvidia(options.Encoder), ExportEncoding.Name(options.Encoder), route.UsesGpu, route.Reason, route.MixedComposition, route.IsFallback);
                if (route.Restarted)
                {
                    finalizing = false; stages.Render.IsIndeterminate = false; phaseProgress = null; RestartPhase();
                    ReportProgress(new(0, totalFrames, 0, 0)); stages.BeginRender();
                }
            }
            internal void CloseClicked(object sender, RoutedEventArgs e) => progressDialog.Close();
            /// <summary>
            /// Opens the export folder through the shell.
            /// </summary>
            internal void OpenFolder() => Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
            internal void OpenDonation() => owner.OpenLink(DonationUrl);
            internal void OpenFeedback() => owner.OpenLink("mailto:feedback@studio.example?subject=Video%20Studio%20Feedback");
            internal void DoneClicked(object sender, RoutedEventArgs e) => progressDialog.Close();
            internal void DismissClicked(object sender, RoutedEventArgs e) => progressDialog.Close();
            /// <summary>
            /// The label changes only when removal reports success; this method is async void, so
            /// its exceptions are not returned to the caller.
            /// </summary>
            internal async void RemoveTemporaryFiles()
            {
                if (await ExportTemporaryFiles.RemoveAsync(root, staging)) label.Text = UiStrings.T("Temporäre Renderdateien entfernt.", "Temporary render files removed.");
            }

        }
        /// <summary>
        /// Shared by the per-source entries so each can reach the full source list and the
        /// session's stage display.
        /// </summary>
        private sealed class ExportSources
        {
            public MediaAsset[] sources;
            public MainWindow.ExportSession session;
            public ExportSources() { }

        }
        /// <summary>
        /// Zero-based position of one source within its group.
        /// </summary>
        private sealed class ExportSourceIndex
        {
            public int index;
            public MainWindow.ExportSources group;
            public ExportSourceIndex() { }

        }
        private sealed class SourceVerification
        {
            public MediaAsset source;
            public MainWindow.ExportSourceIndex entry;
            public SourceVerification() { }

            /// <summary>
            /// Reports a 1-based position and the read fraction, with zero length counted as
            /// complete. For example, index 0 of 3 sources with 50 of 200 bytes read shows source 1
            /// of 3 at 0.25.
            /// </summary>
            internal void ReportVerification(long read, long length) { entry.group.session.stages.SourceVerification(entry.index + 1, entry.group.sources.Length, Path.GetFileName(source.FilePath), length > 0 ? (double)read / length : 1); }

        }
        private sealed partial class AnimatedLayerProgressHandler
        {
            public TimelineClip clip;
            public MainWindow.ExportSources group;
            public AnimatedLayerProgressHandler() { }

        }
    }
}
