/*
 * Starts one capture slot, either as a title reader or as a live capture take, and records the
 * outcome in the slot's state. The slot's Gate lets only one start run per slot at a time, and the
 * finally block always clears Starting, releases the gate and notifies listeners. Before a live
 * take starts, inputs that follow the default audio device are moved to the current device, and
 * window or process-audio inputs get fresh window options. Cancellation leaves the slot Stopped.
 * Other failures store the message, set a retry time two seconds ahead and choose Waiting or
 * Unavailable.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Callback shape taking a monitor handle, a device context, a rectangle passed by reference
    /// and a user value, and returning a bool.
    /// </summary>
    internal delegate bool MonitorCallback(nint monitor, nint dc, ref MonitorRect rect, nint data);

    /// <summary>
    /// Edge coordinates; the field order is the sequential memory layout used when the struct is
    /// passed by reference.
    /// </summary>
    internal struct MonitorRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    enum UpdateCheckState
    {
        NotChecked,
        Checking,
        Current,
        Available,
        Unavailable,
        Development
    }

    async Task StartCaptureSlotAsync(CaptureSlot slot, CancellationToken token, CaptureClock clock, bool beforeTransport, CaptureWindow? resolved, CaptureFiles files)
    {
        // If the token is cancelled while waiting, the exception is thrown before the outer try,
        // so the gate is not released for a wait that never acquired it.
        await slot.Gate.WaitAsync(token);
        try
        {
            try
            {
                CaptureConfiguration? configuration = armedCapture;
                // These early returns change no slot state, but the finally block still releases
                // the gate and notifies.
                if (configuration == null || endingCapture || slot.Take != null || slot.TitleTake != null || slot.State == CaptureInputState.Finishing) return;
                if (FollowsDefaultAudio(captureSlots.Select(s => s.Input), slot.Input))
                {
                    // Microphones ask for the default capture device and other inputs for the
                    // default output; the timeline source is replaced so the track shows the new
                    // device.
                    CaptureAudioOutput? device = SystemAudioCapture.DefaultDevice(slot.Input.Kind == CaptureInputKind.Microphone);
                    if (device != null)
                    {
                        slot.Input = slot.Input with { DeviceId = device.Id, Name = device.Name };
                        timeline.ReplaceCaptureSource(slot.Track, slot.Input);
                    }
                }
                slot.State = CaptureInputState.Starting;
                slot.RequestedEnd = null;
                slot.Error = null;
                slot.RetryDefaultAudio = false;
                slot.Clock = clock;
                slot.Offset = 0;
                // With no timeline start, a title input records no first sample.
                slot.HasTimelineStart = !beforeTransport;
                slot.Start = Preview.CapturePosition(clock);
                // The linked source lets slot.Starting cancel just this start; it is disposed when
                // the block ends.
                using (CancellationTokenSource starting = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    slot.Starting = starting;
                    NotifyCapture();
                    CaptureInput input = slot.Input;
                    if (input.IsTitle)
                    {
                        MediaTitleValue title = await slot.TitleReader.ReadAsync(input, starting.Token);
                        // Discards a title that arrived after the start was cancelled.
                        starting.Token.ThrowIfCancellationRequested();
                        slot.TitleTake = new TitleCaptureTake();
                        slot.TitleText = title.Text;
                        slot.DisplayedTitle = null;
                        if (slot.HasTimelineStart) slot.TitleTake.Sample(slot.Start, title.Text);
                        slot.State = CaptureInputState.Live;
                        return;
                    }
                    if (input.IsProcessAudio)
                    {
                        // An unresolved window throws, and the general catch then turns that into
                        // Waiting or Unavailable.
                        CaptureWindow window = resolved ?? CaptureDesktop.ResolveWindow(input)
                            ?? throw new IOException(UiStrings.T("Warte auf die freigegebene Audio-Anwendung.", "Waiting for the approved audio application."));
                        // Any older identity with the same handle is dropped before the current
                        // one is appended, so each handle appears once and the newest comes last.
                        input = input with
                        {
                            Screen = window.Options(30, false),
                            WindowIdentities = [.. (input.WindowIdentities ?? []).Where(w => w.Handle != window.Handle), new CaptureWindowIdentity(window.Handle, window.ProcessId)]
                        };
                    }
                    // Keeps the input's own fps and cursor settings and takes fresh geometry from
                    // the resolved or refreshed window.
                    if (input.Kind == CaptureInputKind.Window)
                        input = input with { Screen = resolved != null ? resolved.Options(input.Screen.Fps, input.Screen.Cursor) : CaptureDesktop.Refresh(input) };
                    slot.Input = input;
                    activeCaptureStorage?.Track(files);
                    slot.Take = await LiveCaptureTake.StartAsync(
                        input.Options(CaptureWriteFolder, configuration.Performance) with
                        {
                            PreviewFps = configuration.PreviewFps,
                            LivePreviewHeight = configuration.LivePreviewHeight,
                            PreviewInitiallyEnabled = LivePreviewEnabled
                        },
                        files, starting.Token, clock, slot.Muted);
                    // Preview and mute are applied again because they may have changed while
                    // StartAsync was awaited.
                    slot.Take.PreviewEnabled = LivePreviewEnabled;
                    slot.Take.Muted = slot.Muted;
                    slot.State = CaptureInputState.Live;
                }
            }
            catch (OperationCanceledException)
            {
                slot.State = CaptureInputState.Stopped;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                slot.Error = error.Message;
                // A retry on the default device is flagged only when the error says the device was
                // invalidated.
                slot.RetryDefaultAudio = FollowsDefaultAudio(captureSlots.Select(s => s.Input), slot.Input) && SystemAudioCapture.IsDeviceInvalidated(error);
                // A window-following input whose window is gone waits; any other failure makes the
                // input Unavailable.
                slot.State = slot.Input.FollowsWindow && CaptureDesktop.ResolveWindow(slot.Input) == null ? CaptureInputState.Waiting : CaptureInputState.Unavailable;
                slot.RetryAfter = DateTime.UtcNow.AddSeconds(2);
                Status = slot.Input.Name + ": " + error.Message;
                CaptureProblem(slot, error.Message);
            }
        }
        finally
        {
            slot.Starting = null;
            slot.Gate.Release();
            NotifyCapture();
        }
    }
}
