/*
 * Runs the video export started from the export button: it checks that no export or live capture
 * is running, asks what to export, gathers render options and a target MP4 path, and renders from
 * a restored copy of the project so the preview stays usable. Every output name, including
 * subtitle sidecars, is reserved up front in an ExportDelivery. All files are first written to a
 * hidden staging folder beside the target. An ExportSession carries the progress dialog's controls
 * and the flags its handlers read. The work itself starts only when the modal dialog raises
 * Loaded, and the outcome string it sets decides the cleanup and the closing buttons.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DalraTra.Core;
using NAudio.CoreAudioApi;

namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        if (armedCapture is not null) { Status = UiStrings.T("Bitte die Live-Capture-Session vor dem Export beenden.", "End the live capture session before exporting."); return; }
        // The preview is paused before any check. Only the path that reaches the progress dialog
        // calls ResumeAfterExport.
        Preview.Pause();
        if (timeline.ClipCount == 0) { StudioDialog.Info(this, "Video Studio", UiStrings.T("Das Projekt ist leer.", "The project is empty.")); return; }
        // Choose returns the index of the picked button: 0 is video and 1 is audio. Any other
        // value, including Cancel, ends the handler at the next check.
        var output = StudioDialog.Choose(this, UiStrings.T("Projekt exportieren", "Export project"), UiStrings.T("Was möchtest du exportieren?", "What would you like to export?"), ["Video · MP4", "Audio · WAV / MP3 / FLAC", UiStrings.T("Abbrechen", "Cancel")]);
        if (output == 1) { await ExportAudioAsync(); return; }
        if (output != 0) return;
        var options = ChooseExportOptions();
        if (options is null) return;
        // Each character that is invalid in a file name becomes '_', and surrounding blanks and
        // trailing dots are removed, e.g. "My:Clip." gives "My_Clip".
        var safeName = string.Concat(ProjectName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "Video";
        if (safeName.Length > 80) safeName = safeName[..80];
        // Reserved device names get a prefix, with or without an extension: "con" becomes
        // "Video-con" and "COM1.old" matches. "COM10" does not match, because the name must end or
        // reach a dot right after the digit.
        if (System.Text.RegularExpressions.Regex.IsMatch(safeName, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) safeName = "Video-" + safeName;
        var dialog = new SaveFileDialog { Title = UiStrings.T("Video speichern", "Save video"), Filter = "MP4-Video|*.mp4", DefaultExt = ".mp4", AddExtension = true, OverwritePrompt = true, FileName = safeName + ".mp4", InitialDirectory = ExistingFolder(preferences.ExportFolder) };
        if (dialog.ShowDialog(this) != true) return;
        var final = Path.GetFullPath(dialog.FileName);
        var root = Path.GetDirectoryName(final)!;
        // A name without the .mp4 extension is refused before the export folder is saved to the
        // preferences.
        if (!Path.GetExtension(final).Equals(".mp4", StringComparison.OrdinalIgnoreCase)) { StudioDialog.Info(this, "Video Studio", UiStrings.T("Bitte eine MP4-Datei wählen.", "Please choose an MP4 filename.")); return; }
        preferences = preferences with { ExportFolder = root }; SavePreferences();
        // The using scope keeps the checkpoint pause for the whole method, through the modal
        // progress dialog. A null result means the user declined, and nothing has been staged yet.
        using var checkpointPause = await ConfirmExportCheckpointAsync();
        if (checkpointPause is null) return;
        // The captured snapshot also supplies the source paths for the delivery and the content
        // hashes checked before rendering.
        var exportSource = CaptureProject();
        // Das Vorschaufenster bleibt lebendig. Exportrahmen werden daher aus einer Projektkopie berechnet;
        // Wiedergabe, Scrubben und Spurstatus greifen nicht mehr auf die Projektinstanz des Exporters zu.
        var exportTimeline = new ProjectTimeline();
        exportTimeline.Restore(exportSource);
        var aiExport = options.AiUpscale ? AiProjectExport.Create(exportTimeline, options) : null;
        // From here on the AI export's own render options replace the user's, so the canvas and
        // frame count below follow them.
        if (aiExport is not null) options = aiExport.RenderOptions;
        var canvas = VideoExport.FrameSize(exportTimeline, options.AspectRatio, options.Resolution);
        var projectCanvas = VideoExport.FrameSize(exportTimeline, VideoAspectRatio.Auto, 1080);
        // The conversion path applies if the options select it or the timeline itself already uses
        // that aspect ratio.
        var canvasConversion = SpotifyCanvas.Selected(exportTimeline, options) || exportTimeline.AspectRatio == VideoAspectRatio.SpotifyCanvas;
        // The name is taken again from the chosen file, so the sidecars match what the user typed,
        // e.g. "Trailer.mp4" gives "Trailer".
        safeName = Path.GetFileNameWithoutExtension(final);
        // The staging folder sits in the target's folder and gets a unique name from a GUID in its
        // 32-digit "N" form.
        var staging = Path.Combine(root, ".albenia-render-" + Guid.NewGuid().ToString("N"));
        var artifacts = new List<string> { Path.GetFileName(final) };
        var subtitleSequence = 0;
        foreach (var subtitleTrack in exportTimeline.Tracks.Where(t => t.Kind == TrackKind.Subtitle && t.Clips.Count > 0))
        {
            // The first non-empty subtitle track uses the bare name. Because the counter is
            // incremented after the test, the second and third tracks get ".subtitles-2" and
            // ".subtitles-3". The writing loop below must produce exactly these names, or
            // publishing will not find them.
            var basePath = subtitleSequence++ == 0 ? safeName : safeName + ".subtitles-" + subtitleSequence;
            if (options.Subtitles is SubtitleOutput.Srt or SubtitleOutput.Both) artifacts.Add(basePath + ".srt");
            if (options.Subtitles is SubtitleOutput.Vtt or SubtitleOutput.Both) artifacts.Add(basePath + ".vtt");
        }
        ExportDelivery? delivery;
        // Building the delivery can fail with an IOException. Its message is shown and the export
        // stops before any folder is created.
        try { delivery = new ExportDelivery(root, artifacts, exportSource.Sources.Select(source => source.FilePath)); }
        catch (IOException failure) { StudioDialog.Info(this, "Video Studio", failure.Message); return; }
        // Only existing files whose names contain ".subtitles-" get this extra prompt. Any answer
        // other than Replace ends the export before anything is written.
        var replaceable = delivery.Existing.Where(path => Path.GetFileName(path).Contains(".subtitles-", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (replaceable.Length > 0 && StudioDialog.Choose(this, UiStrings.T("Untertiteldateien ersetzen?", "Replace subtitle files?"), string.Join(Environment.NewLine, replaceable), [UiStrings.T("Ersetzen", "Replace"), UiStrings.T("Abbrechen", "Cancel")]) != 0) return;
        var dialogWindow = new StudioDialog(this, UiStrings.T("Video wird exportiert", "Exporting video"), 650);
        // The session holds the dialog's controls and the export state its progress handlers read.
        var session = new ExportSession { owner = this, progressDialog = dialogWindow, options = options, final = final, root = root, staging = staging, safeName = safeName, delivery = delivery, exportTimeline = exportTimeline, aiExport = aiExport, canvas = canvas, projectCanvas = projectCanvas, canvasConversion = canvasConversion };
        // The displayed duration and the frame count below come from the live timeline, not from
        // the export copy.
        dialogWindow.Text(UiStrings.T("Gesamtprojektlänge: ", "Total project duration: ") + VideoExport.Time(timeline.End, '.'));
        var frames = session.frames = new TextBlock();
        dialogWindow.Body.Children.Add(frames);
        var speeds = session.speeds = new ExportSpeedPanel(); dialogWindow.Body.Children.Add(speeds);
        var sectionLabel = session.sectionLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 4), Visibility = Visibility.Collapsed }; dialogWindow.Body.Children.Add(sectionLabel);
        var hardwarePanel = session.hardwarePanel = new ExportHardwarePanel(); dialogWindow.Body.Children.Add(hardwarePanel);
        session.latestHardware = null; session.diagnostics = null; session.hardwareSample = null; session.lastHardwareSample = -2;
        // The frame count is computed differently when the canvas conversion is selected. "N0"
        // formats it with group separators.
        var totalFrames = session.totalFrames = SpotifyCanvas.Selected(timeline, options) ? SpotifyCanvas.Frames(timeline.End, options.FramesPerSecond) : ExportMetrics.Frames(timeline.End, options.FramesPerSecond); frames.Text = "0 / " + totalFrames.ToString("N0") + UiStrings.T(" Bilder", " frames");
        session.elapsed = new Stopwatch(); session.phaseProgress = null; session.preparingLayer = true; session.finished = false; session.finalizing = false; session.renderFinished = false; session.phaseWatch = new Stopwatch(); session.phaseSpeed = new();
        var timing = session.timing = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) }; dialogWindow.Body.Children.Add(timing);
        var backendNotice = session.backendNotice = new ExportBackendNotice(); dialogWindow.Body.Children.Add(backendNotice);
        session.currentLayer = null;
        // The one-second timer runs on the dispatcher, so the session's tick handler can update
        // the timing text directly.
        session.timingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        session.timingTimer.Tick += session.TimingTick;
        var label = session.label = new TextBlock { Text = UiStrings.T("Vorbereiten …", "Preparing …"), TextWrapping = TextWrapping.Wrap }; dialogWindow.Body.Children.Add(label);
        // Only title and graphic clips are prepared as separate layers. Their count sizes the
        // stage progress display.
        var layers = session.layers = exportTimeline.AllClips.Where(c => c.Source.Kind is MediaKind.Title or MediaKind.Graphic).ToArray();
        var stages = session.stages = new ExportStageProgress(layers.Length); dialogWindow.Body.Children.Add(stages);
        var cancel = session.cancel = new CancellationTokenSource();
        try {
        // The outcome starts as "failed", so any exit that reaches neither the success line nor
        // the cancellation branch counts as a failure.
        session.running = true; session.cancelled = false; session.cleaning = false; session.outcome = "failed";
        // The button's action cancels the token and marks the stop as the user's; the session's
        // click handler then reports the cleanup and disables the button.
        Button cancelButton = session.cancelButton = dialogWindow.Button(UiStrings.T("Export abbrechen", "Cancel export"), () => { cancel.Cancel(); session.cancelled = true; frames.Text = UiStrings.T("Export wird abgebrochen …", "Cancelling export …"); });
        cancelButton.Click += session.CancelClicked;
        // The dialog cannot be closed while the export runs. Cancelling goes through the cancel
        // button, so the render is always told.
        dialogWindow.Closing += (_, args) => { if (session.running) args.Cancel = true; };
        SetProjectBusy(true);
        // The work runs from Loaded because ShowDialog below blocks until the dialog closes.
        // Starting here means the progress controls are already on screen.
        dialogWindow.Loaded += async (_, __) => {
            session.elapsed.Start(); session.phaseWatch.Start(); session.timingTimer.Start();
            // Sources that carry a content hash are read once more before rendering.
            var group = new ExportSources { session = session, sources = exportSource.Sources.Where(s => s.ContentHash is not null).ToArray() };
            try {
                // The performance log sits beside Core's render diagnostics.
                session.diagnostics = new ExportDiagnostics(Path.Combine(SettingsDirectory, "Diagnostics"));
                var token = cancel.Token;
                // Generated files stay in a subfolder of the staging folder; only the files named in
                // the delivery sit at its top level, ready to publish.
                var work = Path.Combine(staging, "work");
                // Creating the work folder also creates the staging folder that contains it.
                Directory.CreateDirectory(work);
                for (int i = 0; i < group.sources.Length; i++)
                {
                    var verification = new SourceVerification { source = group.sources[i], entry = new ExportSourceIndex { index = i, group = group } };
                    // The file is hashed again and compared with the stored hash, ignoring case. A
                    // mismatch throws and ends in the failure branch, unless cancellation was
                    // already requested.
                    if (!(await ProjectStorage.HashAsync(verification.source.FilePath, token, verification.ReportVerification)).Equals(verification.source.ContentHash, StringComparison.OrdinalIgnoreCase))
                        throw new IOException(UiStrings.T("Die Quelldatei wurde verändert: ", "The source file was changed: ") + verification.source.FilePath);
                }
                // The last argument passes whether HDR colour output was chosen.
                await PrepareReverseExportAsync(exportTimeline.AllClips, work, token, session.ReportReversePreparation, options.ColorMode == ExportColorMode.Hdr);
                // Text and graphic layers are drawn at the export canvas and already placed, so Core
                // only lays them over the picture.
                var titles = new Dictionary<Guid, string>();
                var positioned = new HashSet<Guid>();
                var regions = new Dictionary<Guid, VideoLayerRegion>();
                foreach (var clip in layers)
                {
                    var layer = new AnimatedLayerProgressHandler { clip = clip, group = group };
                    // Each layer restarts the phase timing and speed, so the speed shown covers
                    // only the current layer.
                    session.currentLayer = clip.Name; session.phaseProgress = null; session.RestartPhase(); stages.BeginLayer(clip.Name);
                    var (path, region) = await PrepareLayerAsync(clip, canvas, options.FramesPerSecond, Path.Combine(work, "layer-" + clip.Id.ToString("N")), session.ScaledAppearance(clip),
                        layer.Report, token, ExportEncoding.IsNvidia(options.Encoder), session.ShowLayerBackend, options.ColorMode == ExportColorMode.Hdr);
                    // Each prepared layer is keyed by clip id. Recording the id in positioned
                    // tells the renderer that the layer is already placed. A region is kept only
                    // when preparation returned one.
                    titles[clip.Id] = path; positioned.Add(clip.Id);
                    if (region is not null) regions[clip.Id] = region;
                    stages.CompleteLayer();
                }
                // Sidecars take the names reserved in the delivery; the video embeds its own SRT copy.
                var subtitles = new List<string>();
                var sequence = 0;
                foreach (var track in exportTimeline.Tracks.Where(t => t.Kind == TrackKind.Subtitle && t.Clips.Count > 0))
                {
                    // Without a chosen profile, WebVTT positioning is used. Each clip's style is
                    // looked up by its id.
                    var (subRip, vtt) = VideoExport.Subtitles(track, options.VttPositioning ?? VttExportProfile.WebVtt, track.Clips.ToDictionary(c => c.Id, session.WebVttStyle));
                    var basePath = Path.Combine(staging, sequence++ == 0 ? safeName : safeName + ".subtitles-" + sequence);
                    if (options.Subtitles is SubtitleOutput.Srt or SubtitleOutput.Both) await File.WriteAllTextAsync(basePath + ".srt", subRip, token);
                    if (options.Subtitles is SubtitleOutput.Vtt or SubtitleOutput.Both) await File.WriteAllTextAsync(basePath + ".vtt", vtt, token);
                    if (!options.EmbedSubtitles) continue;
                    // The counter has already advanced, so the embedded copies are named
                    // embedded-1.srt, embedded-2.srt and so on, inside the work folder, which is
                    // not published.
                    subtitles.Add(Path.Combine(work, "embedded-" + sequence + ".srt"));
                    await File.WriteAllTextAsync(subtitles[^1], subRip, token);
                }
                // The layer phase ends here, and the stage display and phase timing switch to the
                // main render.
                session.preparingLayer = false; session.currentLayer = null; session.phaseProgress = null; session.RestartPhase(); stages.BeginRender();
                // With AI the timeline is rendered to an intermediate first, which the AI pass then
                // turns into the delivered file.
                var rendered = aiExport is null ? Path.Combine(staging, Path.GetFileName(final)) : Path.Combine(work, "ai-intermediate.mp4");
                string ffmpeg = MediaTools.Find("ffmpeg"), ffprobe = MediaTools.Find("ffprobe");
                // Progress<T> is created on the UI thread, so ReportRender calls are posted back
                // to the dispatcher, even though the render runs on a pool thread.
                var render = new Progress<ExportProgress>(session.ReportRender);
                // Task.Run keeps the UI thread free during the render. Route changes are sent to
                // the session through Dispatcher.InvokeAsync, because they may arrive off the UI
                // thread.
                await Task.Run(() => VideoExportRunner.RunAsync(ffmpeg, ffprobe, exportTimeline, options, titles, subtitles, Path.Combine(work, "video.filter"), rendered,
                    positioned, regions, ExportEncoding.IsNvidia(options.Encoder), route => Dispatcher.InvokeAsync(() => session.RouteChanged(route)), render, token), token);
                session.renderFinished = true;
                if (aiExport is not null)
                {
                    var upscale = new AiUpscaleProgressHandler { export = group };
                    // The AI pass reads the intermediate and writes the deliverable into the
                    // staging folder under the final name. If no runtime is found, an empty path
                    // is passed.
                    await aiExport.CompleteAsync(Path.Combine(AppContext.BaseDirectory, "DalraTra.App.exe"), rendered, Path.Combine(staging, Path.GetFileName(final)),
                        AiUpscaleRuntime.Find() ?? "", new Progress<AiUpscaleProgress>(upscale.Report), token);
                    upscale.aiFinished = true;
                }
                // This last check stops a cancellation that arrived after rendering from
                // publishing anything.
                token.ThrowIfCancellationRequested();
                // Publishing moves every finished file to its chosen name; a file it replaces is
                // kept in the staging folder until then.
                delivery.Publish(staging, Path.Combine(staging, "replaced"));
                session.finished = true; stages.Complete();
                frames.Text = totalFrames.ToString("N0") + UiStrings.T(" / ", " / ") + totalFrames.ToString("N0") + UiStrings.T(" Bilder fertig", " frames complete"); label.Text = UiStrings.T("MP4-Video exportiert:", "MP4 export completed:") + Environment.NewLine + final;
                // The folder of the final file is saved again after success.
                preferences = preferences with { ExportFolder = Path.GetDirectoryName(final)! }; SavePreferences();
                session.outcome = "success";
                // After a successful publish, the remaining staging content is removed.
                await ExportTemporaryFiles.RemoveAsync(root, staging);
            } catch (Exception) when (cancel.IsCancellationRequested) {
                session.outcome = "canceled";
                label.Text = UiStrings.T("Export abgebrochen.", "Export cancelled.");
            } catch (Exception failure) {
                label.Text = UiStrings.T("Export fehlgeschlagen:", "Export failed:") + Environment.NewLine + failure.Message;
            } finally {
                // The flags are set before the final timing update, so the last text shows a
                // stopped export. Setting running to false is what lets the Closing handler allow
                // the dialog to close.
                session.running = false; session.cleaning = true; session.finished = true; session.renderFinished = true;
                session.timingTimer.Stop(); session.elapsed.Stop(); session.UpdateTiming();
                // The outcome is recorded in the log before the log is disposed. Both calls are
                // skipped if creating the log failed.
                session.diagnostics?.Complete(session.outcome); session.diagnostics?.Dispose();
                SetProjectBusy(false);
                // The cancel button is disabled once nothing is left to cancel, in every outcome.
                cancelButton.IsEnabled = false;
                // A cancelled export removes its staging folder, as the cancel message promised. A
                // failed one keeps it for a look until the user removes it, and a publish whose
                // rollback could not restore a replaced file must keep it.
                if (session.outcome == "canceled" && !delivery.RecoveryRequired) session.RemoveTemporaryFiles();
                if (session.outcome == "failed" && !delivery.RecoveryRequired) dialogWindow.Button(UiStrings.T("Temporäre Renderdateien entfernen", "Remove temporary render files"), session.RemoveTemporaryFiles, secondary: true);
                // The log and its summary stay available in every outcome.
                if (session.diagnostics?.FilePath is { } log) dialogWindow.Button(UiStrings.T("Leistungsprotokoll öffnen", "Open performance log"), new LogOpener { log = log }.Open, secondary: true);
                if (session.diagnostics?.SummaryPath is { } report && File.Exists(report)) dialogWindow.Button(UiStrings.T("Zusammenfassung öffnen", "Open summary"), new ReportOpener { report = report }.Open, secondary: true);
                // Success offers folder, feedback, donation and a default Done button. Cancel and
                // failure offer only a Close button, each with its own handler on the session.
                if (session.outcome == "success")
                    dialogWindow.FixedActions(dialogWindow.Button(UiStrings.T("Ordner öffnen", "Open folder"), session.OpenFolder),
                        dialogWindow.Button(UiStrings.T("Feedback senden", "Send feedback"), session.OpenFeedback, secondary: true),
                        dialogWindow.Button(UiStrings.T("Spenden", "Donate"), session.OpenDonation, secondary: true),
                        dialogWindow.Button(UiStrings.T("Fertig", "Done"), () => session.DoneClicked(dialogWindow, new RoutedEventArgs()), isDefault: true));
                else if (session.outcome == "canceled")
                    dialogWindow.FixedActions(dialogWindow.Button(UiStrings.T("Schließen", "Close"), () => session.DismissClicked(dialogWindow, new RoutedEventArgs()), isDefault: true));
                else dialogWindow.FixedActions(dialogWindow.Button(UiStrings.T("Schließen", "Close"), () => session.CloseClicked(dialogWindow, new RoutedEventArgs()), isDefault: true));
            } };
        // This call blocks until the user closes the dialog, which the Closing handler allows only
        // once the export has stopped. Preview playback resumes in every case.
        try { dialogWindow.ShowDialog(); }
        finally { Preview.ResumeAfterExport(); }
        await Task.CompletedTask;
        } finally { cancel?.Dispose(); }
    }
}
