/*
 * Tests effect cues on an FX lane and the FFmpeg filter text built from cues and looks. A shared
 * helper places a video clip on its own track, adds an effect lane for that track's row and
 * generates a cue carrying the effect. One test sets fades on the cue and a look on the video. The
 * others hand built filter fragments to FFmpeg inside a minimal graph.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class EffectFilterTests
{
    /// <summary>An effect cue placed as the window places it: an FX lane over a video track, then AddGenerated.</summary>
    static (ProjectTimeline Timeline, TimelineClip Video, TimelineClip Cue) EffectCue(EffectSettings effect, double duration = .4)
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        // The lane is created for the track found at the video clip's row.
        var lane = timeline.AddEffectTrack(timeline.Tracks[timeline.RowOf(video)]);
        // The cue starts at 0 and runs for the given duration (0.4 s by default), with the effect
        // set on the default appearance.
        return (timeline, video, timeline.AddGenerated(lane, 0, duration, AppearanceRules.Default with { Effect = effect }));
    }

    [Fact]
    public void EffectLaneCueTakesFadesAndVideoTakesItsLook()
    {
        // A 4 s cue leaves room for the 1.5 s fade-in and 2 s fade-out set below, 3.5 s together.
        var (timeline, video, cue) = EffectCue(new EffectSettings(EffectKind.Vignette), 4);

        timeline.SetEffectFade([cue], incoming: true, 1.5);
        timeline.SetEffectFade([cue], incoming: false, 2);
        timeline.SetAppearance([video], c => AppearanceRules.Default with { Opacity = .5, Rotation = 10 });

        Assert.Equal((1.5, 2.0), (cue.Appearance!.Effect!.FadeIn, cue.Appearance.Effect.FadeOut));
        Assert.Equal((.5, 10.0), (video.Appearance!.Opacity, video.Appearance.Rotation));
        // An opacity of 2 is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => timeline.SetAppearance([video], _ => AppearanceRules.Default with { Opacity = 2 }));
    }

    /// <summary>One effect from each family of filter builders runs in FFmpeg as the export joins it.</summary>
    [Theory]
    [InlineData(EffectKind.Vignette, null, false)]
    [InlineData(EffectKind.Strobe, null, false)]
    [InlineData(EffectKind.ZoomIn, null, true)]
    [InlineData(EffectKind.PixelDissolve, null, false)]
    [InlineData(EffectKind.Blur, null, false)]
    [InlineData(EffectKind.Blur, "region", true)]
    [InlineData(EffectKind.Duotone, null, false)]
    [InlineData(EffectKind.Ripple, null, true)]
    [InlineData(EffectKind.RadialBlur, null, false)]
    [InlineData(EffectKind.Animation, "Pop In", false)]
    [InlineData(EffectKind.Animation, "Glow Pulse", true)]
    public void EffectFilterRunsInFfmpeg(EffectKind kind, string? variant, bool wide)
    {
        // Blur gets intensity 8 and every other kind gets 0.8. The region, offset by a quarter and
        // half the frame's size, is set only for the "region" row.
        var effect = new EffectSettings(kind, Intensity: kind == EffectKind.Blur ? 8 : .8, FadeIn: .1, FadeOut: .1, Color: "#203040", Color2: "#F0C080",
            Region: variant == "region" ? new EffectRegion(.25, .25, .5, .5) : null,
            Motion: kind == EffectKind.Animation ? MotionPresets.All.Single(a => a.Motion.Name == variant).Motion.Resize(.4) : null);
        var (_, _, cue) = EffectCue(effect);

        var filter = EffectFilters.For(cue, 1, new VideoFrameSize(160, 90), wide);

        Assert.NotEqual("", filter);
        // The fragment follows a null filter on input 0 and ends in the label out, making a
        // complete graph.
        TestFfmpeg.AssertFilterRuns("[0:v]null" + filter + "[out]", "out", video: true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BackgroundRemovalAndCueLookRunInFfmpeg(bool wide)
    {
        // A background-removal colour is given as the fourth argument only for wide runs.
        var look = AppearanceRules.Default with { X = 20, ScaleX = .8, Rotation = 15, CropLeft = .1, Opacity = .7,
            BackgroundRemoval = new BackgroundRemoval("#00FF00", .2, .1, wide ? "#FFFFFF" : null) };

        // Background removal goes before the null filter, and the base look is appended after it.
        var graph = "[0:v]" + BackgroundRemoval.Filter(look.BackgroundRemoval, wide) + "null" + EffectFilters.Base(look, 1, wide) + "[out]";

        TestFfmpeg.AssertFilterRuns(graph, "out", video: true);
    }
}
