/*
 * Checks two rules of capture sources that need no devices: parsing FFmpeg's DirectShow device
 * listing into cameras and microphones with their alternative names, and detecting PC-audio
 * combinations that would record one sound twice, together with the message shown for each
 * conflict.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class CaptureSourceTests
{
    /// <summary>The device listing of FFmpeg's DirectShow probe on Windows, as it prints it (stderr, CRLF).</summary>
    const string Listing =
        "[dshow @ 0000021c9e6c0a40] \"Integrated Webcam\" (video)\r\n" +
        "[dshow @ 0000021c9e6c0a40]   Alternative name \"@device_pnp_\\\\?\\usb#vid_0c45&pid_6a06&mi_00#6&1d5e5f2a&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global\"\r\n" +
        "[dshow @ 0000021c9e6c0a40] \"OBS Virtual Camera\" (none)\r\n" +
        "[dshow @ 0000021c9e6c0a40]   Alternative name \"@device_sw_{860BB310-5D01-11D0-BD3B-00A0C911CE86}\\{A3FCE0F5-3493-419F-958A-ABA1250EC20B}\"\r\n" +
        "[dshow @ 0000021c9e6c0a40] \"Mikrofon (Realtek(R) Audio)\" (audio)\r\n" +
        "[dshow @ 0000021c9e6c0a40]   Alternative name \"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\\wave_{F7C6A4B2-1234-4C0D-9A1B-1C2D3E4F5A6B}\"\r\n" +
        "dummy: Immediate exit requested\r\n";

    [Fact]
    public void DeviceListingGivesCamerasAndMicrophonesWithTheirAddresses()
    {
        var devices = CaptureDevices.ParseDevices(Listing);

        // The entry of type (none) and the trailing exit line yield no device; the third value is
        // true for the video device and false for the audio one, and each name is paired with the
        // alternative name on the line after it.
        Assert.Equal([
            new CaptureDevice("Integrated Webcam", @"@device_pnp_\\?\usb#vid_0c45&pid_6a06&mi_00#6&1d5e5f2a&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global", true),
            new CaptureDevice("Mikrofon (Realtek(R) Audio)", @"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{F7C6A4B2-1234-4C0D-9A1B-1C2D3E4F5A6B}", false)], devices);
    }

    /// <summary>
    /// A window handle adds screen options and one window identity (handle, handle + 1); a path
    /// lists the application behind it.
    /// </summary>
    static CaptureInput Audio(CaptureInputKind kind, long window = 0, string? path = null) => new(Guid.NewGuid(), kind, kind.ToString(), "endpoint",
        window == 0 ? null : new ScreenCaptureOptions("app", 0, 0, 640, 360, WindowHandle: window),
        WindowIdentities: window == 0 ? null : [new CaptureWindowIdentity(window, (int)window + 1)], ApplicationPaths: path is null ? null : [path]);

    [Theory]
    [InlineData("system app", CaptureAudioConflict.MixedSystem)]
    [InlineData("other other", CaptureAudioConflict.MultipleRemaining)]
    [InlineData("other app app2", CaptureAudioConflict.MultipleAppsWithRemaining)]
    [InlineData("other2 app", CaptureAudioConflict.MismatchedRemaining)]
    [InlineData("other app", CaptureAudioConflict.None)]
    [InlineData("system microphone", CaptureAudioConflict.None)]
    public void PcAudioSourcesNeverRecordASoundTwice(string sources, CaptureAudioConflict expected)
    {
        // "app" and "other" share window 100 and player.exe, while "app2" and "other2" share
        // window 200 and chat.exe, so "other2 app" pairs remaining audio with a different
        // application and "other app" pairs it with the same one.
        var inputs = sources.Split(' ').Select(s => s switch
        {
            "system" => Audio(CaptureInputKind.SystemAudio),
            "microphone" => Audio(CaptureInputKind.Microphone),
            "app" => Audio(CaptureInputKind.ApplicationAudio, 100, @"C:\Apps\player.exe"),
            "app2" => Audio(CaptureInputKind.ApplicationAudio, 200, @"C:\Apps\chat.exe"),
            "other" => Audio(CaptureInputKind.OtherAudio, 100, @"C:\Apps\player.exe"),
            _ => Audio(CaptureInputKind.OtherAudio, 200, @"C:\Apps\chat.exe"),
        }).ToArray();

        var conflict = CaptureAudioRules.Conflict(inputs);

        Assert.Equal(expected, conflict);
        // The window shows German and English in one line, and nothing when the sources agree.
        var message = CaptureAudioRules.Message(conflict);
        // A conflict message must start with a non-space and hold " / " followed by more text.
        if (expected == CaptureAudioConflict.None) Assert.Equal("", message);
        else Assert.Matches(@"^\S.* / \S", message);
    }
}
