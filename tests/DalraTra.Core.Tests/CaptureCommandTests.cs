/*
 * Builds the ffmpeg command the capture window would run for one source, checks it for expected
 * argument fragments, then swaps the Windows-only inputs for lavfi test sources, runs it, and
 * probes the recorded files. Scenario picks a setup by name; Window derives options and reserved
 * files from a CaptureInput the way the window does; WithTestInputs rewrites only the input part
 * of the command. Every scenario writes into one temp folder, which Dispose deletes.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class CaptureCommandTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-capture-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Every screen is 320x180 at 30 fps; a monitor handle is set only for graphics capture, and
    /// the test later expects that 65537 in the gfxcapture filter.
    /// </summary>
    static ScreenCaptureOptions Screen(int x = 0, int y = 0, long window = 0, bool graphics = false, bool region = false) =>
        new(@"\\.\DISPLAY1", x, y, 320, 180, 30, Cursor: true, IsRegion: region, WindowHandle: window, GraphicsCapture: graphics, MonitorHandle: graphics ? 65537 : 0);

    /// <summary>
    /// The options and files the window builds for one source: CaptureInput.Options, reserved
    /// files, and LiveCaptureTake's preview choice (one graph for recording and preview when the
    /// source is a single screen or camera without a DirectShow microphone). No NVIDIA here.
    /// </summary>
    (CaptureOptions Options, CaptureFiles Files) Window(CaptureInput input)
    {
        var registry = new CaptureRegistry(Path.Combine(folder, "captures.json"));
        // ReserveSources returns the reserved files keyed by input id, so the entry for this input
        // is taken directly.
        var files = registry.ReserveSources(Path.Combine(folder, "rec"), "Test", [input], Path.Combine(folder, "preview"), 540)[input.Id];
        var options = input.Options(Path.Combine(folder, "rec"), CapturePerformance.Normal);
        bool live = options.Screen is not null || options.Camera is not null;
        // The preview is shared only without a microphone and with exactly one of screen or camera
        // (the != acts as exclusive or); the recording graph then feeds the preview, so the
        // separate preview files are dropped.
        bool shared = live && options.Microphone is null && (options.Screen is not null) != (options.Camera is not null);
        if (shared) files = files with { Preview = null, ScreenPreview = null };
        return (options with { Nvidia = false, LivePreview = live, SharedPreview = shared }, files);
    }

    (CaptureOptions, CaptureFiles) Scenario(string name)
    {
        var id = Guid.NewGuid();
        var hdr = new CaptureVideoSettings(ColorMode: CaptureColorMode.PreserveHdr);
        switch (name)
        {
            case "display": return Window(new(id, CaptureInputKind.Monitor, "Bildschirm", "display1", Screen()));
            case "region": return Window(new(id, CaptureInputKind.Region, "Bereich", "display1", Screen(100, 50, region: true)));
            case "window": return Window(new(id, CaptureInputKind.Window, "Fenster", "window", Screen(100, 50, window: 4242)));
            case "hdr-original": return Window(new(id, CaptureInputKind.Monitor, "HDR", "display1", Screen(graphics: true), VideoSettings: hdr));
            default:
                // The camera case bypasses Window: it reserves camera and microphone files
                // directly and uses DirectShow device names with a live preview.
                var files = new CaptureRegistry(Path.Combine(folder, "captures.json"))
                    .Reserve(Path.Combine(folder, "rec"), "Test", camera: true, microphone: true, Path.Combine(folder, "preview"), 540);
                return (new CaptureOptions("USB Kamera", "Mikrofon (USB)", new CaptureFormat(320, 180, 30, "yuyv422", null),
                    Path.Combine(folder, "rec"), LivePreview: true), files);
        }
    }

    /// <summary>
    /// Replaces the Windows inputs (gdigrab, DirectShow, Windows Graphics Capture with its
    /// libplacebo PQ step) with lavfi sources of the same size and rate; the rest runs as built.
    /// </summary>
    static List<string> WithTestInputs(IReadOnlyList<string> arguments)
    {
        var result = new List<string>();
        for (var i = 0; i < arguments.Count; i++)
        {
            // Every argument is copied unchanged unless it is "-f" followed by one of the three
            // Windows-side formats.
            if (arguments[i] != "-f" || arguments[i + 1] is not ("gdigrab" or "dshow" or "lavfi")) { result.Add(arguments[i]); continue; }
            var input = arguments.ToList().IndexOf("-i", i);
            var video = "testsrc2=size=320x180:rate=30:duration=1";
            result.AddRange(["-re", "-f", "lavfi", "-i", arguments[i + 1] switch
            {
                "dshow" => video + "[out0];sine=frequency=440:sample_rate=48000:duration=1[out1]",
                "lavfi" => video + ",format=gbrpf32le",
                _ => video
            }]);
            i = input + 1;
        }
        return result;
    }

    [Theory]
    [InlineData("display", "-f gdigrab|-offset_x 0|-video_size 320x180|-i desktop")]
    [InlineData("region", "-offset_x 100|-offset_y 50|-i desktop")]
    [InlineData("window", "-offset_x 0|-offset_y 0|-i hwnd=4242")]
    [InlineData("camera", "-f dshow|-video_size 320x180|-pixel_format yuyv422|-i video=USB Kamera:audio=Mikrofon (USB)")]
    [InlineData("hdr-original", "-f lavfi|-tag:v hvc1|-color_trc smpte2084")]
    public void CaptureCommandRecordsPlayableFilesWithStandInsForWindowsInputs(string scenario, string expected)
    {
        var (options, files) = Scenario(scenario);

        // The window always records against a shared capture clock.
        var arguments = CaptureSession.Arguments(options, files, new CaptureClock());

        var line = string.Join(" ", arguments);
        Assert.All(expected.Split('|'), part => Assert.Contains(part, line));
        // Only graphics-capture sources carry the monitor handle and frame-rate limit in the
        // gfxcapture filter.
        if (options.Screen is { GraphicsCapture: true })
            Assert.Contains("gfxcapture=hmonitor=65537:max_framerate=30", line);
        var (code, errors) = TestFfmpeg.Run([.. WithTestInputs(arguments)]);
        Assert.True(code == 0, line + "\n" + errors);
        // The screen file is probed when there is one, otherwise the camera file.
        var video = ExportMedia.Stream(ExportMedia.Probe(files.Screen ?? files.Camera!), "video");
        Assert.Equal(scenario == "hdr-original" ? "hevc" : "h264", video.GetProperty("codec_name").GetString());
        Assert.Equal(scenario == "hdr-original" ? "yuv420p10le" : "yuv420p", video.GetProperty("pix_fmt").GetString());
        // A proxy exists only when the preview is not shared; it must come out at the 180-pixel
        // source height.
        if ((files.Preview ?? files.ScreenPreview) is { } proxy)
            Assert.Equal(180, ExportMedia.Stream(ExportMedia.Probe(proxy), "video").GetProperty("height").GetInt32());
        if (files.Microphone is { } microphone)
            Assert.Equal("pcm_s24le", ExportMedia.Stream(ExportMedia.Probe(microphone), "audio").GetProperty("codec_name").GetString());
    }
}
