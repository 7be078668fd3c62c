/*
 * Builds a dialog that analyzes an audio cue's volume or bass energy and turns the result into an
 * HDR light curve for the picture/text cue being edited. Create wires up the controls and returns
 * a session that holds the dialog, a getter for the applied result and the analysis routine.
 * Analyze produces an envelope. Each settings change rebuilds a candidate curve from that
 * envelope, and Render shows the candidate on the graph, the cursor readout and the preview
 * brightness. A 33 ms timer plays the curve silently by moving the cursor from a stopwatch. If the
 * user closes the dialog during analysis, the close waits: the token is cancelled and the dialog
 * closes from Analyze's finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

internal static class AudioLightEditor
{
    /// <summary>
    /// Runs the editor modally and, once ShowDialog returns, hands back whatever the session's
    /// result getter reports; that closure holds a value only after Apply is pressed.
    /// </summary>
    internal static AudioLightResult Show(Window owner, AudioLightChoice[] sources, double start,
        double duration, double sourceStart, double sourceRate)
    {
        var session = Create(owner, sources, start, duration, sourceStart, sourceRate);
        session.Dialog.ShowDialog();
        return session.Result();
    }

    /// <summary>
    /// When analyze is null, analysis runs AudioLight.AnalyzeAsync with ffmpeg on a thread-pool
    /// thread. A supplied delegate replaces that path and receives the chosen source, the bass
    /// flag, a progress reporter and the dialog's cancellation token.
    /// </summary>
    internal static AudioLightSession Create(Window owner, AudioLightChoice[] sources, double start,
        double duration, double sourceStart, double sourceRate,
        Func<AudioLightSource, bool, IProgress<double>, CancellationToken,
            Task<AudioLightEnvelope>>? analyze = null)
    {
        var dialog = new StudioDialog(owner, UiStrings.T("Lichtkurve aus Audio", "Light curve from audio"), 720);
        dialog.Text(UiStrings.T(
            $"Analysiert die gewählte Audio-Cue im Projektbereich {start:0.###}–{start + duration:0.###} s. Nur die aktuell bearbeitete Bild-/Text-Cue erhält die Lichtkurve.",
            $"Analyze the selected audio cue over project time {start:0.###}–{start + duration:0.###} s. Only the current picture/text cue receives the light curve."));
        dialog.Text(UiStrings.T(
            "Quelldynamik vor Spurpegel, Blenden und Audioeffekten. Schnitt, Platzierung, Tempo und Rückwärtslauf der Audio-Cue werden berücksichtigt. Lautstärke/Bassenergie ist keine automatische Beat-Erkennung. Alles bleibt auf diesem Gerät.",
            "Source dynamics before track gain, fades and audio effects. Audio trimming, placement, speed and reverse playback are respected. Volume/bass energy is not automatic beat detection. Everything stays on this device."));
        var inputs = new StackPanel();
        dialog.Body.Children.Add(inputs);
        void Label(string de, string en) => inputs.Children.Add(
            new TextBlock { Text = UiStrings.T(de, en), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) });
        Label("Audio-Cue", "Audio cue"); ComboBox source = new() { ItemsSource = sources, SelectedIndex = sources.Length > 0 ? 0 : -1 }; inputs.Children.Add(source);
        Label("Reaktion auf", "Respond to"); ComboBox band = new()
        {
            ItemsSource = new[] { UiStrings.T("Lautstärke", "Volume"), UiStrings.T("Bassenergie · bis 180 Hz", "Bass energy · up to 180 Hz") },
            SelectedIndex = 0
        };
        inputs.Children.Add(band);
        // Initial curve settings. Each number row below replaces this record through a
        // with-expression and then calls Settings to rebuild the candidate.
        var settings = new AudioLightSettings(80, 1000, 0, 0.02, 0.18);
        // Data flows in one direction: analysis fills envelope, Settings derives candidate from
        // envelope plus settings, and Apply copies candidate into result.
        AudioLightEnvelope? envelope = null;
        AudioLightResult? candidate = null;
        AudioLightResult? result = null;
        bool busy = false;
        bool closing = false;
        bool playing = false;
        // During playback the cursor sits at playStart plus the stopwatch's elapsed seconds.
        double playStart = 0;
        var watch = new Stopwatch();
        Button? apply = null;
        Button? analyzeButton = null;
        Button? play = null;
        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        var graph = new HdrLightCurveView { Height = 140, Margin = new Thickness(0, 8, 0, 6) };
        var light = GeneratedHdrPreview.CreateForNits(settings.MinimumNits);
        var preview = new Border { Height = 30, Background = Brushes.White, Effect = light };
        // The floor of 0.01 keeps the slider range non-empty even when duration is zero.
        var cursor = new Slider { Minimum = 0, Maximum = Math.Max(0.01, duration) };
        var stamp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        HdrLightAnimation? displayCurve = null;
        // The cursor holds cue-relative seconds, but the curve is keyed in source time. For
        // example, with sourceStart 10, sourceRate 2 and cursor 1.5, the curve is sampled at 13.
        // The graph uses displayCurve, which is already in cue time.
        void Render()
        {
            if (candidate is null) return;
            double sourceTime = sourceStart + cursor.Value * sourceRate;
            double nits = candidate.Curve.At(sourceTime);
            graph.Curve = displayCurve;
            graph.Time = cursor.Value;
            graph.InvalidateVisual();
            light.Frame(nits, 1, 1, 1);
            stamp.Text = UiStrings.T(
                $"Projektzeit {start + cursor.Value:0.000} s · {nits:0.##} Nits",
                $"Project time {start + cursor.Value:0.000} s · {nits:0.##} nits");
        }
        // Resetting the stopwatch means the next play run counts again from a freshly chosen
        // playStart.
        void StopPlayback()
        {
            playing = false;
            watch.Reset();
            if (play is not null)
                play.Content = UiStrings.T("Lichtprobe abspielen", "Play light sample");
        }
        // The candidate is cleared and Apply/Play are disabled before rebuilding. If Build throws
        // InvalidDataException, no stale curve stays applicable.
        void Settings()
        {
            StopPlayback();
            candidate = null;
            if (apply is not null) apply.IsEnabled = false;
            if (play is not null) play.IsEnabled = false;
            if (envelope is null) return;
            try
            {
                candidate = AudioLight.Build(envelope, settings, sourceStart, sourceRate);
                // Converts keyframes from source time back to cue time with (t − sourceStart) /
                // sourceRate. For example, sourceStart 10 and rate 0.5 put a keyframe at 11 at cue
                // time 2. Only points strictly inside the cue are kept; the two edges are added
                // next, sampled from the curve.
                var inner = candidate.Curve.Frames
                    .Select(p => new HdrLightKeyframe((p.Time - sourceStart) / sourceRate, p.Nits))
                    .Where(p => p.Time > 0 && p.Time < duration);
                displayCurve = new HdrLightAnimation(
                    inner.Append(new HdrLightKeyframe(0, candidate.Curve.At(sourceStart)))
                        .Append(new HdrLightKeyframe(duration, candidate.Curve.At(sourceStart + duration * sourceRate)))
                        .OrderBy(p => p.Time).ToArray());
                Render();
                // Peak RMS is scaled by the sensitivity gain 10^(dB/20) and compared with −48 dBFS
                // (about 0.00398). For example, a peak of 0.003 at +6 dB (gain about 1.995) gives
                // about 0.006, which counts as audible.
                bool audible = candidate.PeakRms * Math.Pow(10, settings.SensitivityDb / 20) > Math.Pow(10, -48.0 / 20);
                notice.Text = !audible
                    ? UiStrings.T("Kein ausreichendes Audiosignal im gewählten Bereich. Eine andere Audio-Cue wählen.",
                        "No sufficient audio signal in this range. Choose another audio cue.")
                    : candidate.Fits
                    ? UiStrings.T(
                        $"{candidate.Curve.Frames.Length} Lichtpunkte · größte Abweichung durch Verdichtung: {candidate.MaximumError:P1} der Lichtspanne.",
                        $"{candidate.Curve.Frames.Length} light keyframes · largest simplification error: {candidate.MaximumError:P1} of the light range.")
                    : UiStrings.T(
                        $"Diese Bewegung benötigt mehr als 128 Lichtpunkte (Abweichung {candidate.MaximumError:P1}). Kürzeren Ziel-Cue oder längeres Ausklingen verwenden.",
                        $"This movement needs more than 128 light keyframes (error {candidate.MaximumError:P1}). Use a shorter target cue or longer release.");
                // Apply needs both an audible signal and a curve that fits. Play stays available
                // so an oversized curve can still be previewed.
                if (apply is not null) apply.IsEnabled = audible && candidate.Fits;
                if (play is not null) play.IsEnabled = true;
            }
            catch (InvalidDataException exception) { notice.Text = exception.Message; }
        }
        // Every value the input reports updates settings and rebuilds the curve immediately. The
        // second callback is a no-op.
        void NumberRow(string de, string en, double value, double minimum, double maximum,
            Action<double> set)
        {
            Label(de, en);
            inputs.Children.Add(LiveNumberInput.Create(value, minimum, maximum, v =>
            {
                set(v);
                Settings();
            }, () => { }));
        }
        NumberRow("Ruhehelligkeit (Nits)", "Resting light (nits)", settings.MinimumNits, 0, 10000,
            v => settings = settings with { MinimumNits = v });
        NumberRow("Spitzenhelligkeit (Nits)", "Peak light (nits)", settings.MaximumNits, 0, 10000,
            v => settings = settings with { MaximumNits = v });
        NumberRow("Empfindlichkeit (dB)", "Sensitivity (dB)", 0, -24, 24,
            v => settings = settings with { SensitivityDb = v });
        Label("Bei schwacher Reaktion Empfindlichkeit erhöhen; bei dauerhaft voller Helligkeit reduzieren.",
            "Increase sensitivity for a weak response; reduce it if light stays at full brightness.");
        NumberRow("Anstieg (ms)", "Attack (ms)", settings.Attack * 1000, 5, 1000,
            v => settings = settings with { Attack = v / 1000 });
        NumberRow("Ausklingen (ms)", "Release (ms)", settings.Release * 1000, 10, 2000,
            v => settings = settings with { Release = v / 1000 });
        dialog.Body.Children.Add(graph);
        dialog.Body.Children.Add(preview);
        dialog.Body.Children.Add(cursor);
        dialog.Body.Children.Add(stamp);
        dialog.Text(UiStrings.T(
            "Lichtprobe ohne Ton · komprimierte SDR-Darstellung. Nach dem Übernehmen gemeinsam mit Audio in der Projektvorschau prüfen. Die Kurve wird gespeichert; nach Audioänderungen neu analysieren. Weitere manuelle Bearbeitung über Lichtkurve bearbeiten.",
            "Silent light sample · tone-mapped SDR view. After applying, check with audio in the project preview. The curve is saved; analyze again after audio changes. Use Edit light curve for further manual changes."));
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0, 4, 0, 4) };
        dialog.Body.Children.Add(progress);
        dialog.Body.Children.Add(notice);
        var cancel = new CancellationTokenSource();
        // The guard makes repeated triggers during a run do nothing and repeats the 0.01–120 s
        // limit, because the session also exposes this method directly.
        async Task Analyze()
        {
            if (busy || source.SelectedItem is not AudioLightChoice choice || duration < 0.01 || duration > 120)
                return;
            StopPlayback();
            busy = true;
            envelope = null;
            candidate = null;
            inputs.IsEnabled = false;
            // The buttons are assigned further down, before any click or session call can reach
            // this point.
            apply!.IsEnabled = false;
            analyzeButton!.IsEnabled = false;
            play!.IsEnabled = false;
            progress.Value = 0;
            notice.Text = UiStrings.T("Audio wird lokal analysiert …", "Analyzing audio locally …");
            // Index 1 of the band list is the bass-energy option.
            bool bass = band.SelectedIndex == 1;
            // Reports that arrive after cancellation or after the run has finished are ignored, so
            // the bar does not jump back.
            var reporter = new Progress<double>(v =>
            {
                if (busy && !cancel.IsCancellationRequested) progress.Value = v * 100;
            });
            try
            {
                // Passing the token to Task.Run also cancels the task if cancellation comes before
                // it starts.
                envelope = await (analyze is not null
                    ? analyze(choice.Source, bass, reporter, cancel.Token)
                    : Task.Run(() => AudioLight.AnalyzeAsync(
                        MediaTools.Find("ffmpeg"), choice.Source, start, duration, bass, reporter, cancel.Token),
                        cancel.Token));
                // An analyzer that completes despite a cancel request still has its envelope
                // dropped here, because this throw goes to the cancelled branch.
                cancel.Token.ThrowIfCancellationRequested();
                progress.Value = 100;
                Settings();
            }
            catch (OperationCanceledException) { notice.Text = UiStrings.T("Analyse abgebrochen.", "Analysis cancelled."); }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // If a listed exception comes from an analysis that was being cancelled, it is
                // reported as a cancellation instead of as the raw error.
                notice.Text = cancel.IsCancellationRequested
                    ? UiStrings.T("Analyse abgebrochen.", "Analysis cancelled.")
                    : exception.Message;
            }
            finally
            {
                busy = false;
                inputs.IsEnabled = true;
                analyzeButton!.IsEnabled = true;
                // A close that was deferred during analysis is retried now. Because busy is false
                // at this point, the Closing handler lets it through.
                if (closing) dialog.Close();
            }
        }
        analyzeButton = dialog.Button(UiStrings.T("Lokal analysieren", "Analyze locally"), async () => await Analyze(), fixedWidth: true);
        play = dialog.Button(UiStrings.T("Lichtprobe abspielen", "Play light sample"), () =>
        {
            if (playing)
            {
                StopPlayback();
                return;
            }
            if (candidate is null) return;
            // If the cursor is already at the end, playback restarts from the beginning.
            playStart = cursor.Value >= duration ? 0 : cursor.Value;
            watch.Restart();
            playing = true;
            play!.Content = UiStrings.T("Lichtprobe pausieren", "Pause light sample");
        }, fixedWidth: true);
        play.IsEnabled = false;
        apply = dialog.Button(UiStrings.T("Lichtkurve übernehmen", "Apply light curve"), () =>
        {
            // Rechecks the state rather than relying only on the button being enabled.
            if (busy || !apply!.IsEnabled || candidate is null) return;
            result = candidate;
            // Setting DialogResult ends the modal loop, and Show then reads the result captured
            // here.
            dialog.DialogResult = true;
        }, fixedWidth: true);
        apply.IsEnabled = false;
        var cancelButton = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, fixedWidth: true);
        dialog.FixedActions(apply, cancelButton);
        // A different source or band makes the current envelope invalid, so both the envelope and
        // the candidate are discarded.
        source.SelectionChanged += (_, _) => ResetSelection();
        band.SelectionChanged += (_, _) => ResetSelection();
        void ResetSelection()
        {
            envelope = null;
            candidate = null;
            apply!.IsEnabled = false;
            play!.IsEnabled = false;
            StopPlayback();
            graph.Curve = null;
            graph.InvalidateVisual();
            stamp.Text = "";
            // The preview falls back to the resting brightness of the current settings.
            light.Frame(settings.MinimumNits, 1, 1, 1);
            notice.Text = UiStrings.T("Neue Auswahl · bitte lokal analysieren.", "Selection changed · analyze locally.");
        }
        // Separates timer-driven cursor moves from user drags. Only a user drag stops playback.
        bool moving = false;
        cursor.ValueChanged += (_, _) =>
        {
            if (!moving) StopPlayback();
            Render();
        };
        // Roughly 30 preview updates per second.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) =>
        {
            if (!playing) return;
            moving = true;
            // Clamped so the cursor stops exactly at the cue's end, which then triggers
            // StopPlayback below.
            cursor.Value = Math.Min(duration, playStart + watch.Elapsed.TotalSeconds);
            moving = false;
            Render();
            if (cursor.Value >= duration) StopPlayback();
        };
        dialog.Loaded += (_, _) => timer.Start();
        // Closing while busy is cancelled and remembered, so the analysis can wind down before the
        // dialog goes away.
        dialog.Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            closing = true;
            cancel.Cancel();
            notice.Text = UiStrings.T("Analyse wird beendet …", "Stopping analysis …");
        };
        // Closed can only be reached when no analysis is running, because Closing waits for that,
        // so disposing the token source here is not followed by further use from Analyze.
        dialog.Closed += (_, _) => { timer.Stop(); cancel.Dispose(); };
        // These initial states keep Analyze disabled when no source overlaps the range or the cue
        // length is outside 0.01–120 s.
        if (sources.Length == 0) { analyzeButton.IsEnabled = false; notice.Text = UiStrings.T(
            "Keine verfügbare Audio-Cue überlappt diesen Bereich.",
            "No available audio cue overlaps this range."); }
        else if (duration < 0.01 || duration > 120)
        {
            analyzeButton.IsEnabled = false;
            notice.Text = UiStrings.T(
                "Erste Ausbaustufe: Ziel-Cue von 0,01 bis 120 Sekunden, maximal 128 Lichtpunkte. Längere Cues zuerst teilen.",
                "Initial version: target cue from 0.01 to 120 seconds, up to 128 light keyframes. Split longer cues first.");
        }
        else notice.Text = UiStrings.T("Quelle wählen und lokal analysieren.", "Choose a source and analyze locally.");
        // The session exposes Analyze, so an analysis can be started without a button click.
        return new(dialog, () => result, Analyze);
    }
}
