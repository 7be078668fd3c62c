/*
 * Imports four readable files and one unreadable file through the media library. Each added asset
 * is recorded and placed on its own track. The test then checks the probed metadata, the failure
 * report and the tracks the timeline built. The media are made with FFmpeg's lavfi sources in a
 * temporary folder.
 */
using System.Diagnostics;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>The window's ImportFilesAsync: MediaLibrary.ImportAsync over ffprobe, each asset placed with AddOnOwnTrack.</summary>
public sealed class MediaImportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with everything in
    /// it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-import-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Makes a small media file with ffmpeg's lavfi sources.</summary>
    async Task<string> Make(string name, params string[] arguments)
    {
        var path = Path.Combine(folder, name);
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // The quiet and overwrite flags come first and the output path last, after the caller's
        // arguments.
        foreach (var argument in new[] { "-v", "error", "-y" }.Concat(arguments).Append(path)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting for exit, so a full pipe cannot stall
        // the process.
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // On failure, FFmpeg's error text becomes the assertion message.
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    [Fact]
    public async Task ImportsMediaOntoOwnTracks()
    {
        var video = await Make("clip.mp4",
            "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2", "-f", "lavfi", "-i", "sine=frequency=440:duration=2",
            "-ac", "2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709",
            "-c:a", "aac", "-shortest");
        var wav = await Make("tone.wav", "-f", "lavfi", "-i", "sine=frequency=440:duration=1.5", "-ac", "1", "-ar", "48000");
        var png = await Make("still.png", "-f", "lavfi", "-i", "testsrc=size=64x48", "-frames:v", "1");
        var srt = Path.Combine(folder, "song.srt");
        // The two cues run from 1 to 2 s and from 3 to 4.5 s, which later become clips (1, 1) and
        // (3, 1.5).
        await File.WriteAllTextAsync(srt, "1\n00:00:01,000 --> 00:00:02,000\nEins\n\n2\n00:00:03,000 --> 00:00:04,500\nZwei\n");
        var broken = Path.Combine(folder, "broken.mp4");
        // Plain text under an .mp4 name gives the inspector a file it cannot read.
        await File.WriteAllTextAsync(broken, "no video here");

        // A fresh timeline, as the window holds before anything was opened or restored.
        var timeline = new ProjectTimeline();
        var assets = new List<MediaAsset>();
        var library = new MediaLibrary(new MediaInspector("ffprobe"));
        // The callback runs for each asset that is added; the test relies on the assets arriving
        // in the order video, tone, still.
        var report = await library.ImportAsync([video, wav, png, srt, broken], asset => { assets.Add(asset); timeline.AddOnOwnTrack(asset); });

        // Four of the five files are added, and broken.mp4 is the only failure.
        Assert.Equal(4, report.Added);
        var failure = Assert.Single(report.Failures);
        Assert.Equal(("broken.mp4", "Die Datei konnte nicht gelesen werden. Sie ist möglicherweise beschädigt oder nicht unterstützt."), (failure.FileName, failure.Reason));

        var (clip, tone, still) = (assets[0], assets[1], assets[2]);
        Assert.Equal((MediaKind.Video, 320, 240, 25d, "h264", "aac", 2), (clip.Kind, clip.Width, clip.Height, clip.FrameRate, clip.VideoCodec, clip.AudioCodec, clip.Channels));
        Assert.Equal(2, clip.Duration!.Value.TotalSeconds, 1);
        Assert.Equal(new FileInfo(video).Length, clip.FileSize);
        Assert.Equal(("bt709", "bt709", "bt709", "yuv420p", 8), (clip.Color!.Primaries, clip.Color.Transfer, clip.Color.Matrix, clip.Color.PixelFormat, clip.Color.BitDepth));
        Assert.Equal((MediaKind.Audio, 48000, 1), (tone.Kind, tone.SampleRate, tone.Channels));
        Assert.Equal(1.5, tone.Duration!.Value.TotalSeconds, 2);
        Assert.Equal((MediaKind.Image, 64, 48, (TimeSpan?)null), (still.Kind, still.Width, still.Height, still.Duration));

        // Video with sound gets a linked audio twin, the image a second video track for 5 s, the
        // subtitles one clip per cue.
        Assert.Equal([(TrackKind.Video, "Video 1"), (TrackKind.Video, "Video 2"), (TrackKind.Audio, "Audio 1"), (TrackKind.Audio, "Audio 2"), (TrackKind.Subtitle, "Untertitel 1")],
            timeline.Tracks.Select(t => (t.Kind, t.Name)));
        // Tracks[2] is "Audio 1", holding the audio twin of the video clip on Tracks[0].
        var linked = timeline.Tracks[2].Clips.Single();
        Assert.True(linked.AudioOnly);
        Assert.Equal(timeline.Tracks[0].Clips.Single().SyncGroupId, linked.SyncGroupId);
        // The still image is placed for 5 s.
        Assert.Equal(5, timeline.Tracks[1].Clips.Single().Duration);
        Assert.Same(tone, timeline.Tracks[3].Clips.Single().Source);
        // Each subtitle cue becomes a clip whose start and length match the cue's times.
        Assert.Equal([(1d, 1d), (3d, 1.5d)], timeline.Tracks[4].Clips.Select(c => (c.Start, c.Duration)));
    }
}
