/*
 * Runs one recording take. StartAsync starts optional system or process audio, microphone audio
 * and a video/preview capture session, all timed by one shared CaptureClock, and chooses NVENC or
 * CPU encoding from a cached encoder probe. Files starts as the given paths and is later
 * rewritten: preview outputs are dropped when the preview shares the recording graph, and audio
 * paths are replaced by their converted files after stopping. StopAsync creates the stop task once
 * and caches it, so DisposeAsync reuses that same task. If starting fails, the partly started take
 * is disposed and the original exception is rethrown.
 */
using System.Runtime.ExceptionServices;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed class LiveCaptureTake : IAsyncDisposable
{
    private readonly CaptureClock clock;
    private CaptureSession? media;
    private SystemAudioCapture? audio, microphone;
    private Task? stopping;
    private CaptureAudioSettings? audioSettings;
    /// <summary>
    /// The probe runs at most once per process, and every later take awaits the same task;
    /// hdrHardware does the same for H.265 with the HDR flag set.
    /// </summary>
    private static readonly Lazy<Task<EncoderAvailability>> hardware = new(() =>
        ExportEncoding.ProbeAsync(MediaTools.Find("ffmpeg", null), VideoEncoder.H264Nvidia,
            CancellationToken.None, false, 10));
    private static readonly Lazy<Task<EncoderAvailability>> hdrHardware = new(() =>
        ExportEncoding.ProbeAsync(MediaTools.Find("ffmpeg", null), VideoEncoder.H265Nvidia,
            CancellationToken.None, true, 10));
    public bool Muted
    {
        // Write-only: it reaches only the audio captures that currently exist, so it does nothing
        // once FinishAsync has cleared them.
        set
        {
            if (audio is not null) audio.Muted = value;
            if (microphone is not null) microphone.Muted = value;
        }
    }
    /// <summary>
    /// Differs from InitialFiles once shared preview removes the preview paths, or after stopping,
    /// when audio files have been converted.
    /// </summary>
    public CaptureFiles Files { get; private set; }
    public CaptureFiles InitialFiles { get; }
    public byte[]? PreviewFrame => media?.PreviewFrame;
    public bool PreviewEnabled { set { if (media is not null) media.PreviewEnabled = value; } }
    /// <summary>Peak signal level across the active audio streams.</summary>
    public double AudioPeak => Math.Max(audio?.Peak ?? 0, microphone?.Peak ?? 0);
    /// <summary>Signal warning of the microphone stream, if any.</summary>
    public string? SignalWarning => microphone?.SignalWarning;
    public string? Notice { get; private set; }
    /// <summary>Whether this take's video is encoded with NVENC.</summary>
    public bool UsesGpuEncoding { get; private set; }
    public string? EncodingNotice { get; private set; }
    public string? EncodingDetail { get; private set; }
    /// <summary>Whether the preview shares one FFmpeg graph with the video recording.</summary>
    public bool UsesSharedPreview { get; private set; }

    /// <summary>Whether the live preview is rendered on the GPU.</summary>
    public bool GpuPreview => media?.GpuPreview ?? false;

    /// <summary>Why the GPU preview could not be started; <c>null</c> when it runs on the GPU.</summary>
    public string? PreviewFallbackReason => media?.PreviewFallbackReason;

    /// <summary>Elapsed capture time on the shared timeline, like <see cref="CaptureSession.Time"/>.</summary>
    public double Time => clock.Elapsed;
    /// <summary>
    /// A stream that was never started counts as not exited.
    /// </summary>
    public bool HasExited => media?.HasExited == true || audio?.HasExited == true || microphone?.HasExited == true;
    internal bool AudioDeviceInvalidated => audio?.DeviceInvalidated == true
        || microphone?.DeviceInvalidated == true;

    /// <summary>
    /// Instances are created only through StartAsync.
    /// </summary>
    private LiveCaptureTake(CaptureFiles files, CaptureClock clock)
    {
        Files = InitialFiles = files;
        this.clock = clock;
    }

    /// <summary>
    /// Starts every enabled recording stream against one shared capture clock.
    /// </summary>
    public static async Task<LiveCaptureTake> StartAsync(
        CaptureOptions options,
        CaptureFiles files,
        CancellationToken token,
        CaptureClock? clock = null,
        bool muted = false)
    {
        // Options are validated before any stream or probe is started.
        options.Validate();
        var take = new LiveCaptureTake(files, clock ?? new CaptureClock())
        {
            audioSettings = options.AudioSettings
        };
        try
        {
            if (options.ProcessAudio is { } processAudio && files.SystemAudio is not null)
                take.audio = await SystemAudioCapture.StartProcessAsync(
                    processAudio, files.SystemAudio, take.clock, token, muted);
            if (options.SystemAudioDevice is not null && files.SystemAudio is not null)
                take.audio = await SystemAudioCapture.StartAsync(
                    options.SystemAudioDevice, files.SystemAudio, take.clock, token, false, muted);
            if (options.MicrophoneEndpoint is not null && files.Microphone is not null)
                take.microphone = await SystemAudioCapture.StartAsync(
                    options.MicrophoneEndpoint, files.Microphone, take.clock, token, true, muted);
            // A session microphone alone still needs a CaptureSession, but without a picture
            // livePreview is false, so no encoder probe runs.
            if (options.Screen is not null || options.Camera is not null || options.Microphone is not null)
            {
                bool livePreview = options.Screen is not null || options.Camera is not null;
                bool hdr = options.VideoSettings?.ColorMode == CaptureColorMode.PreserveHdr;
                var encoderProbe = hdr ? hdrHardware : hardware;
                // Hardware encoding is tried only with a picture, a supported capture size, and
                // Hardware not set to false (null counts as allowed); otherwise availability stays
                // null and detected is false.
                bool useHardware = livePreview
                    && options.VideoSettings?.Hardware != false
                    && CaptureSession.HardwareVideoSizeSupported(options);
                // WaitAsync lets cancellation stop this wait without cancelling the shared probe,
                // which keeps running for later takes.
                var availability = useHardware
                    ? await encoderProbe.Value.WaitAsync(token)
                    : null;
                bool detected = availability?.Available == true;
                take.UsesGpuEncoding = detected;
                take.EncodingDetail = availability?.Detail;
                // The notice reports the first matching reason, in this order: GPU found, GPU
                // disabled, area too small, probe failed.
                if (livePreview)
                    take.EncodingNotice = detected
                        ? UiStrings.T("Videocodierung: GPU · NVIDIA NVENC", "Video encoding: GPU · NVIDIA NVENC")
                        : options.VideoSettings?.Hardware == false
                            ? UiStrings.T("Videocodierung: CPU · GPU in den Aufnahmeoptionen deaktiviert", "Video encoding: CPU · GPU disabled in capture settings")
                            : !CaptureSession.HardwareVideoSizeSupported(options)
                                ? UiStrings.T("Videocodierung: CPU · Aufnahmebereich zu klein für den GPU-Pfad", "Video encoding: CPU · capture area too small for the GPU path")
                                : UiStrings.T("Videocodierung: CPU · NVIDIA-Encoderprüfung nicht erfolgreich", "Video encoding: CPU · NVIDIA encoder check did not pass");
                // Sharing needs exactly one of screen or camera and no session microphone. For
                // example, screen only gives true, while screen plus camera gives false.
                bool shared = livePreview
                    && options.Microphone is null
                    && (options.Screen is not null) != (options.Camera is not null);
                if (shared && options.Screen is not null
                    && options.VideoSettings?.ColorMode == CaptureColorMode.PreserveHdr)
                    take.EncodingNotice += options.VideoSettings.HdrProcessing ==
                        CaptureHdrProcessing.Cpu
                            ? UiStrings.T(" · HDR-Farben: CPU", " · HDR colour: CPU")
                            : UiStrings.T(" · HDR-Farben: GPU", " · HDR colour: GPU");
                take.UsesSharedPreview = shared;
                // Both the take's Files and the local files passed to the session lose their
                // preview paths, because the preview comes from the recording graph.
                if (shared) take.Files = files = files with { Preview = null, ScreenPreview = null };
                // The with expression passes a modified copy, so the caller's options keep their
                // original values.
                take.media = await CaptureSession.StartAsync(options with
                {
                    Nvidia = detected,
                    LivePreview = livePreview,
                    SharedPreview = shared
                }, files, token, take.clock);
            }
            // A cancellation that arrives after every stream has started still fails the start,
            // and the catch below then disposes the streams.
            token.ThrowIfCancellationRequested();
            return take;
        }
        catch (Exception error)
        {
            // Disposal errors are ignored so the start error is the one that surfaces, rethrown
            // with its original stack trace.
            try { await take.DisposeAsync(); } catch { }
            ExceptionDispatchInfo.Capture(error).Throw();
            throw;
        }
    }

    /// <summary>
    /// Only the first call's duration is used; later calls return the same task and ignore their
    /// argument.
    /// </summary>
    public Task StopAsync(double? duration = null) => stopping ??= FinishAsync(duration);

    private async Task FinishAsync(double? duration)
    {
        // All streams stop concurrently. Only afterwards are the audio captures disposed and
        // cleared, so Muted, AudioPeak and DisposeAsync no longer touch them.
        await Task.WhenAll(
            media?.StopAsync() ?? Task.CompletedTask,
            audio?.StopAsync(duration) ?? Task.CompletedTask,
            microphone?.StopAsync(duration) ?? Task.CompletedTask);
        if (audio is not null)
        {
            await audio.DisposeAsync();
            audio = null;
        }
        if (microphone is not null)
        {
            await microphone.DisposeAsync();
            microphone = null;
        }
        // A conversion failure is recorded in Notice instead of failing the stop. Files keeps the
        // unconverted path for the stream that failed and for any stream not yet converted.
        // OutOfMemoryException still propagates.
        try
        {
            if (Files.Microphone is { } micFile)
                Files = Files with { Microphone = await CaptureAudioEncoding.ConvertAsync(micFile, audioSettings) };
            if (Files.SystemAudio is { } sysFile)
                Files = Files with { SystemAudio = await CaptureAudioEncoding.ConvertAsync(sysFile, audioSettings) };
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Notice = error.Message;
        }
    }

    /// <summary>
    /// The stop runs first, then media, audio and microphone are disposed in that order. Each step
    /// sits in a finally block, so a throw from one still lets the later disposals run.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(); } finally
        {
            try { if (media is not null) await media.DisposeAsync(); } finally
            {
                try { if (audio is not null) await audio.DisposeAsync(); } finally
                {
                    if (microphone is not null) await microphone.DisposeAsync();
                }
            }
        }
    }
}
