using System.Diagnostics;
using System.Text.Json;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class ExportVideoTests : IDisposable
{
    private readonly string folder = ExportMedia.Folder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The export dialog's SDR software route: a video clip, its audio on an audio track, a text
    /// cue rendered to a PNG and a subtitle track. The runner takes the CPU plan, and the sidecars
    /// are the two files VideoExport.Subtitles gives for the subtitle track.
    /// </summary>
    [Fact]
    public async Task RunnerWritesTheTimelineAsMp4WithAudioAndSubtitleSidecars()
    {
        var timeline = await ExportMedia.TimelineAsync(folder, start: 0);
        var options = new VideoExportOptions(FramesPerSecond: 60, Resolution: 720, Speed: EncodingSpeed.Fast, Subtitles: SubtitleOutput.Both);
        var output = Path.Combine(folder, "Export.mp4");
        var reports = new List<ExportProgress>();
        var routes = new List<VideoRenderRoute>();

        var (srt, vtt) = VideoExport.Subtitles(timeline.Tracks.Single(t => t.Kind == TrackKind.Subtitle));
        await File.WriteAllTextAsync(Path.Combine(folder, "Export.srt"), srt);
        await File.WriteAllTextAsync(Path.Combine(folder, "Export.vtt"), vtt);
        await VideoExportRunner.RunAsync("ffmpeg", "ffprobe", timeline, options, ExportMedia.Titles(timeline, folder),
            [Path.Combine(folder, "Export.srt")], Path.Combine(folder, "export.ffscript"), output, new HashSet<Guid>(),
            new Dictionary<Guid, VideoLayerRegion>(), false, routes.Add, new SyncProgress<ExportProgress>(reports.Add), default);

        Assert.False(Assert.Single(routes).UsesGpu);
        var probe = ExportMedia.Probe(output);
        var video = ExportMedia.Stream(probe, "video");
        Assert.Equal((1280, 720, "60/1"), (video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32(),
            video.GetProperty("r_frame_rate").GetString()));
        Assert.Equal("aac", ExportMedia.Stream(probe, "audio").GetProperty("codec_name").GetString());
        Assert.Equal("mov_text", ExportMedia.Stream(probe, "subtitle").GetProperty("codec_name").GetString());
        Assert.Equal(timeline.End, ExportMedia.Duration(probe), 1);
        Assert.Equal(120, ExportMedia.Frames(output));
        // Beside the 4:3 picture the text cue's band shows only while the cue runs (0.5 to 1.5 s).
        Assert.True(ExportMedia.Luma(output, 0.2, "100:100:20:310") < 40);
        Assert.True(ExportMedia.Luma(output, 1, "100:100:20:310") > 100);
        Assert.True(ExportMedia.PeakDb(output, 0.5, 1) > -30);
        var last = reports[^1];
        Assert.Equal((ExportStage.Finalizing, 120L, 120L, 1.0), (last.Stage, last.Frame, last.TotalFrames, last.Fraction));
        // The progress display then shows the stage finishing at 100 %.
        Assert.Equal((0.0, 100), (ExportMetrics.RemainingSeconds(last), ExportMetrics.RenderPercent(last)));
        // The dialog's size range is rough (this easy picture encodes well below it); it promises
        // only that the 192 kbit/s audio comes on top of the video's range.
        var size = ExportMetrics.Estimate(timeline.End, options);
        Assert.True(size.MinimumBytes > 192_000 * timeline.End / 8 && size.MaximumBytes > size.MinimumBytes);
        Assert.Contains("00:00:00,200 --> 00:00:01,800\nHallo", srt.ReplaceLineEndings("\n"));
        Assert.StartsWith("WEBVTT", vtt);
        Assert.Contains("00:00:00.200 --> 00:00:01.800", vtt);
    }

    /// <summary>
    /// The export dialog's encoder check: libx264 (and x265 for 12-bit HDR) passes here, NVENC
    /// needs an NVIDIA GPU this machine lacks, and a missing FFmpeg reads as unavailable. Every
    /// preset's suggested quality passes the dialog's 1 to MaximumQualityValue check.
    /// </summary>
    [Fact]
    public async Task EncoderCheckPassesX264AndNvencNeedsNvidiaHardware()
    {
        Assert.True((await ExportEncoding.ProbeAsync("ffmpeg", VideoEncoder.H264, default, false, 10)).Available);
        Assert.True((await ExportEncoding.ProbeAsync("ffmpeg", VideoEncoder.H265, default, true, 12)).Available);
        var nvenc = await ExportEncoding.ProbeAsync("ffmpeg", VideoEncoder.H264Nvidia, default, false, 10);
        Assert.False(nvenc.Available);
        Assert.NotEmpty(nvenc.Detail);
        Assert.False((await ExportEncoding.ProbeAsync(Path.Combine(folder, "ffmpeg.exe"), VideoEncoder.H264, default, false, 10)).Available);
        Assert.All(Enum.GetValues<VideoEncoder>(), encoder => Assert.All(Enumerable.Range(0, 5),
            preset => Assert.InRange(ExportEncoding.SuggestedQuality(encoder, preset), 1, ExportEncoding.MaximumQualityValue(encoder))));
    }

    /// <summary>
    /// A project over 30 minutes goes to the scene export: the same clips from 1799 s on give
    /// windows cut at their edges, each rendered, frame-checked and joined with the audio mix and
    /// the subtitles.
    /// </summary>
    [Fact]
    public async Task RunnerExportsProjectsOverThirtyMinutesSceneByScene()
    {
        var timeline = await ExportMedia.TimelineAsync(folder, start: 1799);
        var options = new VideoExportOptions(FramesPerSecond: 30, Resolution: 540, Speed: EncodingSpeed.Fast);
        var output = Path.Combine(folder, "Lang.mp4");
        var (srt, _) = VideoExport.Subtitles(timeline.Tracks.Single(t => t.Kind == TrackKind.Subtitle));
        await File.WriteAllTextAsync(Path.Combine(folder, "Lang.srt"), srt);
        var reports = new List<ExportProgress>();

        await VideoExportRunner.RunAsync("ffmpeg", "ffprobe", timeline, options, ExportMedia.Titles(timeline, folder),
            [Path.Combine(folder, "Lang.srt")], Path.Combine(folder, "export.ffscript"), output, new HashSet<Guid>(),
            new Dictionary<Guid, VideoLayerRegion>(), false, _ => { }, new SyncProgress<ExportProgress>(reports.Add), default);

        var probe = ExportMedia.Probe(output);
        var video = ExportMedia.Stream(probe, "video");
        Assert.Equal((960, 540, "30/1"), (video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32(),
            video.GetProperty("r_frame_rate").GetString()));
        Assert.Equal(54030, long.Parse(video.GetProperty("nb_frames").GetString()!));
        Assert.Equal("aac", ExportMedia.Stream(probe, "audio").GetProperty("codec_name").GetString());
        Assert.Equal("mov_text", ExportMedia.Stream(probe, "subtitle").GetProperty("codec_name").GetString());
        Assert.Equal(1801, ExportMedia.Duration(probe), 1);
        Assert.Equal(4, reports.Select(r => r.Section?.Number).Distinct().Count(i => i is not null));
        Assert.Equal((ExportStage.Finalizing, 54030L), (reports[^1].Stage, reports[^1].Frame));
        Assert.True(ExportMedia.Luma(output, 1798, "100:100:430:220") < 40);
        Assert.True(ExportMedia.Luma(output, 1800, "100:100:430:220") > 40);
        Assert.Equal(double.NegativeInfinity, ExportMedia.PeakDb(output, 1797, 1));
        Assert.True(ExportMedia.PeakDb(output, 1799.5, 1) > -30);
        Assert.Empty(Directory.GetDirectories(folder));
    }
}

/// <summary>Reports synchronously, so every report has arrived when the awaited export returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

/// <summary>Test media made with FFmpeg's lavfi sources, and ffprobe readings of the results.</summary>
internal static class ExportMedia
{
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dalratra-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Writes output from a lavfi source graph, e.g. Make(path, "testsrc=d=2", "-pix_fmt", "yuv420p").</summary>
    public static string Make(string output, string source, params string[] arguments)
    {
        Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-f", "lavfi", "-i", source, .. arguments, output]);
        return output;
    }

    /// <summary>
    /// Jobs that find FFmpeg beside the program (MediaTools.Find) get links there to the FFmpeg on
    /// PATH.
    /// </summary>
    public static void Bundle()
    {
        var tools = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg");
        Directory.CreateDirectory(tools);
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var link = Path.Combine(tools, tool + ".exe");
            var target = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(d => Path.Combine(d, tool)).First(File.Exists);
            try { if (!File.Exists(link)) File.CreateSymbolicLink(link, target); }
            catch (IOException) when (File.Exists(link)) { }
        }
    }

    public static string Run(string tool, IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + " failed: " + error.Result);
        return text;
    }

    public static JsonElement Probe(string file) => JsonDocument.Parse(Run("ffprobe",
        ["-v", "error", "-show_format", "-show_streams", "-of", "json", file])).RootElement;

    public static JsonElement Stream(JsonElement probe, string type) =>
        probe.GetProperty("streams").EnumerateArray().Single(s => s.GetProperty("codec_type").GetString() == type);

    public static double Duration(JsonElement probe) =>
        double.Parse(probe.GetProperty("format").GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Mean luma (0-255) of a crop w:h:x:y of the frame at the given second.</summary>
    public static double Luma(string file, double seconds, string crop) => double.Parse(Run("ffmpeg",
            ["-v", "error", "-ss", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", file, "-frames:v", "1",
             "-vf", $"crop={crop},format=yuv444p,signalstats,metadata=print:key=lavfi.signalstats.YAVG:file=-", "-f", "null", "-"])
        .Split('\n').First(l => l.StartsWith("lavfi.")).Split('=')[1], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Peak level in dBFS of the span from the given second, negative infinity for silence.</summary>
    public static double PeakDb(string file, double seconds, double duration)
    {
        var value = Run("ffmpeg", ["-v", "error", "-ss", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-t", duration.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", file, "-af",
                "astats=metadata=1:reset=0,ametadata=print:key=lavfi.astats.Overall.Peak_level:file=-", "-f", "null", "-"])
            .Split('\n').Last(l => l.StartsWith("lavfi.")).Split('=')[1];
        return value == "-inf" ? double.NegativeInfinity : double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Counts the decoded video frames.</summary>
    public static long Frames(string file) => long.Parse(Run("ffprobe", ["-v", "error", "-count_frames", "-select_streams", "v:0",
        "-show_entries", "stream=nb_read_frames", "-of", "csv=p=0", file]).Trim());

    /// <summary>
    /// A 2 s project from start on: a video clip, an audio clip, a text cue from 0.5 to 1.5 s and
    /// a subtitle track with one cue. The sources are imported the way the media library does.
    /// </summary>
    public static async Task<ProjectTimeline> TimelineAsync(string folder, double start)
    {
        var inspector = new MediaInspector("ffprobe");
        var video = await inspector.InspectAsync(Make(Path.Combine(folder, "clip.mp4"), "testsrc=s=320x240:r=30:d=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p"));
        var tone = await inspector.InspectAsync(Make(Path.Combine(folder, "tone.wav"), "sine=f=440:r=48000:d=2"));
        await File.WriteAllTextAsync(Path.Combine(folder, "subtitles.srt"), "1\n00:00:00,200 --> 00:00:01,800\nHallo\n");
        var subtitles = await inspector.InspectAsync(Path.Combine(folder, "subtitles.srt"));
        var title = new MediaAsset(Path.Combine(folder, "title.txt"), MediaKind.Title, VideoCodec: "TEXT",
            TextDocument: new TextDocument([new TextCue(0, 1, "Titel")], "Titel"));
        var timeline = new ProjectTimeline();
        timeline.Restore(new StudioProject(7, "Export", [video, tone, subtitles, title],
        [
            new(TrackKind.Video, "Video 1", [new ProjectClip(0, start, 2, null)]),
            new(TrackKind.Audio, "Audio 1", [new ProjectClip(1, start, 2, null)]),
            new(TrackKind.Text, "Text 1", [new ProjectClip(3, start + 0.5, 1, 0)]),
            new(TrackKind.Subtitle, "Untertitel 1", [new ProjectClip(2, start + 0.2, 1.6, 0)])
        ]));
        return timeline;
    }

    /// <summary>The text cue as the window renders it: a half-transparent PNG.</summary>
    public static Dictionary<Guid, string> Titles(ProjectTimeline timeline, string folder) =>
        timeline.AllClips.Where(c => c.Source.Kind == MediaKind.Title).ToDictionary(c => c.Id,
            _ => Make(Path.Combine(folder, "title.png"), "color=c=white@0.5:s=400x100,format=rgba", "-frames:v", "1"));
}
