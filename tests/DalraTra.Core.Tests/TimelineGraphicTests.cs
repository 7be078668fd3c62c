using System.Globalization;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class TimelineGraphicTests
{
    static readonly HdrLightAnimation RiseAndFall = new([new(0, 203), new(1, 1000), new(2, 203)], 1.5, MotionRepeat.PingPong, true);

    [Fact]
    public void GraphicCueGoesOnAGraphicTrackAndItsTextIsEdited()
    {
        var timeline = TestTimeline.Empty();
        var track = timeline.AddGraphicTrack();
        var cue = timeline.AddGenerated(track, 1, 3, AppearanceRules.Default with { Graphic = new GraphicSettings(GraphicKind.KineticText) }, "Hallo");

        timeline.EditGraphicText(cue, "Neu");

        Assert.Equal("Grafik 1", track.Name);
        Assert.Equal((1.0, 4.0, MediaKind.Graphic), (cue.Start, cue.End, cue.Kind));
        Assert.Equal("Neu", cue.TextOverride);
        Assert.Throws<InvalidDataException>(() => timeline.EditGraphicText(cue, new string('x', 61)));
        // A speech bubble carries text too.
        var bubble = timeline.AddGenerated(track, 5, 2, AppearanceRules.Default with { Graphic = new GraphicSettings(GraphicKind.SpeechBubble) });
        timeline.EditGraphicText(bubble, "Hallo Welt");
        Assert.Equal("Hallo Welt", bubble.TextOverride);
        // A light curve needs a text or graphic cue.
        var video = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        Assert.Throws<InvalidDataException>(() => timeline.SetAppearance([video], _ => AppearanceRules.Default with { HdrLight = RiseAndFall }));
    }

    /// <summary>The FFmpeg formula of a keyframe curve gives the values the preview computes, sampled by aevalsrc.</summary>
    [Theory]
    [InlineData("Bounce In")]
    [InlineData("Pulse")]
    [InlineData("Spin")]
    [InlineData("hdr")]
    public void CurveExpressionMatchesThePreviewInFfmpeg(string name)
    {
        Func<double, double> expected;
        string expression;
        if (name == "hdr") { expected = RiseAndFall.At; expression = RiseAndFall.Expression("t"); }
        else
        {
            var motion = MotionPresets.All.Single(a => a.Motion.Name == name).Motion with { Speed = 1.5 };
            MotionAnimation.Validate(motion);
            Func<MotionKeyframe, double> field = name == "Spin" ? f => f.Rotation : name == "Pulse" ? f => f.ScaleX : f => f.Y;
            expected = t => field(motion.At(t));
            expression = MotionExpressions.Value(motion, MotionExpressions.Time(motion, "t"), field);
        }
        var output = Path.Combine(Path.GetTempPath(), "dalratra-curve-" + Guid.NewGuid().ToString("N") + ".raw");
        try
        {
            var (code, errors) = TestFfmpeg.Run("-f", "lavfi", "-i", $"aevalsrc=exprs='{expression}':s=20:d=3", "-f", "f64le", "-c:a", "pcm_f64le", output);
            Assert.True(code == 0, errors);
            var bytes = File.ReadAllBytes(output);
            var values = Enumerable.Range(0, bytes.Length / 8).Select(i => BitConverter.ToDouble(bytes, i * 8)).ToArray();
            Assert.Equal(60, values.Length);
            for (var n = 0; n < values.Length; n++) Assert.Equal(expected(n / 20.0), values[n], 6);
        }
        finally { File.Delete(output); }
    }

    /// <summary>
    /// A graphic with a light curve and a video with a local light run through the HDR preview
    /// graph. Every HDR graph tags its frames with setparams alpha_mode, which FFmpeg 5.1 here
    /// lacks (it came with FFmpeg 8), so only that option is left out here.
    /// </summary>
    [Fact]
    public void HdrLightGraphsRunInFfmpegWithoutAlphaModeTagOfFfmpeg8()
    {
        var timeline = TestTimeline.Empty();
        var graphic = timeline.AddGenerated(timeline.AddGraphicTrack(), 0, 2,
            AppearanceRules.Default with { Graphic = new GraphicSettings(GraphicKind.Star), HdrLight = RiseAndFall });
        var video = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        var light = new LocalHdrLight(new EffectRegion(.2, .2, .5, .5), Animation: RiseAndFall);
        timeline.SetAppearance([video], _ => AppearanceRules.Default with { LocalLight = light });

        // At 1.5x speed, ping-pong and reversed, source second 1 reads the curve at 0.5 s.
        Assert.Equal(601.5, GeneratedHdr.WhiteAt(timeline, graphic, 1));
        Assert.Equal(RiseAndFall.At(.5), video.Appearance!.LocalLight!.At(.5));
        foreach (var clip in new[] { graphic, video })
        {
            var graph = "[0:v]format=rgba," + GeneratedHdr.Sdr(timeline, clip).Replace(":alpha_mode=straight", "") + "null[out]";
            TestFfmpeg.AssertFilterRuns(graph, "out", video: true);
        }
    }
}
