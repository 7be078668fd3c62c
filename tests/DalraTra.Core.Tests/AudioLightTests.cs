using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class AudioLightTests : IDisposable
{
    private readonly string folder = ExportMedia.Folder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// A 2 s cue that is silent for a second and then plays a stereo sine of amplitude 1/8 (RMS 0.088):
    /// the envelope has 200 buckets of 10 ms, and the curve stays at the minimum of 80 nits while
    /// silent and rises to 80 + 920 × (0.088 − 0.004) / (0.5 − 0.004) ≈ 236 nits with the tone.
    /// </summary>
    [Fact]
    public async Task ToneBecomesALightCurve()
    {
        var tone = await new MediaInspector("ffprobe").InspectAsync(
            ExportMedia.Make(Path.Combine(folder, "tone.wav"), "sine=f=440:r=48000:d=2,volume='gte(t,1)':eval=frame,pan=stereo|c0=c0|c1=c0"));
        var clip = new TimelineClip(tone, TimeSpan.FromSeconds(2)) { Start = 3 };
        var reports = new List<double>();

        var envelope = await AudioLight.AnalyzeAsync("ffmpeg", AudioLightSource.From(clip), 3, 2, false,
            new SyncProgress<double>(reports.Add), default);
        var light = AudioLight.Build(envelope, new AudioLightSettings(), 0);

        Assert.Equal(200, envelope.Rms.Length);
        Assert.True(envelope.Rms[..99].All(v => v < 0.001));
        Assert.All(envelope.Rms[101..], v => Assert.Equal(0.0884, v, 0.003));
        Assert.Equal(1, reports[^1]);
        Assert.True(light.Fits);
        Assert.Equal(80, light.Curve.At(0.5), 1.0);
        Assert.Equal(236, light.Curve.At(1.9), 3.0);
    }
}
