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
        Preview.Pause();
        if (timeline.ClipCount == 0) { StudioDialog.Info(this, "Video Studio", UiStrings.T("Das Projekt ist leer.", "The project is empty.")); return; }
        var output = StudioDialog.Choose(this, UiStrings.T("Projekt exportieren", "Export project"), UiStrings.T("Was möchtest du exportieren?", "What would you like to export?"), ["Video · MP4", "Audio · WAV / MP3 / FLAC", UiStrings.T("Abbrechen", "Cancel")]);
        if (output == 1) { await ExportAudioAsync(); return; }
        if (output != 0) return;
        var options = ChooseExportOptions();
        if (options is null) return;
        // Characters that Windows forbids in file names become '_'. Trailing dots are trimmed
        // because Windows drops them from names. For example, "Trip: Day 1." becomes "Trip_ Day
        // 1".
        var safeName = string.Concat(ProjectName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "Video";
        // The name is capped at 80 characters so the default name stays short inside deep folders.
        if (safeName.Length > 80) safeName = safeName[..80];
        // Reserved Windows device names such as "nul" or "COM3.final" are prefixed, giving
        // "Video-nul". This check also catches a device name followed by an extension.
        if (System.Text.RegularExpressions.Regex.IsMatch(safeName, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) safeName = "Video-" + safeName;
        var dialog = new SaveFileDialog { Title = UiStrings.T("Video speichern", "Save video"), Filter = "MP4-Video|*.mp4", DefaultExt = ".mp4", AddExtension = true, OverwritePrompt = true, FileName = safeName + ".mp4", InitialDirectory = ExistingFolder(preferences.ExportFolder) };
        if (dialog.ShowDialog(this) != true) return;
        var final = Path.GetFullPath(dialog.FileName);
        var root = Path.GetDirectoryName(final)!;
        // Only .mp4 targets are accepted. The rest of the export, including subtitle names and
        // publication, assumes an MP4 output path.
        if (!Path.GetExtension(final).Equals(".mp4", StringComparison.OrdinalIgnoreCase)) { StudioDialog.Info(this, "Video Studio", UiStrings.T("Bitte eine MP4-Datei wählen.", "Please choose an MP4 filename.")); return; }
        // The folder is remembered as soon as a target is chosen, so it is kept even if the export
        // is later cancelled or fails.
        preferences = preferences with { ExportFolder = root }; SavePreferences();
        // The pause object returned here stays alive until the method ends. A null result means
        // the checkpoint was not confirmed, so nothing is exported.
        using var checkpointPause = await ConfirmExportCheckpointAsync();
        if (checkpointPause is null) return;
        var exportSource = CaptureProject();
        // Das Vorschaufenster bleibt lebendig. Exportrahmen werden daher aus einer Projektkopie berechnet;
        // Wiedergabe, Scrubben und Spurstatus greifen nicht mehr auf die Projektinstanz des Exporters zu.
        var exportTimeline = new ProjectTimeline();
        exportTimeline.Restore(exportSource);
        // AI upscaling swaps in its own render options. Every size and frame value below must be
        // read from the replaced options.
        var aiExport = options.AiUpscale ? AiProjectExport.Create(exportTimeline, options) : null;
        if (aiExport is not null) options = aiExport.RenderOptions;
        var canvas = VideoExport.FrameSize(exportTimeline, options.AspectRatio, options.Resolution);
        var projectCanvas = VideoExport.FrameSize(exportTimeline, VideoAspectRatio.Original, 1080);
        var canvasConversion = SpotifyCanvas.Selected(exportTimeline, options) || exportTimeline.AspectRatio == VideoAspectRatio.Square;
        // The base name is taken again from the chosen file, so subtitle files follow what the
        // user typed, not the project name.
        safeName = Path.GetFileNameWithoutExtension(final);
        // A GUID makes the staging folder name unique per export, even when several exports share
        // a folder.
        var staging = Path.Combine(root, ".albenia-render-" + Guid.NewGuid().ToString("N"));
        // This list names every file the export may create in the target folder. The video file
        // must stay first.
        var artifacts = new List<string> { Path.GetFileName(final) };
        var subtitleSequence = 0;
        foreach (var subtitleTrack in exportTimeline.Tracks.Where(t => t.Kind == TrackKind.Subtitle && t.Clips.Count > 0))
        {
            // The first non-empty subtitle track uses the video's base name. Later tracks get a
            // number starting at 2, because the counter is incremented before the next name is
            // built. With three tracks and both formats, "Trip" yields Trip.srt/.vtt,
            // Trip.subtitles-2.srt/.vtt and Trip.subtitles-3.srt/.vtt.
            var basePath = subtitleSequence++ == 0 ? safeName : safeName + ".subtitles-" + subtitleSequence;
            if (options.Subtitles is SubtitleOutput.Srt or SubtitleOutput.Both) artifacts.Add(basePath + ".srt");
            if (options.Subtitles is SubtitleOutput.WebVtt or SubtitleOutput.Both) artifacts.Add(basePath + ".vtt");
        }
        ExportDelivery? delivery;
        // Reserving the artifacts can fail on disk or naming conflicts. Such a failure only shows
        // its message and ends the export before any dialog or worker state is touched.
        try { delivery = new ExportDelivery(root, artifacts, exportSource.Sources.Select(source => source.FilePath)); }
        catch (IOException failure) { StudioDialog.Info(this, "Video Studio", failure.Message); return; }
        // The save dialog already asked about overwriting the MP4 itself. Only numbered subtitle
        // files that already exist need a separate confirmation here.
        var replaceable = delivery.Existing.Where(path => Path.GetFileName(path).Contains(".subtitles-", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (replaceable.Length > 0 && StudioDialog.Choose(this, UiStrings.T("Untertiteldateien ersetzen?", "Replace subtitle files?"), string.Join(Environment.NewLine, replaceable), [UiStrings.T("Ersetzen", "Replace"), UiStrings.T("Abbrechen", "Cancel")]) != 0) return;
        var dialogWindow = new StudioDialog(this, UiStrings.T("Video wird exportiert", "Exporting video"), 650);
        dialogWindow.Text(UiStrings.T("Gesamtprojektlänge: ", "Total project duration: ") + VideoExport.Time(timeline.End, '.'));
        var frames = new TextBlock();
        dialogWindow.Body.Children.Add(frames);
        var speeds = new ExportSpeedPanel(); dialogWindow.Body.Children.Add(speeds);
        var sectionLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 4), Visibility = Visibility.Collapsed }; dialogWindow.Body.Children.Add(sectionLabel);
        var hardwarePanel = new ExportHardwarePanel(); dialogWindow.Body.Children.Add(hardwarePanel);
        // Hardware sampling state is reset so samples from an earlier export never appear in this
        // dialog. The value -2 marks that no sample has been taken yet.
        latestHardware = null; diagnostics = null; hardwareSample = null; lastHardwareSample = -2;
        // Spotify canvas output counts frames with its own rule, so the total differs from a plain
        // duration-times-rate count.
        var totalFrames = SpotifyCanvas.Selected(timeline, options) ? SpotifyCanvas.Frames(timeline.End, options.FramesPerSecond) : ExportMetrics.Frames(timeline.End, options.FramesPerSecond); frames.Text = "0 / " + totalFrames.ToString("N0") + UiStrings.T(" Bilder", " frames");
        // All per-export progress flags and timers start fresh. The tick handler and the progress
        // callbacks read these fields, not locals.
        elapsed = new Stopwatch(); phaseProgress = null; preparingLayer = true; finished = false; finalizing = false; renderFinished = false; phaseWatch = new Stopwatch(); phaseSpeed = new();
        var timing = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) }; dialogWindow.Body.Children.Add(timing);
        var backendNotice = new ExportBackendNotice(); dialogWindow.Body.Children.Add(backendNotice);
        currentLayer = null;
        timingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timingTimer.Tick += (_, __) => SampleHardware();
        var label = new TextBlock { Text = UiStrings.T("Vorbereiten …", "Preparing …"), TextWrapping = TextWrapping.Wrap }; dialogWindow.Body.Children.Add(label);
        var layers = exportTimeline.AllClips.Where(c => c.Source.Kind is MediaKind.Title or MediaKind.Graphic).ToArray();
        var stages = new ExportStageProgress(layers.Length); dialogWindow.Body.Children.Add(stages);
        var cancel = new CancellationTokenSource();
        try {
        // The outcome starts as "failed", so any early return counts as a failure unless the
        // success path is reached.
        exportRunning = true; exportCancelled = false; exportCleaning = false; exportOutcome = "failed";
        // Both cancel handlers set the token and the flag. The loops below check the flag as well
        // as the token.
        Button cancelButton = dialogWindow.Button(UiStrings.T("Export abbrechen", "Cancel export"), () => { cancel.Cancel(); exportCancelled = true; frames.Text = UiStrings.T("Export wird abgebrochen …", "Cancelling export …"); }, hide: true);
        cancelButton.Click += (_, __) => { cancel.Cancel(); exportCancelled = true; dialogWindow.Text(UiStrings.T("Export wird abgebrochen. Exportname kann erst nach Bestätigung des Dienstes freigegeben werden.", "Cancelling export. You may use the name again after the service confirms release.")); dialogWindow.Button(UiStrings.T("Exportname wurde freigegeben", "Export name released"), () => dialogWindow.DialogResult = true); };
        // The dialog cannot be closed while the export runs. Cancelling goes through the cancel
        // button, so the worker is always told.
        dialogWindow.Closing += (_, args) => { if (exportRunning) args.Cancel = true; };
        SetProjectBusy(true);
        dialogWindow.Loaded += async (_, __) => {
            try {
                try {
                    // The background helper must be running, at the current protocol version and
                    // able to use recovery checkpoints before any export work is sent.
                    if (backgroundWorkerRequired) {
                        if (!HostedBackendProcess.Running) {
                            if (!(File.Exists(WorkerProtocol.VideoWorkerPath) || File.Exists(AppPaths.Executable("DalraTra.BackendHost.exe")))) throw new InvalidOperationException(UiStrings.T("Die Exporthilfe fehlt. Bitte die Anwendung neu installieren; danach startet der Import erneut.", "The Export helper is missing. Reinstall the app and renew the import request; Export will then start again."));
                            label.Text = UiStrings.T("Exporthilfe wird gestartet …", "Starting the export helper …"); await HostedBackendProcess.StartAsync(minimumVersion: WorkerProtocol.CurrentVersion, minimumVideoRecovery: WorkerProtocol.SupportsRecoveryCheckpoints);
                        } else {
                            label.Text = UiStrings.T("Exporthilfe wird aktualisiert …", "Updating the export helper …"); await HostedBackendProcess.StartAsync(minimumVersion: WorkerProtocol.CurrentVersion, minimumVideoRecovery: WorkerProtocol.SupportsRecoveryCheckpoints); if (!(HostedBackendProcess.Running && HostedBackendProcess.VersionSatisfies(WorkerProtocol.CurrentVersion) && HostedBackendProcess.VideoRecoveryCapability != BackendVideoRecoveryCapability.Legacy)) throw new InvalidOperationException(UiStrings.T("Die Anwendung wurde aktualisiert. Bitte den Import nach dem Neustart ausdrücklich erneut anstoßen; Export startet nicht mit der alten Exporthilfe.", "The app was updated. Renew the import explicitly after restart; Export does not continue with the old helper."));
                        }
                        // Without fresh recovery evidence, the user must agree to the recovery
                        // check. Declining ends the export with its own outcome instead of
                        // starting it.
                        if (HostedBackendProcess.VideoRecoveryCapability != BackendVideoRecoveryCapability.Fresh) if (MessageBox.Show(UiStrings.T("Die laufende Exporthilfe meldet keine frische Bestätigung dieses Binärstands. Zuvor von Windows/Neustart gecancelte Aufgaben können nachträglich geprüft werden. Soll exakt diese Bestätigung für sechs Minuten gestartet und danach frisch bestätigt werden?", "The running export helper lacks fresh restart evidence. Unfinished work cancelled by Windows or a restart can be recovered after this check. Run exactly this confirmation for six minutes and then confirm it again?"), UiStrings.T("Wiederherstellungsnachweis prüfen?", "Check recovery evidence?"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { exportOutcome = "resume_restart_confirmation_cancelled"; exportFailed = true; label.Text = UiStrings.T("Frische Wiederherstellungsbestätigung wurde abgelehnt. Danach kann ggf. erneut bestätigt oder ein neuer Export begonnen werden.", "The fresh recovery confirmation was declined. You can confirm again later or start a new export."); return; }
                    }
                    // The folder is held until the helper reports Ready. Each round shows the
                    // displaced file that blocks delivery, waits for the user, then sends a
                    // confirmation. A cancel at any point drains pending work and stops.
                    label.Text = UiStrings.T("Exportordner wird geprüft …", "Checking export folder …"); token = await backend.OpenExportDelivery(root, delivery.Resume, cancel.Token); if (token.HasValue) for (; ; ) { var progressState = await backend.ExportDeliveryProgress(token.Value, cancel.Token); if (progressState.State == BackendExportDeliveryState.Ready) break; if (exportCancelled) { exportOutcome = "failed"; await DrainAsync(cancel.Token); label.Text = UiStrings.T("Freigabe nicht bestätigt. Belassene Teilartefakte einzeln prüfen; fruestens 6 Minuten nach PID/Systemstart den Export erneut bestaetigen/naechsten Worker abwarten.", "Release was not confirmed. Review any remaining partial artifacts individually; retry/wait for the next worker at least 6 minutes after PID/system start."); return; } label.Text = UiStrings.T("Name folgende Datei aus dem Exportordner; alle anderen Dateien bleiben unberührt:", "Name this file from the export folder; all other files remain untouched:") + Environment.NewLine + progressState.Displaced; dialogWindow.Button(UiStrings.T("Erneut prüfen", "Check again"), () => dialogWindow.DialogResult = false); while (true) { var button = await Dispatcher.InvokeAsync(() => dialogWindow.ShowDialog()); if (button == true) break; }; delivery.Confirm(root); try { await backend.ConfirmExportDelivery(token.Value, cancel.Token); } catch (Exception confirmFailure) { exportFailed = true; exportOutcome = exportOutcome == "canceled" ? "canceled" : "failed"; label.Text = UiStrings.T("Die Bestätigung konnte nicht gesendet werden. Belassene Teilartefakte einzeln prüfen; fruestens 6 Minuten nach PID/Systemstart den Export erneut bestaetigen/naechsten Worker abwarten.", "Confirmation could not be sent. Review any remaining partial artifacts individually; retry/wait for the next worker at least 6 minutes after PID/system start.") + Environment.NewLine + confirmFailure.Message; return; } if (exportCancelled) { await DrainAsync(cancel.Token); label.Text = UiStrings.T("Export wurde abgebrochen. Der Exportordner wurde freigegeben. Belassene Teilartefakte einzeln prüfen.", "Export was cancelled. The export folder was released. Review any remaining partial artifacts individually."); return; } }
                    // A new project snapshot is taken here. The worker then receives the expected
                    // worker instance, start time, capabilities and hardware fingerprint, which
                    // bind the request to the helper checked above.
                    var request = new VideoExportRequest(CaptureProject(), final, options.Resolution, options.FramesPerSecond, options.Quality, options.AudioBitrateKbps, options.AudioSampleRate, options.ColorSpace, options.AspectRatio, options.StaticAspectRatio, options.SnapshotTimes.ToArray(), options.ShapeStarts.ToArray(), options.ClipStarts.ToArray(), TimelineEditPolicy.Unbounded(options.ExportStart, options.ExportEnd, TimelineRangeMode.SharedInAie), options.AdjustmentLayersApplied, options.AudioLayersApplied, options.EffectTimingApplied, options.KeyframeResetApplied, options.MarkerTimingApplied, options.Subtitles, options.AiUpscale, options.OutputRole, options.SpotifyTarget, Model: options.LowLightModel, StabilizationGpuRequired: AppPaths.StabilizationGpuRequired, StabilizationGpuStatus: AppPaths.StabilizationGpu, RecentMediaRoot: AppPaths.RecentMediaFolder, AiProject: aiExport, VideoCodec: options.Codec, ExplicitGpuEncoder: options.PreloadedEncoder, ExpectedNativeWorkerInstance: backend.NativeWorkerInstance, ExpectedNativeWorkerStartedAt: backend.NativeWorkerStartedAt, ExpectedNativeWorkerCapabilities: backend.NativeWorkerCapabilities, ExpectedHardwareFingerprint: options.HardwareFingerprint);
                    // The request is serialized as UTF-8 inside a reservation so the worker
                    // receives one self-contained payload.
                    var reservation = new WorkerExportReservation(WorkerProtocol.VideoReservationMagic, WorkerProtocol.WriteVideoRequestUtf8(request));
                    MaterializeLowLightModel(request);
                    token = await backend.StartVideoExport(reservation, cancel.Token);
                    // When GPU stabilization is required, there is no CPU path. A missing or
                    // unrecognised runtime cancels the export that was just started, before any
                    // frames are encoded.
                    if (request.Options.StabilizationGpuRequired)
                    {
                        var capability = backend.StabilizationCapability;
                        if (capability is null || !capability.Available || !capability.OpenRuntime)
                        {
                            await backend.CancelExport(token.Value, cancel.Token);
                            label.Text = UiStrings.T("GPU-Stabilisierung ist im aktuellen Prüfstand nicht verfügbar/nicht identifiziert. Export ohne CPU-Ersatzpfad abgebrochen; Scriptrollout bzw. VRS-Abstimmung erfolderlich.", "Requested GPU stabilization is unavailable or its runtime was not recognised. Export cancelled without a CPU substitute; script rollout / coordinated VRS state required.");
                            exportOutcome = "failed"; return;
                        }
                        var stabilizationPost = List(timeline.AllClips).Select((clip, i) => new { clip, i }).FirstOrDefault(x => x.clip.Effects.Any(e => e.Enabled && e.Kind == EffectKind.Stabilize));
                        if (stabilizationPost is not null)
                        {
                            // A missing or unparsable runtime proof counts as 0.
                            var runtimeProof = stabilizationPost.clip.Effects.Last(e => e.Kind == EffectKind.Stabilize).Parameters.TryGetValue(BackendRuntime.StabilizationRuntimeProofParameter, out var rawProof) && double.TryParse(rawProof, out var parsedProof) ? parsedProof : 0;
                            // The expected runtime is the quantized proof, clamped to the range
                            // from 0 to the expected GPU runtime. The sidecar must report exactly
                            // this value.
                            var expectedRuntime = Math.Max(0, Math.Min(BackendRuntime.StabilizationExpectedGpuRuntime, WorkerProtocol.QuantizeStabilizationRuntime(runtimeProof)));
                            // Each stabilizer parameter is read at the clip's source start and
                            // clamped to its range, with a fallback default. For example,
                            // max-transform is kept between 0.5 and 160 with a default of 60, and
                            // the other parameters between 0 and 1.
                            var observed = await backend.StabilizeVideoLocallyAsync(GpuLocalDenoise.ToRgb48(stabilizationPost.clip), stabilizationPost.clip.Source.Width, stabilizationPost.clip.Source.Height, Stabilizer.ReferenceIndex, new Stabilizer.Parameters(Stabilizer.Clamp(stabilizationPost.clip.EvaluateLiveParameter(EffectKind.Stabilize, "max-transform", stabilizationPost.clip.SourceStart), .5, 160, 60), Stabilizer.Clamp(stabilizationPost.clip.EvaluateLiveParameter(EffectKind.Stabilize, "align-strength", stabilizationPost.clip.SourceStart), 0, 1, .84), Stabilizer.Clamp(stabilizationPost.clip.EvaluateLiveParameter(EffectKind.Stabilize, "detail-protection", stabilizationPost.clip.SourceStart), 0, 1, .95), Stabilizer.Clamp(stabilizationPost.clip.EvaluateLiveParameter(EffectKind.Stabilize, "edge-safety", stabilizationPost.clip.SourceStart), 0, 1, .55), Stabilizer.Clamp(stabilizationPost.clip.EvaluateLiveParameter(EffectKind.Stabilize, "natural-smoothing", stabilizationPost.clip.SourceStart), 0, 1, .20)), cancel.Token);
                            if (observed.Runtime != expectedRuntime)
                            {
                                await backend.CancelExport(token.Value, cancel.Token);
                                label.Text = UiStrings.T("Sidecar meldet eine unerwartete GPU-Stabilisierungsinstanz. Export ohne neue Instanz abgebrochen.", "Sidecar reported an unexpected GPU stabilization instance. Export cancelled; no new instance started.");
                                exportOutcome = "failed"; return;
                            }
                        }
                    }
                    // Enabled color grades that use a LUT need confirmed accelerated LUT support.
                    // Otherwise the export stops before media encoding.
                    if (request.Options.ColorGrade.Where(track => track.Enabled).SelectMany(track => new FilmSimulationProfile(track, exportTimeline.Project)).Any(track => track.UsesLut))
                    {
                        var capability = await CapabilitiesAsync(cancel.Token);
                        if (!capability.AcceleratedLut)
                        {
                            await backend.CancelExport(token.Value, cancel.Token);
                            label.Text = UiStrings.T("Die Color-LUT-Beschleunigung ist in diesem Sidecar nicht bestätigt. Fail-closed vor der Medienkodierung; keine CPU-Fallback-Kopie wurde erzeugt.", "Accelerated Color LUT support was not confirmed by this sidecar. Fail-closed before media encoding; no CPU fallback copy was created.");
                            exportOutcome = "failed"; return;
                        }
                    }
                } catch (VideoExportArtifactException failure) {
                    FloatingMediaMonitor.Warn(this, UiStrings.T("Videoexport unterbrochen", "Video export interrupted"), failure.Message, failure);
                    exportFailed = true; exportOutcome = "abandoned";
                    // If a cancel was already requested, the user asked for the stop, so only
                    // draining follows and no failure text is shown.
                    if (cancel.IsCancellationRequested || exportCancelled) { await DrainAsync(); return; }
                    label.Text = UiStrings.T("Die Verbindung zur Videohilfe wurde unterbrochen. Ein belassenes Teilartefakt wurde nicht wiederhergestellt.", "The video helper connection was interrupted. A remaining partial artifact was not restored.") + Environment.NewLine + failure.Message; return;
                } catch (OperationCanceledException) {
                    FloatingMediaMonitor.Warn(this, UiStrings.T("Videoexport abgebrochen", "Video export cancelled"), UiStrings.T("Ein belassenes Teilartefakt wurde nicht wiederhergestellt.", "A remaining partial artifact was not restored."));
                    await DrainAsync(); return;
                } catch (Exception failure) {
                    FloatingMediaMonitor.Warn(this, UiStrings.T("Videoexport fehlgeschlagen", "Video export failed"), failure.Message, failure);
                    exportFailed = true; exportOutcome = exportOutcome == "canceled" ? "canceled" : "failed"; label.Text = UiStrings.T("Export abgebrochen oder fehlgeschlagen. Belassene Teilartefakte einzeln prüfen; fruestens 6 Minuten nach PID/Systemstart erneut bestaetigen/naechsten Worker abwarten.", "Export was cancelled or failed. Review any remaining partial artifacts individually; retry/wait for the next worker at least 6 minutes after PID/system start.") + Environment.NewLine + failure.Message; return; }
                backgroundVideoProbe.Evaluate();
                // The video is published only if its metadata was read, the evidence names this
                // exact candidate and the background probe trusts the same path. Any mismatch
                // throws instead of publishing. A cancel detected here gives up the candidate
                // first.
                string[] metadata = []; bool metadataVerified = false; string? candidateComplete = null; try { metadata = (await backend.VideoMetadataAsync(candidatePath, cancel.Token)).ToArray(); metadataVerified = !string.IsNullOrWhiteSpace(token.Value.Evidence) && VideoCandidateEvidenceVerifier.TryQuerySafe(TryHandleVideoCandidateProofQuery, resultToken, token.Value.Evidence, out candidateComplete); } catch { metadata = []; } if (exportOutcome == "canceled" || cancel.IsCancellationRequested) { await (await AbandonVideoCandidateAsync(candidatePath, cancel.Token)).DisposeAsync(); await DrainAsync(cancel.Token); label.Text = UiStrings.T("Export wurde abgebrochen. Der unverändert ausgewählte Exportname ist sofort wieder verfügbar. Offene interne Prüfungen werden im Hintergrund beendet.", "Export was cancelled. The selected export name is available again immediately. Remaining internal checks are being stopped in the background."); return; } var decodedProofCandidate = backgroundVideoProbe.TrustedCandidate(candidatePath); if (!metadataVerified || candidateComplete != candidatePath || decodedProofCandidate != candidatePath) throw new VideoExportArtifactException(UiStrings.T("Output-bezogene Decoder-Freigabe fehlt; Datei wurde nicht als erfolgreich veröffentlicht.", "Output-bound decoder acceptance proof is missing; the file was not published as successful.")); var candidateProof = RequiredCandidateProof("video", token.Value.Evidence!); await publication.Verify(candidateProof, candidatePath, final, state.DeliveryScopes.Video, cancel.Token); deferredCleanup.Add(await DetachCandidateAsync(state, candidatePath, "video")); deferredCleanup.Add(await DetachCandidateAsync(state, publication.ProofPath, "video-proof"));
                // Finalizing moves the candidate to the chosen path. The delivery and journal
                // lists are cleared afterwards, so the release in the finally block does not
                // remove the published file.
                await backend.FinalizeExternalRender(state.Identity, state.WorkFolder, candidatePath, Path.GetFullPath(final), new(state.DeliveryScopes.Video)); Purge(state); removeDeliveries.Clear(); removeJournals.Clear(); frames.Text = totalFrames.ToString("N0") + UiStrings.T(" / ", " / ") + totalFrames.ToString("N0") + UiStrings.T(" Bilder fertig", " frames complete"); speeds.Update(phaseSpeed.AverageFramesPerSecond, phaseSpeed.RecentFramesPerSecond, totalFrames); label.Text = UiStrings.T("MP4-Video exportiert:", "MP4 export completed:") + Environment.NewLine + final;
                preferences = preferences with { ExportFolder = Path.GetDirectoryName(final)! }; SavePreferences();
                phaseSpeed.AddTimed(1, 1, Math.Max(1, phaseWatch.Elapsed.TotalMilliseconds)); speeds.Update(phaseSpeed.AverageFramesPerSecond, phaseSpeed.RecentFramesPerSecond, 1);
                // The source is disposed and set to null here, so the outer finally's
                // null-conditional dispose skips it.
                exportOutcome = "success"; exportRunning = false; cancel.Dispose(); cancel = null!;
            } finally { await release(false); } };
        // This call blocks until the Loaded handler sets exportRunning to false, which lets the
        // dialog close. Preview playback resumes in every case.
        try { dialogWindow.ShowDialog(); }
        finally { Preview.ResumeAfterExport(); }
        await Task.CompletedTask;
        } finally { cancel?.Dispose(); }
    }
}
