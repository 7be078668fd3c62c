/*
 * Builds a WPF form for AI-upscaling one media asset, checks whether the optional runtime
 * extension is installed, and on export asks for an output path, builds an AiUpscaleRequest and
 * plan, then runs the job through AiUpscaleClient while progress updates the bar and status text.
 * The field `active` is the shared running flag: it is non-null only during a job, Refresh reads
 * it to lock the settings and relabel Close as Cancel, and both Close and window closing cancel it
 * instead of closing. After a successful run, buttons are added to open the output or compare one
 * frame of source and output side by side.
 */
using Microsoft.Win32;
using DalraTra.Core;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalraTra.App;

sealed class AiUpscaleDialog
{
    /// <summary>
    /// Non-null only while Export is running a job; created just before the run and disposed and
    /// cleared in Export's finally block.
    /// </summary>
    CancellationTokenSource? active;
    readonly MediaAsset media;
    readonly StackPanel settings, range;
    readonly TextBlock status, dimensions, amount;
    readonly ProgressBar bar;
    readonly ComboBox scale, quality;
    readonly Slider strength;
    readonly TextBox start, length, hdrWhite;
    readonly CheckBox whole, convertHdr;
    readonly StackPanel hdrSettings;
    readonly Button execute, install, close;
    internal StudioDialog Window { get; }
    /// <summary>
    /// Set only after a run completes; stays null if the user cancels, the run fails or nothing was
    /// exported.
    /// </summary>
    internal string? ResultPath { get; private set; }
    internal AiUpscaleDialog(Window owner, MediaAsset media)
    {
        this.media = media;
        Window = new(owner, UiStrings.T("KI-Upscaling · Testversion", "AI upscaling · experimental"), 720);
        // A null Color is treated as SDR, because only an explicit IsHdr of true shows HDR10 / PQ.
        Window.Text(Path.GetFileName(media.FilePath) + $" · {media.Width} × {media.Height} · " + (media.Color?.IsHdr == true ? "HDR10 / PQ" : "SDR"));
        Window.Text(UiStrings.T("Lokale Bildverbesserung für Videos, Aufnahmen und undurchsichtige Bilder. NVIDIA RTX erforderlich. HDR10 bleibt im 10-Bit-PQ-Farbraum. Prüfe zuerst einen kurzen Ausschnitt: KI kann feine Strukturen verändern und flimmern lassen.", "Local enhancement for video, recordings and opaque images. Requires NVIDIA RTX. HDR10 stays in 10-bit PQ. Test a short excerpt first: AI can alter fine detail and introduce flicker."));
        settings = new(); Window.Body.Children.Add(settings);
        void Label(string de, string en) => settings.Children.Add(new TextBlock { Text = UiStrings.T(de, en), Margin = new(0, 10, 0, 5) });
        Label("Vergrößerung", "Enlargement");
        // The order of these labels must match the factor array in Size, which looks them up by
        // index; index 1 makes 2× the default.
        scale = new() { ItemsSource = new[] { "1,5×", "2×", "3×", "4×" }, SelectedIndex = 1 };
        settings.Children.Add(scale);
        dimensions = new() { Margin = new(0, 5, 0, 0) }; settings.Children.Add(dimensions);
        scale.SelectionChanged += (_, _) => UpdateDimensions();
        // Called once here so the pixel label is filled before the user changes the selection.
        UpdateDimensions();
        Label("Quelltyp / Verarbeitung", "Source / processing");
        // The position in this list picks a value from the uint array in Export, so both must keep
        // the same order and count.
        quality = new() { ItemsSource = new[] { UiStrings.T("Hochwertige Aufnahme / Gameplay · ausgewogen", "High-quality recording / gameplay · balanced"), UiStrings.T("Hochwertige Aufnahme / Grafik · detailliert", "High-quality recording / graphic · detailed"), UiStrings.T("Komprimiertes Video · ausgewogen", "Compressed video · balanced"), UiStrings.T("Komprimiertes Video · detailliert", "Compressed video · detailed") }, SelectedIndex = 0 };
        settings.Children.Add(quality);
        Label("Stärke", "Strength");
        // Snapping limits the value to steps of 0.1; the label below shows it with "P0", so 0.5
        // appears as a whole percentage.
        strength = new() { Minimum = 0, Maximum = 1, Value = .5, TickFrequency = .1, IsSnapToTickEnabled = true };
        settings.Children.Add(strength);
        amount = new() { Text = "50 %" };
        settings.Children.Add(amount);
        strength.ValueChanged += (_, _) => amount.Text = strength.Value.ToString("P0");
        // Only video shows the whole-video option and range fields; for images they stay hidden
        // but unchecked, so Export still parses their default texts.
        whole = new() { Content = UiStrings.T("Ganzes Video verarbeiten", "Process the entire video"), IsChecked = false, Margin = new(0, 14, 0, 5), Visibility = media.Kind == MediaKind.Video ? Visibility.Visible : Visibility.Collapsed };
        settings.Children.Add(whole);
        range = new() { Orientation = Orientation.Horizontal, Visibility = whole.Visibility };
        settings.Children.Add(range);
        range.Children.Add(new TextBlock { Text = UiStrings.T("Start (s)", "Start (s)"), VerticalAlignment = VerticalAlignment.Center });
        start = new() { Text = "0", Width = 95, Margin = new(8, 0, 15, 0) };
        range.Children.Add(start);
        range.Children.Add(new TextBlock { Text = UiStrings.T("Dauer (s)", "Duration (s)"), VerticalAlignment = VerticalAlignment.Center });
        // Defaults to 10 seconds, or to the source duration if that is shorter or unknown; a 4.25
        // s clip gives "4.25". The current culture formats it, matching the parse in Number.
        length = new() { Text = Math.Min(10, media.Duration?.TotalSeconds ?? 10).ToString("0.###", CultureInfo.CurrentCulture), Width = 95, Margin = new(8, 0, 0, 0) };
        range.Children.Add(length);
        // Checking the box disables the range fields rather than hiding them; Export then uses
        // start 0 and passes no length.
        whole.Checked += (_, _) => range.IsEnabled = false; whole.Unchecked += (_, _) => range.IsEnabled = true;
        // Shown only for video sources not flagged as HDR; the white-level field is parsed only
        // while this box is checked, otherwise 203 is sent.
        convertHdr = new() { Content = UiStrings.T("SDR nach HDR10 umrechnen · wie im Projektexport", "Convert SDR to HDR10 · same as project export"), Margin = new(0, 12, 0, 5), Visibility = media.Kind == MediaKind.Video && media.Color?.IsHdr != true ? Visibility.Visible : Visibility.Collapsed };
        settings.Children.Add(convertHdr);
        hdrSettings = new() { Visibility = Visibility.Collapsed };
        settings.Children.Add(hdrSettings);
        hdrSettings.Children.Add(new TextBlock { Text = UiStrings.T("SDR-Referenzweiß · Nits (80–1000)", "SDR reference white · nits (80–1000)") });
        hdrWhite = new() { Text = "203", Margin = new(0, 5, 0, 5) };
        hdrSettings.Children.Add(hdrWhite);
        hdrSettings.Children.Add(new TextBlock { Text = UiStrings.T("Verwendet die bestehende Farbumrechnung nach PQ/BT.2020. Vorhandene HDR-Quellen behalten ihre Helligkeit. Keine zusätzliche KI-Erfindung von HDR-Lichtern.", "Uses the existing conversion to PQ/BT.2020. Existing HDR sources retain their brightness. Does not use AI to invent HDR highlights."), TextWrapping = TextWrapping.Wrap });
        convertHdr.Checked += (_, _) => hdrSettings.Visibility = Visibility.Visible;
        convertHdr.Unchecked += (_, _) => hdrSettings.Visibility = Visibility.Collapsed;
        if (media.Kind == MediaKind.Video) Window.Text(UiStrings.T("Videoausgabe: MP4 / HEVC, ursprüngliche mittlere Bildrate als konstante Bildrate. Ton wird als AAC übernommen. Neue Datei; dein Projekt und die Quelle werden nicht ersetzt. Bei HDR10 werden vorhandene Mastering-Angaben erhalten. Eine zusätzliche Prüfung misst die Helligkeitswerte der gesamten Ausgabe. Dynamische HDR10+/Dolby-Vision-Daten werden nicht übernommen.", "Video output: MP4 / HEVC, source average frame rate as constant frame rate. Audio is encoded to AAC. Creates a new file; source and project are not replaced. HDR10 retains available mastering data. An additional pass measures light levels throughout the output. Dynamic HDR10+ / Dolby Vision data is not copied."));
        install = Window.Button(UiStrings.T("KI-Erweiterung herunterladen …", "Download AI extension …"), () => Install(), null, true);
        Window.Body.Children.Add(bar = new() { Height = 8, Minimum = 0, Maximum = 1 });
        Window.Body.Children.Add(status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12) });
        execute = Window.Button(UiStrings.T("Als neue Datei speichern …", "Save as a new file …"), () => Export(), null, true);
        // Doubles as Cancel: during a job it cancels the token, and Export's finally block then
        // clears the job and restores the label through Refresh.
        close = Window.Button(UiStrings.T("Schließen", "Close"), () => { if (active is null) Window.Close(); else active.Cancel(); }, null, true);
        Window.FixedActions(execute, close);
        // Closing the window during a job is vetoed and the job cancelled; the user must close
        // again once it stops.
        Window.Closing += (_, e) => { if (active is not null) { e.Cancel = true; active.Cancel(); } };
        Refresh();
    }
    (int Width, int Height) Size()
    {
        // Math.Max maps a missing selection (-1) to index 0, which is 1.5×.
        int n = Math.Max(0, scale.SelectedIndex);
        double factor = new[] { 1.5, 2, 3, 4 }[n];
        // Each side is scaled and rounded to the nearest even number: 1920×1080 at 1.5× gives
        // 2880×1620, and a width of 1281 gives 1921.5, then 960.75 after halving, which rounds to
        // 961 and doubles to 1922. Width and Height must have values or this throws.
        return ((int)Math.Round(media.Width!.Value * factor / 2) * 2, (int)Math.Round(media.Height!.Value * factor / 2) * 2);
    }
    void UpdateDimensions() { var size = Size(); if (dimensions is not null) dimensions.Text = $"{size.Width} × {size.Height} px"; }
    void Refresh()
    {
        // The runtime is probed on every call, so the state changes as soon as the extension has
        // been installed.
        bool ready = AiUpscaleRuntime.Find() is not null;
        bool running = active is not null;
        settings.IsEnabled = !running;
        execute.IsEnabled = ready && !running;
        install.IsEnabled = !running;
        install.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        close.Content = running ? UiStrings.T("Abbrechen", "Cancel") : UiStrings.T("Schließen", "Close");
        // Writes a message only when the status is empty, so results, errors and cancellation
        // notes from Export are kept.
        if (!running && status.Text.Length == 0) status.Text = ready ? UiStrings.T("Bereit · optionales NVIDIA-Modul vorhanden.", "Ready · optional NVIDIA module available.") : UiStrings.T("Die optionale Erweiterung fehlt: 416 MiB Download, etwa 700 MiB lokal. Kein Python erforderlich.", "Optional extension missing: 416 MiB download, around 700 MiB locally. Python is not required.");
    }
    Task Install()
    {
        // Refresh runs afterwards either way, hiding the install button and enabling export once
        // the runtime is found.
        if (AiUpscaleInstallDialog.Ensure(Window))
            status.Text = UiStrings.T("Erweiterung geprüft und bereit.", "Extension verified and ready.");
        Refresh();
        // The work above runs synchronously, so a completed task is returned.
        return Task.CompletedTask;
    }
    async Task Export()
    {
        try
        {
            // All values are parsed before the save dialog, so invalid seconds raise
            // InvalidDataException and reach the status text before any file prompt.
            var size = Size();
            bool wholeVideo = whole.IsChecked == true;
            double start = wholeVideo ? 0 : Number(this.start.Text);
            double length = Number(this.length.Text);
            string extension = media.Kind == MediaKind.Image ? ".png" : ".mp4";
            var dialog = new SaveFileDialog { Title = UiStrings.T("KI-Ausgabe speichern", "Save AI output"), Filter = extension == ".png" ? "PNG|*.png" : "MP4|*.mp4", FileName = Path.GetFileNameWithoutExtension(media.FilePath) + "-AI" + extension, DefaultExt = extension, AddExtension = true, OverwritePrompt = true };
            if (dialog.ShowDialog(Window) != true) return;
            // A null length means the whole video. Find is called again here; the export button is
            // enabled only when Refresh found a runtime.
            var request = new AiUpscaleRequest(media.FilePath, dialog.FileName, AiUpscaleRuntime.Find()!, size.Width, size.Height, start, wholeVideo ? null : length, (new uint[] { 17, 18, 2, 3 })[quality.SelectedIndex], (float)strength.Value, ConvertSdrToHdr: convertHdr.IsChecked == true, ReferenceWhiteNits: convertHdr.IsChecked == true ? Number(hdrWhite.Text) : 203);
            // The plan is built before `active` is set, so a failing plan reports its error
            // without the dialog entering the running state.
            var plan = AiUpscalePlan.Create(request, media);
            // `active` must be assigned before Refresh so that the settings lock and Close turns
            // into Cancel.
            active = new(); Refresh(); bar.IsIndeterminate = true; string? hdrReport = null;
            // Progress created on the UI thread runs this callback on that thread, so it can
            // update the controls directly.
            var progress = new Progress<AiUpscaleProgress>(p =>
            {
                if (p.Stage == "processing")
                {
                    bar.IsIndeterminate = false;
                    // Expected frames are the duration multiplied by the value from Rate: at 10 s
                    // and 30 the total is 300, so 150 frames fill half the bar. Images jump
                    // straight to full.
                    bar.Value = plan.Image ? 1 : Math.Clamp(p.Frames / (plan.Duration * AiUpscaleJob.Rate(plan.Rate)), 0, 1);
                    // The divisor has a floor of 0.01 s to avoid dividing by zero at the start.
                    status.Text = UiStrings.T($"{p.Frames:N0} Bilder · {p.Frames / Math.Max(.01, p.Seconds):0.0} FPS · {(plan.Hdr ? "HDR10" : "SDR")}", $"{p.Frames:N0} frames · {p.Frames / Math.Max(.01, p.Seconds):0.0} FPS · {(plan.Hdr ? "HDR10" : "SDR")}");
                }
                else if (p.Stage == "loading") { status.Text = UiStrings.T("KI-Modell und Grafikspeicher werden vorbereitet …", "Preparing AI model and GPU memory …"); }
                else if (p.Stage == "checking") { status.Text = UiStrings.T("Bildanzahl, Dauer und Farbraum werden geprüft …", "Checking frame count, duration and colour space …"); }
                else if (p.Stage == "hdr-measuring")
                {
                    bar.IsIndeterminate = false;
                    // Detail carries the total frame count as text; an unparseable or zero total
                    // leaves the bar empty.
                    bar.Value = long.TryParse(p.Detail, out long count) && count > 0 ? Math.Clamp((double)p.Frames / count, 0, 1) : 0;
                    status.Text = UiStrings.T($"HDR-Helligkeit wird geprüft · {p.Frames:N0} / {p.Detail} Bilder …", $"Checking HDR light levels · {p.Frames:N0} / {p.Detail} frames …");
                    status.Text += Environment.NewLine + (p.Backend == "nvdec-cpu" ? UiStrings.T("GPU-Decodierung · CPU-Messung", "GPU decoding · CPU measurement") : UiStrings.T("CPU-Decodierung · CPU-Messung", "CPU decoding · CPU measurement"));
                }
                else if (p.Stage == "hdr-metadata") { bar.IsIndeterminate = true; status.Text = UiStrings.T("HDR-Angaben werden gespeichert und geprüft …", "Saving and verifying HDR metadata …"); }
                else if (p.Stage == "complete") hdrReport = p.Detail;
            });
            // The job runs with the application's own executable from its base directory and the
            // cancellation token created above.
            await AiUpscaleClient.RunAsync(Path.Combine(AppContext.BaseDirectory, "DalraTra.App.exe"), request, progress, active.Token);
            ResultPath = dialog.FileName; bar.Value = 1; status.Text = UiStrings.T("Fertig · als neue Datei gespeichert:\n", "Done · saved as a new file:\n") + ResultPath + (hdrReport is null ? "" : "\n" + hdrReport);
            // The path is copied into a local so the button opens exactly the file saved in this
            // run.
            string saved = dialog.FileName; Window.Button(UiStrings.T("Ergebnis öffnen ↗", "Open result ↗"), () => Open(saved), null, true);
            Window.Button(UiStrings.T("Vorher / Nachher vergleichen …", "Compare before / after …"), () => Compare(request), null, true);
        }
        catch (OperationCanceledException)
        {
            status.Text = UiStrings.T("Abgebrochen. Die Originaldatei bleibt erhalten.", "Cancelled. The original file is retained.");
        }
        catch (Exception exception) { status.Text = exception.Message; }
        finally
        {
            // Always runs: it ends the running state, stops the indeterminate animation and lets
            // Refresh unlock controls, keeping the current status text.
            active?.Dispose(); active = null; bar.IsIndeterminate = false; Refresh();
        }
    }
    async Task Compare(AiUpscaleRequest request)
    {
        // A single 20-second limit covers the inspection and both frame reads.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            var asset = await new MediaInspector().InspectAsync(request.Output, timeout.Token);
            // Samples half the output duration, capped at 0.5 s; an unknown duration gives 0.5 and
            // a 0.6 s output gives 0.3. Images use 0.
            double offset = media.Kind != MediaKind.Image ? Math.Min(.5, (asset.Duration?.TotalSeconds ?? 1) / 2) : 0;
            // The source frame is offset by the request start so both frames show the same moment
            // of the processed excerpt.
            var before = PausedVideoFrame.ReadAsync(media, request.Start + offset, 720, timeout.Token);
            var after = PausedVideoFrame.ReadAsync(asset, offset, 720, timeout.Token);
            await Task.WhenAll(before, after);
            // The dialog may have been closed while frames were read, so no preview is opened
            // then.
            if (!Window.IsVisible) return;
            var view = new StudioDialog(Window, UiStrings.T("Vorher / Nachher · SDR-Vorschau", "Before / after · SDR preview"), 1100);
            view.Text(UiStrings.T("Beide Bilder zeigen dieselbe Stelle und werden für diesen Vergleich auf SDR abgebildet. HDR-Spitzenhelligkeit bitte in einem HDR-fähigen Player beurteilen.", "Both images show the same point and are mapped to SDR for this comparison. Judge HDR peak luminance in an HDR-capable player."));
            var grid = new UniformGrid { Columns = 2 };
            view.Body.Children.Add(grid);
            foreach (var pair in new[] { (UiStrings.T("Original", "Original"), before.Result), (UiStrings.T("KI-Ausgabe", "AI output"), after.Result) })
            {
                var panel = new StackPanel { Margin = new(6) };
                panel.Children.Add(new TextBlock { Text = pair.Item1, Margin = new(0, 0, 0, 8) });
                panel.Children.Add(new Image { Source = pair.Item2, MaxHeight = 550, Stretch = System.Windows.Media.Stretch.Uniform });
                grid.Children.Add(panel);
            }
            view.Button(UiStrings.T("Schließen", "Close"), () => view.Close(), null, true);
            view.ShowDialog();
        }
        catch (Exception exception) { if (Window.IsVisible) StudioDialog.Info(Window, UiStrings.T("Vergleich", "Comparison"), exception.Message); }
    }
    static double Number(string text)
    {
        // The current culture is used to match the field defaults; NaN and infinities are
        // rejected, and the exception is caught by Export.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) || !double.IsFinite(value))
            throw new InvalidDataException(UiStrings.T("Bitte gültige Sekundenwerte eingeben.", "Please enter valid seconds."));
        return value;
    }
    /// <summary>
    /// Shell execution opens the file with its default associated application.
    /// </summary>
    static void Open(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
}
