using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class ReverseMediaTests : IDisposable
{
    private readonly string folder = ExportMedia.Folder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Export prepares every reversed clip as the window does: a 3 s video clip that fades in from
    /// black becomes a lossless MKV that fades out, and a 6 s audio clip that fades in becomes a
    /// WAV that fades out, each joined from two chunks (2 s of frames, 5 s of sound); each clip
    /// then plays its prepared copy forwards.
    /// </summary>
    [Fact]
    public async Task ReversedClipsAreRenderedBackwards()
    {
        ExportMedia.Bundle();
        var inspector = new MediaInspector("ffprobe");
        var video = await inspector.InspectAsync(ExportMedia.Make(Path.Combine(folder, "fade.mp4"),
            "color=c=white:s=160x120:r=30:d=3,fade=t=in:d=3", "-c:v", "libx264", "-pix_fmt", "yuv420p"));
        var tone = await inspector.InspectAsync(ExportMedia.Make(Path.Combine(folder, "fade.wav"), "sine=f=440:d=6,afade=t=in:d=6"));
        var timeline = new ProjectTimeline();
        timeline.Restore(new StudioProject(7, "Rückwärts", [video, tone], [new(TrackKind.Video, "Video 1", [new ProjectClip(0, 0, 3, null)]),
            new(TrackKind.Audio, "Audio 1", [new ProjectClip(1, 0, 6, null)])]));
        timeline.SetReverse(timeline.AllClips, true);

        foreach (var clip in timeline.AllClips.Where(c => c.IsReversed).ToArray())
        {
            var path = Path.Combine(folder, "staging", "reverse-" + clip.Id + (ProjectTimeline.HasAudio(clip) ? ".wav" : ".mkv"));
            await ReverseMedia.RenderAsync(clip, path, 0, default, null, false);
            ReverseMedia.UsePreparedSource(clip, path, false);
            Assert.Equal((path, false), (clip.Source.FilePath, clip.IsReversed));
        }

        var (mkv, wav) = (timeline.AllClips.First().Source.FilePath, timeline.AllClips.Last().Source.FilePath);
        var picture = ExportMedia.Stream(ExportMedia.Probe(mkv), "video");
        Assert.Equal(("ffv1", 160, 120), (picture.GetProperty("codec_name").GetString(), picture.GetProperty("width").GetInt32(),
            picture.GetProperty("height").GetInt32()));
        Assert.Equal(3, ExportMedia.Duration(ExportMedia.Probe(mkv)), 1);
        Assert.Equal(90, ExportMedia.Frames(mkv));
        var luma = new[] { 0, 1.5, 2.9 }.Select(t => ExportMedia.Luma(mkv, t, "160:120:0:0")).ToArray();
        Assert.True(luma[0] > luma[1] + 50 && luma[1] > luma[2] + 50, string.Join(", ", luma));
        var sound = Assert.Single(ExportMedia.Probe(wav).GetProperty("streams").EnumerateArray());
        Assert.Equal(("pcm_f32le", "48000", 2), (sound.GetProperty("codec_name").GetString(), sound.GetProperty("sample_rate").GetString(),
            sound.GetProperty("channels").GetInt32()));
        Assert.Equal(6, ExportMedia.Duration(ExportMedia.Probe(wav)), 2);
        var peaks = new[] { 0, 3, 5.6 }.Select(t => ExportMedia.PeakDb(wav, t, 0.4)).ToArray();
        Assert.True(peaks[0] > peaks[1] + 3 && peaks[1] > peaks[2] + 10, string.Join(", ", peaks));
    }
}
