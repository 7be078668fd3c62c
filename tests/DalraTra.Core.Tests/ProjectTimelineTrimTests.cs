using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class ProjectTimelineTrimTests
{
    /// <summary>
    /// A clip at 10 s plays a 60 s video from source second 2. Dragging its left edge 5 s earlier
    /// asks for more source than exists, so the edge stops where the source starts: 2 s earlier at
    /// normal speed, 1 s earlier at double speed.
    /// </summary>
    [Theory]
    [InlineData(1.0, 8.0)]
    [InlineData(2.0, 9.0)]
    public void LeftTrimStopsAtTheSourceStart(double rate, double start)
    {
        var timeline = new ProjectTimeline();
        var source = new MediaAsset("clip.mp4", MediaKind.Video, Duration: TimeSpan.FromSeconds(60));
        var appearance = AppearanceRules.Default with { Playback = new PlaybackSettings(rate) };
        timeline.Restore(new StudioProject(7, "Trim", [source], [new ProjectTrack(TrackKind.Video, "Video 1",
            [new ProjectClip(0, 10, 5, null, SourceOffset: 2, Appearance: appearance)])]));
        var clip = timeline.AllClips.Single();

        // The anchors are taken at drag start and the delta is cumulative, as in TimelineView.
        var anchors = new[] { TrimAnchor.Of(clip) };
        var result = ProjectTimeline.CalculateTrim(anchors, -5, left: true).Single();

        Assert.Same(clip, result.Clip);
        Assert.Equal(start, result.Start, 9);
        Assert.Equal(15 - start, result.Duration, 9);
        Assert.Equal(0, result.SourceOffset, 9);
        // Calculating is only a preview; the clip itself is unchanged until TrimGroup.
        Assert.Equal(10, clip.Start);
    }
}
