/*
 * Adds a level meter, a hint and a test button to a dialog. The button opens a meter-only capture
 * of the selected device for ten seconds without saving anything. For an output device it also
 * plays a short tone on that device, so the meter has a signal to show. StopAsync performs the
 * teardown and is shared by the button, the timer and the dialog's close event. A busy flag and a
 * cancellation source stop overlapping starts and any start after the dialog has closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Threading;
using System.Threading.Tasks;

namespace DalraTra.App;

/// <summary>Brief non-capturing meter for audio recording options.</summary>
internal static class CaptureAudioTest {
    /// <summary>Adds a meter and disposable test controls.</summary>
    internal static void Add(StudioDialog dialog, Func<CaptureAudioOutput?> selected, bool microphone) {
        DispatcherTimer? timer = null;
        SystemAudioCapture? capture = null;
        WasapiOut? sound = null;
        MMDevice? device = null;
        var hint = new TextBlock { Text = UiStrings.T("Test ohne gespeicherte Aufnahme. Mikrofon wird nicht wiedergegeben.", "Test without saving a recording. Microphone monitoring is off."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
        var meter = new ProgressBar { Minimum = 0, Maximum = 100, Height = 9, Margin = new(0, 8, 0, 6) };
        dialog.Body.Children.Add(meter);
        dialog.Body.Children.Add(hint);
        timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        // The handler passed here is empty; the real Click handler is attached below, where it can
        // reach StopAsync and the shared locals.
        var test = dialog.Button(microphone ? UiStrings.T("Mikrofon testen · 10 Sekunden", "Test microphone · 10 seconds") : UiStrings.T("PC-Ton testen · Testklang abspielen", "Test system audio · play test sound"), () => { });
        var busy = false;
        var lifetime = new CancellationTokenSource();
        var until = DateTime.MinValue;
        // Clears the capture field before awaiting its disposal, so a timer tick during the await
        // reads no capture and a peak of 0; disposal errors are shown in the hint.
        async Task StopAsync() {
            timer.Stop();
            var previous = capture;
            capture = null;
            sound?.Dispose();
            sound = null;
            device?.Dispose();
            device = null;
            if (previous is not null) try {
                await previous.DisposeAsync();
            } catch (Exception error) {
                hint.Text = error.Message;
            }
        }
        test.Click += async (_, _) => {
            if (busy || lifetime.IsCancellationRequested) return;
            busy = true;
            test.IsEnabled = false;
            try {
                // Ends any running test first, so restarting never leaves two captures or tones
                // open.
                await StopAsync();
                var input = selected() ?? throw new InvalidOperationException(UiStrings.T("Bitte ein Audiogerät auswählen.", "Please select an audio device."));
                capture = await SystemAudioCapture.MeterAsync(input.Id, microphone, lifetime.Token);
                // If the dialog closed while MeterAsync was pending, throwing here routes to the
                // catch, which disposes the just-opened capture.
                lifetime.Token.ThrowIfCancellationRequested();
                until = DateTime.UtcNow.AddSeconds(10);
                hint.Text = UiStrings.T("Test läuft … bitte sprechen oder Ton abspielen.", "Testing … speak or play audio.");
                timer.Start();
                if (!microphone) {
                    using var enumerator = new MMDeviceEnumerator();
                    device = enumerator.GetDevice(input.Id);
                    sound = new WasapiOut(device, AudioClientShareMode.Shared, false, 100);
                    // Plays a 660 Hz sine at 48 kHz stereo with gain 0.12 for 0.7 s, through a
                    // shared-mode stream with 100 ms latency.
                    sound.Init(new SignalGenerator(48000, 2) { Frequency = 660, Gain = 0.12, Type = SignalGeneratorType.Sin }.Take(TimeSpan.FromSeconds(0.7)).ToWaveProvider());
                    sound.Play();
                }
            } catch (OperationCanceledException) {
                await StopAsync();
            } catch (Exception error) {
                await StopAsync();
                hint.Text = error.Message;
            } finally {
                busy = false;
                // After the dialog has closed, the button stays disabled.
                if (!lifetime.IsCancellationRequested) test.IsEnabled = true;
            }
        };
        timer.Tick += async (_, _) => {
            if (DateTime.UtcNow >= until) { await StopAsync(); hint.Text = UiStrings.T("Test beendet. Es wurde keine Datei gespeichert.", "Test finished. No file was saved."); return; }
            var peak = capture?.Peak ?? 0;
            // Maps −60 to 0 dBFS onto 0 to 100. Example: a peak of 0.1 is −20 dBFS, and (−20 + 60)
            // / 60 × 100 ≈ 67. A peak of 1 gives 100; anything at or below 0.001 gives 0.
            meter.Value = peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) + 60) / 60 * 100, 0, 100);
            // Peaks at or below 0.0001 (−80 dBFS) count as no signal.
            hint.Text = peak > 0.0001 ? $"{20 * Math.Log10(peak):0} dBFS" : UiStrings.T("Test läuft · kein Signal", "Testing · no signal");
        };
        dialog.Closed += async (_, _) => { lifetime.Cancel(); await StopAsync(); };
    }
}
