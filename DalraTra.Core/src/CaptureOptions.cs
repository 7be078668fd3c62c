/*
 * Holds the records that describe one recording request: a camera format, a per-process audio
 * target, and the full option set. Validate throws InvalidDataException on the first inconsistent
 * or out-of-range option it finds, after delegating checks to the nested screen, video and audio
 * settings. PreviewHeight adjusts a preview height to suit the performance mode.
 */
namespace DalraTra.Core;

public sealed record CaptureFormat(int Width, int Height, double Fps, string? PixelFormat, string? Codec)
{
    /// <summary>
    /// Shows the pixel format, or the codec when the pixel format is null; for example 1920, 1080,
    /// 29.97, "nv12" gives "1920 × 1080 · 29.97 FPS · nv12".
    /// </summary>
    public override string ToString() => $"{Width} × {Height} · {Fps:0.###} FPS · {PixelFormat ?? Codec}";
}

public sealed record ProcessAudioTarget(int ProcessId, bool Exclude = false);

public sealed record CaptureOptions(
    string? Camera,
    string? Microphone,
    CaptureFormat? Format,
    string Folder,
    CapturePerformance Performance = CapturePerformance.Normal,
    ScreenCaptureOptions? Screen = null,
    string? SystemAudioDevice = null,
    string? MicrophoneEndpoint = null,
    CaptureVideoSettings? VideoSettings = null,
    CaptureAudioSettings? AudioSettings = null,
    bool Nvidia = false,
    bool LivePreview = false,
    int PreviewFps = 10,
    int LivePreviewHeight = 540,
    bool SharedPreview = false,
    bool PreviewInitiallyEnabled = true,
    ProcessAudioTarget? ProcessAudio = null)
{
    /// <summary>
    /// In Performance mode, 540 or 720 gives 540 and anything else gives 720 (1080 → 720). Ultra
    /// always gives 540. Other modes turn 0 into 1080 and keep any other value.
    /// </summary>
    public int PreviewHeight(int current) => Performance == CapturePerformance.Performance
        ? (current == 540 || current == 720 ? 540 : 720)
        : Performance == CapturePerformance.Ultra ? 540 : current == 0 ? 1080 : current;

    public void Validate()
    {
        // At least one of the six sources must be set; a Format or Folder alone does not count.
        if (Camera is null && Microphone is null && Screen is null && SystemAudioDevice is null && MicrophoneEndpoint is null && ProcessAudio is null) throw new InvalidDataException("Select a recording source.");
        // Process audio needs a positive id and cannot be combined with SystemAudioDevice or
        // MicrophoneEndpoint, though it can be combined with Microphone.
        if (ProcessAudio is { ProcessId: <= 0 } || ProcessAudio is not null && (SystemAudioDevice is not null || MicrophoneEndpoint is not null)) throw new InvalidDataException("Choose a valid separate application audio source.");
        Screen?.Validate();
        VideoSettings?.Validate();
        AudioSettings?.Validate();
        // The equality is true when Screen and Camera are both null or both set, so shared preview
        // needs live preview, exactly one of the two, and no Microphone.
        if (SharedPreview && (!LivePreview || Screen is null == (Camera is null) || Microphone is not null)) throw new InvalidDataException("Shared preview requires one video source and separate audio.");
        // Both HDR modes are refused unless Screen uses graphics capture, so camera-only recording
        // stays SDR.
        if (VideoSettings?.ColorMode is CaptureColorMode.PreserveHdr or CaptureColorMode.HdrToSdr && Screen?.GraphicsCapture != true) throw new InvalidDataException("HDR benötigt Windows Graphics Capture für Bildschirm, Fenster oder Bereich / HDR requires Windows Graphics Capture for a display, window or region.");
        // HdrToSdr is still accepted for regions smaller than 16 pixels in either dimension.
        if (VideoSettings?.ColorMode == CaptureColorMode.PreserveHdr && Screen is { } screen && (screen.Width < 16 || screen.Height < 16)) throw new InvalidDataException("HDR-Original benötigt mindestens 16 × 16 Pixel. Für kleinere Bereiche HDR → SDR wählen / HDR originals require at least 16 × 16 pixels. Choose HDR → SDR for smaller regions.");
        if (PreviewFps is not (10 or 15 or 30 or 60)) throw new InvalidDataException("Invalid live preview frame rate.");
        if (LivePreviewHeight is not (540 or 720 or 1080)) throw new InvalidDataException("Invalid live preview resolution.");
        // Endpoint strings must be non-blank, at most 2048 characters, and free of control
        // characters.
        if (SystemAudioDevice is not null && (string.IsNullOrWhiteSpace(SystemAudioDevice) || SystemAudioDevice.Length > 2048 || SystemAudioDevice.Any(char.IsControl))) throw new InvalidDataException("Choose an available audio output device.");
        if (MicrophoneEndpoint is not null && (string.IsNullOrWhiteSpace(MicrophoneEndpoint) || MicrophoneEndpoint.Length > 2048 || MicrophoneEndpoint.Any(char.IsControl))) throw new InvalidDataException("Choose an available microphone.");
        // Device names reject carriage return, line feed and colon, rather than all control
        // characters.
        foreach (var source in new[] { Camera, Microphone })
            if (source is not null && (string.IsNullOrWhiteSpace(source) || source.Length > 2048 || source.IndexOfAny(['\r', '\n', ':']) >= 0)) throw new InvalidDataException("Invalid capture device.");
        // An undefined Performance value produces the same folder message.
        if (!Path.IsPathFullyQualified(Folder) || !Enum.IsDefined(Performance)) throw new InvalidDataException("Choose a local capture folder.");
        // Format is checked only when Camera is set. Each side must be 16 to 16384, fps must be
        // finite from 1 to 240, and pixel format and codec may use only letters, digits and
        // underscore.
        if (Camera is not null && (Format is null || Format.Width < 16 || Format.Width > 16384 || Format.Height < 16 || Format.Height > 16384 || !double.IsFinite(Format.Fps) || Format.Fps is < 1 or > 240 || new[] { Format.PixelFormat, Format.Codec }.Any(v => v is not null && !System.Text.RegularExpressions.Regex.IsMatch(v, "^[a-zA-Z0-9_]+$")))) throw new InvalidDataException("Choose a supported camera format.");
    }
}
