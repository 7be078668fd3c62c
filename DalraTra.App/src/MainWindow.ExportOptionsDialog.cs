/*
 * Adapts export progress callbacks to the main window's activity display, opens a log or report
 * file through the Windows shell, and holds the state of the video export options dialog. The two
 * progress handlers check the export session's cancel token and its cleaning and finished flags
 * before touching any UI, so late callbacks leave the final state alone. The options dialog keeps
 * references to its controls, and its change handlers recompute visibility, hints, quality values
 * and a size estimate from the current selections. Confirm validates the input and builds a
 * VideoExportOptions from the same index-to-value mapping that UpdateEstimate uses. It then
 * applies the AI settings and the Spotify Canvas overrides before setting DialogResult to true.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using Velopack;
using DalraTra.Core;
using DalraTra.Gpu;

namespace DalraTra.App;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Turns AiUpscaleProgress reports into updates of the session's render stage bar, its labels
    /// and the backend notice. aiPhase remembers the last stage-plus-backend key, and reports are
    /// ignored once aiFinished is true.
    /// </summary>
    private sealed class AiUpscaleProgressHandler
    {
        public bool aiFinished;
        public string aiPhase;
        public ExportSources export;
        public AiUpscaleProgressHandler()
        {
        }

        internal void Report(AiUpscaleProgress value)
        {
            // Stops here when cancellation, cleanup or completion has begun, so a report that
            // arrives late cannot overwrite the UI the session has already settled on.
            if (export.session.cancel.IsCancellationRequested || export.session.cleaning || export.session.finished || aiFinished)
            {
                return;
            }
            // The key joins stage and backend, so a backend switch within the same stage also
            // counts as a new phase. aiPhase starts out null and object.Equals accepts that, so
            // the first report always restarts the phase.
            string phase = value.Stage + value.Backend;
            if (!object.Equals(aiPhase, phase))
            {
                aiPhase = phase;
                // Phase progress is cleared before the restart so that progress from the previous
                // stage does not carry into the new one.
                export.session.phaseProgress = null;
                export.session.RestartPhase();
            }
            bool measuringHdr = value.Stage == "hdr-measuring";
            if (value.Stage == "processing" || measuringHdr)
            {
                long total, detailTotal;
                // While HDR is being measured, the total comes from Detail parsed as a long;
                // otherwise, or if parsing fails, the session's totalFrames is used. Example:
                // Frames 250 with Detail "1000" gives a fraction of 0.25, a bar value of 25 and a
                // label ending in about "25%".
                total = measuringHdr && long.TryParse(value.Detail, out detailTotal) ? detailTotal : export.session.totalFrames;
                // A total of zero or less gives a fraction of 0 instead of a division by zero, and
                // the clamp caps an overshoot such as 1200 of 1000 frames at 1.
                double fraction = total > 0L ? Math.Clamp((double)value.Frames / total, 0d, 1d) : 0d;
                export.session.ReportProgress(new ExportProgress(value.Frames, total, 0d, fraction));
                export.session.stages.Render.IsIndeterminate = false;
                export.session.stages.Render.Value = fraction * 100d;
                export.session.stages.RenderLabel.Text = UiStrings.T(measuringHdr ? "HDR-Helligkeit prüfen" : "KI-Upscaling", measuringHdr ? "Check HDR light levels" : "AI upscaling") + $" · {fraction:P0}";
                // The session's main label mirrors the stage label so both show the same
                // percentage.
                export.session.label.Text = export.session.stages.RenderLabel.Text;
            }
            else
            {
                // Stages other than processing and HDR measuring carry no frame count, so the bar
                // turns indeterminate and only text changes. Any unrecognised stage falls through
                // to the "checking AI output" message.
                export.session.stages.Render.IsIndeterminate = true;
                export.session.label.Text = value.Stage switch
                {
                    "loading" => UiStrings.T("KI-Upscaling wird vorbereitet …", "Preparing AI upscaling …"),
                    "hdr-metadata" => UiStrings.T("HDR-Metadaten werden gespeichert und geprüft …", "Saving and checking HDR metadata …"),
                    _ => UiStrings.T("KI-Ausgabe wird geprüft …", "Checking AI output …")
                };
                export.session.stages.RenderLabel.Text = export.session.label.Text;
            }
            // The complete stage may carry a message in Detail, which replaces the backend
            // notice's explanation.
            if (value.Stage == "complete" && value.Detail is not null)
            {
                export.session.backendNotice.Explanation.Text = value.Detail;
            }
            if (measuringHdr)
            {
                // Only the "nvdec-cpu" backend is described as GPU decoding with CPU measurement;
                // every other backend is labelled CPU only.
                export.session.backendNotice.StatusLine.Text = value.Backend == "nvdec-cpu"
                    ? UiStrings.T("HDR-Prüfung · GPU-Decodierung / CPU-Messung", "HDR check · GPU decoding / CPU measurement")
                    : UiStrings.T("HDR-Helligkeitsmessung · CPU", "HDR light-level measurement · CPU");
            }
        }
    }

    private sealed partial class AnimatedLayerProgressHandler
    {
        /// <summary>
        /// Forwards progress of an animated-layer preparation to the session and to the layer
        /// stage, and labels it with the clip name and frame counts formatted with N0.
        /// </summary>
        internal void Report(ExportProgress value)
        {
            // Once completion or cancellation begins, stale callbacks must not
            // modify the activity UI.
            if (group.session.cancel.IsCancellationRequested || group.session.cleaning || group.session.finished)
            {
                return;
            }
            group.session.ReportProgress(value);
            group.session.stages.ReportLayer(value.Fraction);
            group.session.label.Text = UiStrings.T("Animierte Ebene vorbereiten: ", "Preparing animated layer: ") + clip.Name + $" · {value.Frame:N0} / {value.TotalFrames:N0}";
            // At a fraction of 1 or more, the frame-count label set just above is replaced with
            // the finishing message for the clip.
            if (value.Fraction >= 1)
            {
                group.session.label.Text = UiStrings.T("Animierte Ebene abschließen: ", "Finishing animated layer: ") + clip.Name;
            }
        }
    }

    /// <summary>
    /// Holds a log path; Open passes it to the shell with UseShellExecute, so the file opens in the
    /// application associated with its type.
    /// </summary>
    private sealed class LogOpener
    {
        public string log;
        public LogOpener()
        {
        }

        internal void Open()
        {
            Process.Start(new ProcessStartInfo(log) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Same shell-open pattern as LogOpener, applied to a report path.
    /// </summary>
    private sealed class ReportOpener
    {
        public string report;
        public ReportOpener()
        {
        }

        internal void Open()
        {
            Process.Start(new ProcessStartInfo(report) { UseShellExecute = true });
        }
    }

    private sealed partial class ExportOptionsDialog
    {
        /// <summary>
        /// Control references and flags shared by the handlers below. result is written only by
        /// Confirm, which sets it to null on the AI and Canvas failure paths.
        /// </summary>
        public StudioDialog dialog;
        public ComboBox colour;
        public ComboBox depth;
        public CheckBox ai;
        public ComboBox aiProfile;
        public Slider aiStrength;
        public ComboBox aspect;
        public MainWindow window;
        public UIElement[] resolutionControls;
        public TextBlock exportSummary;
        public ComboBox resolution;
        public TextBlock canvasHint;
        public TextBlock scalingHint;
        public UIElement canvasHelp;
        public UIElement[] positioningControls;
        public bool hasSubtitles;
        public ComboBox subtitleFormat;
        public TextBlock positioningHelp;
        public ComboBox positioning;
        public UIElement[] subtitleControls;
        public bool encodersReady;
        public ComboBox codec;
        /// <summary>
        /// Maps each encoder to its codec combobox item; UpdateSubtitleControls looks up
        /// VideoEncoder.H264 directly, so that key has to be present.
        /// </summary>
        public Dictionary<VideoEncoder, ComboBoxItem> choices;
        public UIElement generalHelp;
        public TextBox qualityValue;
        public TextBlock estimate;
        public ComboBox rate;
        public CheckBox embed;
        public ComboBox speed;
        public ComboBox scaling;
        public ComboBox quality;
        public TextBlock qualityHint;
        public TextBlock compatibility;
        public TextBox referenceWhite;
        public VideoExportOptions result;
        public TextBlock depthLabel;
        public TextBlock whiteLabel;
        public TextBlock whiteHint;
        public TextBlock colourHint;
        public bool hasHdr;
        public Dictionary<(VideoEncoder encoder, int depth), EncoderAvailability> availability;
        public Button next;
        public bool updatingAi;
        public StackPanel aiSettings;
        public System.Threading.CancellationTokenSource cancel;
        public System.Threading.CancellationToken token;
        public int[] depths;
        public TextBlock detection;
        public VideoExportOptions saved;
        public ExportOptionsDialog()
        {
        }

        internal void AddLabel(string de, string en)
        {
            // UiStrings.T takes the German text first and the English second; each label gets a
            // 10-pixel top margin to separate it from the control above.
            dialog.Body.Children.Add(new TextBlock { Text = UiStrings.T(de, en), Margin = new Thickness(0, 10, 0, 5) });
        }

        internal bool IsHdr()
        {
            // Colour index 1 is read as HDR; UpdateSubtitleControls writes ExportColorMode.Sdr
            // back as an index, so the items follow the enum's order.
            return colour.SelectedIndex == 1;
        }

        internal int SelectedDepth()
        {
            // Items are boxed ints; when nothing holding an int is selected, 10 bits is assumed.
            return depth.SelectedItem is int v ? v : 10;
        }

        internal bool UsesAi()
        {
            return ai.IsChecked == true;
        }

        internal VideoExportOptions WithAiSettings(VideoExportOptions value)
        {
            // The profile index reads a fixed four-entry table, so it must be 0–3: index 0 gives
            // 17, 1 gives 18, 2 gives 2 and 3 gives 3.
            return value with {
                AiUpscale = UsesAi(),
                AiQuality = new[] { 17U, 18U, 2U, 3U }[aiProfile.SelectedIndex],
                AiStrength = (float)aiStrength.Value
            };
        }

        internal bool IsSpotifyCanvas()
        {
            // Because && binds tighter than ||, this is: index 3, or index 0 together with a
            // timeline whose own AspectRatio is SpotifyCanvas.
            return aspect.SelectedIndex == 3 || aspect.SelectedIndex == 0 && window.timeline.AspectRatio == VideoAspectRatio.SpotifyCanvas;
        }

        internal void UpdateResolutionHints()
        {
            bool commonFormat;
            foreach (var control in resolutionControls)
            {
                control.Visibility = IsSpotifyCanvas() ? Visibility.Collapsed : Visibility.Visible;
            }
            exportSummary.Text = IsSpotifyCanvas() ? UiStrings.T("MP4 · Spotify Canvas · ohne Ton", "MP4 · Spotify Canvas · no audio") : "MP4 · Full HD / 4K UHD · AAC";
            // Resolution index 1 passes 2160 to FrameSize and any other index passes 1080, and the
            // aspect index is cast straight to VideoAspectRatio.
            var size = DalraTra.Core.VideoExport.FrameSize(window.timeline, (VideoAspectRatio)aspect.SelectedIndex, resolution.SelectedIndex == 1 ? 2160 : 1080);
            canvasHint.Text = UiStrings.T("Ausgabe: ", "Output: ") + $"{size.Width} × {size.Height}" + UiStrings.T(" Pixel. Bildinhalt wird vollständig eingepasst; Texte behalten ihre relative Position im gewählten Format.", " pixels. Picture is fitted without cropping; text retains its relative position in the selected format.");
            // commonFormat is true when at least one distinct visual source (video or image, not
            // audio-only) differs in width or height from the output size.
            commonFormat = window.timeline.AllClips
                .Where(c => !c.AudioOnly && (c.Source.Kind == MediaKind.Video || c.Source.Kind == MediaKind.Image))
                .Select(c => c.Source)
                .Distinct()
                .ToArray()
                .Any(s => s.Width != size.Width || s.Height != size.Height);
            if (UsesAi() && !IsSpotifyCanvas())
            {
                // CompositionResolution picks the long side used for composition. A value of 2160
                // means the sources are rendered straight to 4K; otherwise the hint shows the
                // working size, then AI, then the final size, e.g. "960 × 540 → AI → 1920 × 1080"
                // where those are the computed sizes.
                int longSide = AiProjectExport.CompositionResolution(window.timeline, (VideoAspectRatio)aspect.SelectedIndex);
                var working = DalraTra.Core.VideoExport.FrameSize(window.timeline, (VideoAspectRatio)aspect.SelectedIndex, longSide);
                scalingHint.Text = longSide == 2160
                    ? UiStrings.T("Quellen bereits ausreichend groß: direkt in 4K rendern. Kein Verkleinern auf Full HD und kein unnötiger KI-Durchlauf; HDR-Prüfung bleibt aktiv.", "Sources already large enough: render directly to 4K. No Full HD reduction and no unnecessary AI pass; HDR checks stay active.")
                    : UiStrings.T($"Vorbereitung: {working.Width} × {working.Height} → KI → {size.Width} × {size.Height}. Unter 540p wird vorab eingepasst, da das Modell höchstens 4× vergrößert. KI kann feine Details verändern.", $"Preparation: {working.Width} × {working.Height} → AI → {size.Width} × {size.Height}. Sources below 540p are fitted first because the model supports at most 4× enlargement. AI can change fine detail.");
            }
            else
            {
                // Without AI, or for Canvas, a hint appears only when some source must be
                // rescaled; otherwise the text is cleared.
                scalingHint.Text = commonFormat ? UiStrings.T("Ein Teil des Bildmaterials hat eine andere Auflösung und wird passend skaliert. Hochskalierung berechnet zusätzliche Pixel, gewinnt aber keine verlorenen Originaldetails zurück. Sie kann den Rechenaufwand erhöhen; dies erfolgt direkt beim Rendern.", "Some source images have a different resolution and will be scaled to fit. Upscaling calculates extra pixels but does not recover missing original detail. It can increase processing work and happens during rendering.") : "";
            }
        }

        internal void OnResolutionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateResolutionHints();
        }

        internal void OnCanvasHelpChanged(object sender, SelectionChangedEventArgs e)
        {
            // The canvas help shows exactly when the export is a Spotify Canvas, the opposite of
            // the general help and resolution controls.
            canvasHelp.Visibility = IsSpotifyCanvas() ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void UpdatePositioning()
        {
            foreach (var control in positioningControls)
            {
                // Positioning controls apply only to WebVTT output, so they show only when
                // subtitles exist and the format is Vtt or Both.
                var old = hasSubtitles && subtitleFormat.SelectedIndex is (int)SubtitleOutput.Vtt or (int)SubtitleOutput.Both;
                control.Visibility = old ? Visibility.Visible : Visibility.Collapsed;
            }
            // The YouTube profile keeps the original anchors, and every other index is treated as
            // standard WebVTT; the help text follows that choice.
            positioningHelp.Text = positioning.SelectedIndex == (int)VttExportProfile.YouTube
                ? UiStrings.T("Export für YouTube: Die ursprünglichen Ankerwerte bleiben erhalten. Die Studio-Vorschau zeigt diese im Modus „YouTube VTT · Beta“ passend an. Den Vorschaumodus wählst du per Rechtsklick auf die Untertitelspur → „VTT-Darstellung für diese Spur …“; „Automatisch erkennen“ nutzt ihn bei erkannter YouTube-VTT. VLC und andere Player interpretieren die Werte nach ihren WebVTT-Regeln und können den Text deshalb anders platzieren. Für solche Player wähle hier im Export „Studio-Darstellung · WebVTT für Player“, um die im Studio berechneten Positionen zu übertragen.", "YouTube export preserves the original anchors. The studio preview interprets them in “YouTube VTT · Beta” mode. Choose this via right-click on the subtitle track → “VTT display for this track …”; “Detect automatically” uses it for recognised YouTube VTT. VLC and other players interpret the values using their own WebVTT rules and may place text differently. For those players, select “Studio appearance · WebVTT for players” here in the export dialog to transfer the positions calculated by the studio.")
                : UiStrings.T("Überträgt die berechneten Positionen der Studio-Vorschau, auch aus dem YouTube-Vorschaumodus, in Standard-WebVTT. Player unterscheiden sich in ihrer Unterstützung für Layout und Schrift.", "Converts the calculated studio preview positions, including YouTube preview mode, to standard WebVTT. Layout and font support varies between players.");
        }

        internal void OnSubtitleFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePositioning();
        }

        internal void OnPositioningChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePositioning();
        }

        internal void UpdateSubtitleControls()
        {
            foreach (var control in subtitleControls)
            {
                // Subtitle controls are hidden for a Canvas export even when the project has
                // subtitles.
                control.Visibility = hasSubtitles && !IsSpotifyCanvas() ? Visibility.Visible : Visibility.Collapsed;
            }
            if (hasSubtitles && !IsSpotifyCanvas())
            {
                UpdatePositioning();
            }
            // For a Canvas export, colour and codec are locked to SDR and H.264. Until
            // encodersReady is true, both stay disabled for every format.
            colour.IsEnabled = encodersReady && !IsSpotifyCanvas();
            if (IsSpotifyCanvas())
            {
                colour.SelectedIndex = (int)ExportColorMode.Sdr;
            }
            codec.IsEnabled = encodersReady && !IsSpotifyCanvas();
            if (IsSpotifyCanvas())
            {
                codec.SelectedItem = choices[VideoEncoder.H264];
            }
        }

        internal void OnSubtitleControlsChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSubtitleControls();
        }

        internal void OnGeneralHelpChanged(object sender, SelectionChangedEventArgs e)
        {
            generalHelp.Visibility = IsSpotifyCanvas() ? Visibility.Collapsed : Visibility.Visible;
        }

        internal VideoEncoder SelectedEncoder()
        {
            // The codec item's Tag carries the VideoEncoder; with no item or no encoder tag, H.264
            // is assumed.
            return codec.SelectedItem is ComboBoxItem item && item.Tag is VideoEncoder e ? e : VideoEncoder.H264;
        }

        internal void UpdateEstimate()
        {
            // A missing, non-numeric or out-of-range quality clears the estimate instead of
            // showing a misleading figure.
            if (!int.TryParse(qualityValue.Text, out var value) || value < 1 || value > ExportEncoding.MaximumQualityValue(SelectedEncoder()))
            {
                estimate.Text = "";
                return;
            }
            // Frame rate index 1 means 60 fps and any other index means 30. Speed, subtitle,
            // aspect and scaling indices are cast to their enums, so the combobox order must match
            // the enum order.
            var estimateOptions = new VideoExportOptions(rate.SelectedIndex == 1 ? 60 : 30, value, embed.IsChecked == true, SelectedEncoder(), (EncodingSpeed)speed.SelectedIndex, (SubtitleOutput)subtitleFormat.SelectedIndex, positioning.SelectedIndex == (int)VttExportProfile.YouTube ? VttExportProfile.YouTube : VttExportProfile.WebVtt, (VideoAspectRatio)aspect.SelectedIndex, resolution.SelectedIndex == 1 ? 2160 : 1080, IsHdr() ? ExportColorMode.Hdr : ExportColorMode.Sdr, SelectedDepth(), (VideoScalingFilter)scaling.SelectedIndex);
            double duration = window.timeline.End;
            if (IsSpotifyCanvas())
            {
                try
                {
                    // For a Canvas export, SpotifyCanvas.Frames turns the timeline length into a
                    // frame count, and dividing by fps gives the duration in seconds that is
                    // actually exported. It throws InvalidOperationException when the length is
                    // unsuitable, which shows the 3–8 second message.
                    duration = DalraTra.Core.SpotifyCanvas.Frames(duration, estimateOptions.FramesPerSecond) / (double)estimateOptions.FramesPerSecond;
                }
                catch (InvalidOperationException)
                {
                    estimate.Text = UiStrings.T("Für Spotify Canvas bitte einen Ausschnitt von 3 bis 8 Sekunden verwenden.", "For Spotify Canvas, use a 3–8 second excerpt.");
                    return;
                }
                // The Canvas output is forced to the canvas aspect, 1080 and H.264 here, matching
                // what Confirm applies, so the estimate reflects the real output.
                estimateOptions = estimateOptions with { AspectRatio = VideoAspectRatio.SpotifyCanvas, Resolution = 1080, Encoder = VideoEncoder.H264 };
            }
            // Estimate returns a byte range, shown as min – max, with the total frame count for
            // the same duration and rate on a second line.
            var size = ExportMetrics.Estimate(duration, estimateOptions);
            estimate.Text = UiStrings.T("Grobe Größenschätzung: ", "Rough size estimate: ") + MainWindow.FormatSize(size.MinimumBytes) + " – " + MainWindow.FormatSize(size.MaximumBytes) + UiStrings.T(" (inhaltabhängig, keine feste Zielgröße).", " (content-dependent; not a fixed target size).") + Environment.NewLine + ExportMetrics.Frames(duration, estimateOptions.FramesPerSecond).ToString("N0") + UiStrings.T(" Bilder insgesamt", " total frames");
            // When UsesBoundedHdr holds for these options, a note about batched HDR processing and
            // the temporary disk space it needs is appended.
            if (DalraTra.Core.VideoExportRunner.UsesBoundedHdr(window.timeline, estimateOptions))
            {
                estimate.Text += Environment.NewLine + UiStrings.T("Dieser HDR-Export verarbeitet die Aufnahmen nacheinander, um Grafikspeicher freizugeben. Für die vorübergehenden Bildabschnitte wird zusätzlich etwa die Größe des fertigen Videos auf dem Exportlaufwerk benötigt. Sie werden anschließend ohne erneute Videocodierung zusammengefügt und automatisch gelöscht.", "This HDR export processes recordings in batches to release GPU memory. Temporary video batches require approximately one additional output video's worth of space on the export drive. They are joined without re-encoding video, then deleted automatically.");
            }
        }

        internal void UpdateQuality()
        {
            var encoder = SelectedEncoder();
            // Only the Custom preset lets the user type a value. Any preset overwrites the box
            // with the encoder's suggested value, formatted with the invariant culture so
            // Confirm's invariant parse accepts it.
            qualityValue.IsReadOnly = quality.SelectedIndex != (int)ExportQuality.Custom;
            if (quality.SelectedIndex != (int)ExportQuality.Custom)
            {
                qualityValue.Text = ExportEncoding.SuggestedQuality(encoder, quality.SelectedIndex).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // NVIDIA encoders are labelled CQ and the others CRF, and the upper bound shown comes
            // from MaximumQualityValue for the selected encoder.
            qualityHint.Text = (ExportEncoding.IsNvidia(encoder) ? "CQ" : "CRF") + " · 1–" + ExportEncoding.MaximumQualityValue(encoder) + UiStrings.T(". Niedriger = höhere Qualität und meist größere Datei. Werte sind zwischen Encodern nicht direkt vergleichbar; die Dateigröße steht erst nach dem Rendern fest.", ". Lower = higher quality and usually larger files. Values are not directly comparable between encoders; the file size is known after rendering.");
            // The estimate is refreshed because the encoder or its quality value may have changed.
            UpdateEstimate();
            // Both H.264 encoders get the broad-compatibility note; AV1 on NVIDIA names AV1, and
            // every other encoder names H.265 / HEVC.
            compatibility.Text = encoder is VideoEncoder.H264 or VideoEncoder.H264Nvidia ? UiStrings.T("H.264 ist eine gute Wahl für möglichst viele Wiedergabeplayer.", "H.264 is a good choice for broad playback compatibility.") : UiStrings.T("Der Wiedergabeplayer benötigt Unterstützung für " + (encoder == VideoEncoder.Av1Nvidia ? "AV1" : "H.265 / HEVC") + ".", "The playback application needs " + (encoder == VideoEncoder.Av1Nvidia ? "AV1" : "H.265 / HEVC") + " support.");
        }

        internal void OnAspectChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change of aspect can switch the Canvas mode on or off, which changes both the
            // sizes in the hints and the duration used by the estimate.
            UpdateResolutionHints();
            UpdateEstimate();
        }

        internal void OnRateChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEstimate();
        }

        internal void OnQualityValueChanged(object a, System.Windows.Controls.TextChangedEventArgs b)
        {
            UpdateEstimate();
        }

        internal void OnSpeedChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEstimate();
        }

        internal void OnScalingChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateEstimate();
        }

        internal void OnQualityChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateQuality();
        }

        internal void OnCodecChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateQuality();
        }

        internal void Confirm()
        {
            // With no codec item selected, or with a disabled one, Confirm returns without a
            // message and the dialog stays open.
            if (codec.SelectedItem is not ComboBoxItem item || !item.IsEnabled)
            {
                return;
            }
            // HDR needs a reference white that ReadReferenceWhite accepts; the message gives the
            // 80–1000 nit range. The parsed value is discarded here.
            if (IsHdr() && !MainWindow.ReadReferenceWhite(referenceWhite, out _))
            {
                StudioDialog.Info(dialog, "HDR", UiStrings.T("Bitte ein SDR-Referenzweiß von 80 bis 1000 Nits eingeben.", "Enter an SDR reference white between 80 and 1000 nits."));
                return;
            }
            // Quality must parse as a plain integer with the invariant culture and lie between 1
            // and the selected encoder's maximum.
            if (!int.TryParse(qualityValue.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var quality) || quality < 1 || quality > ExportEncoding.MaximumQualityValue(SelectedEncoder()))
            {
                StudioDialog.Info(dialog, UiStrings.T("Qualität", "Quality"), UiStrings.T("Bitte eine ganze Zahl von 1 bis ", "Enter an integer from 1 to ") + ExportEncoding.MaximumQualityValue(SelectedEncoder()) + ".");
                return;
            }
            result = new VideoExportOptions(rate.SelectedIndex == 1 ? 60 : 30, quality, embed.IsChecked == true, SelectedEncoder(), (EncodingSpeed)speed.SelectedIndex, (SubtitleOutput)subtitleFormat.SelectedIndex, positioning.SelectedIndex == (int)VttExportProfile.YouTube ? VttExportProfile.YouTube : VttExportProfile.WebVtt, (VideoAspectRatio)aspect.SelectedIndex, resolution.SelectedIndex == 1 ? 2160 : 1080, IsHdr() ? ExportColorMode.Hdr : ExportColorMode.Sdr, SelectedDepth(), (VideoScalingFilter)scaling.SelectedIndex);
            // The AI settings are layered on with a with-expression, leaving every other option as
            // built above.
            result = WithAiSettings(result);
            if (result.AiUpscale)
            {
                try
                {
                    // The AI check runs before the Canvas overrides are applied. The install
                    // prompt is shown only when the project actually requires upscaling, and
                    // declining it leaves result null and the dialog open.
                    bool required = AiProjectExport.Create(window.timeline, result).RequiresUpscale;
                    if (required && !AiUpscaleInstallDialog.Ensure(dialog))
                    {
                        result = null;
                        return;
                    }
                }
                catch (InvalidOperationException exception)
                {
                    // An InvalidOperationException raised while setting up the AI export is shown
                    // to the user, and result is cleared.
                    StudioDialog.Info(dialog, "KI-Upscaling", exception.Message);
                    result = null;
                    return;
                }
            }
            if (IsSpotifyCanvas())
            {
                try
                {
                    // Only the exception matters here: it checks that the timeline length suits
                    // Spotify Canvas before the options are finalised.
                    DalraTra.Core.SpotifyCanvas.Frames(window.timeline.End, result.FramesPerSecond);
                }
                catch (InvalidOperationException exception)
                {
                    StudioDialog.Info(dialog, "Spotify Canvas", exception.Message);
                    result = null;
                    return;
                }
                // A Canvas export always uses H.264 at 1080, with no embedded subtitles and no
                // subtitle files, whatever the dialog showed.
                result = result with { Encoder = VideoEncoder.H264, EmbedSubtitles = false, Subtitles = SubtitleOutput.None, Resolution = 1080 };
            }
            // DialogResult is set only once every check has passed, so result is complete by the
            // time the caller sees success.
            dialog.DialogResult = true;
        }
    }
}
