/*
 * Covers edits on a ProjectTimeline built the way the window builds one: TestTimeline restores an
 * empty project, and AddOnOwnTrack places media, so a video with audio comes with an audio-only
 * companion in the same sync group. The tests split, trim, snap and drop, or remove a linked
 * group, then check the timings on both clips and which clips stay linked. One test drives
 * PlayheadSnap on its own, with no timeline.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>Timelines built as the window builds them: a restored project, media placed with AddOnOwnTrack.</summary>
internal static class TestTimeline
{
    public static ProjectTimeline Empty()
    {
        var timeline = new ProjectTimeline();
        timeline.Restore(new StudioProject(7, "Test", [], []));
        return timeline;
    }

    /// <summary>
    /// Gives a 10 s, 1920x1080, 25 fps asset in the temp folder; with audio false every audio field
    /// is null, which tests use when a clip must come without an audio companion.
    /// </summary>
    public static MediaAsset Video(string name = "clip.mp4", double seconds = 10, bool audio = true) =>
        new(Path.Combine(Path.GetTempPath(), name), MediaKind.Video, 0, TimeSpan.FromSeconds(seconds), 1920, 1080, 25,
            "h264", audio ? "aac" : null, audio ? 48000 : null, audio ? 2 : null);

    public static MediaAsset Image(string name = "still.png") =>
        new(Path.Combine(Path.GetTempPath(), name), MediaKind.Image, 0, null, 1920, 1080);

    /// <summary>
    /// The asset's duration is the latest cue end and its text joins the cue texts with newlines,
    /// so cues at 2–4 and 12–14 s give 14 s; Max throws on an empty cue list, so at least one cue
    /// is needed.
    /// </summary>
    public static MediaAsset Titles(string name, params TextCue[] cues) =>
        new(Path.Combine(Path.GetTempPath(), name), MediaKind.Title, 0, TimeSpan.FromSeconds(cues.Max(c => c.End)),
            TextDocument: new TextDocument(cues, string.Join("\n", cues.Select(c => c.Text))));

    /// <summary>
    /// Single throws unless the video has exactly one audio-only companion, so this also checks
    /// that one was created.
    /// </summary>
    public static TimelineClip Audio(ProjectTimeline timeline, TimelineClip video) =>
        timeline.MediaCompanions(video).Single(c => c.AudioOnly);
}

public class TimelineEditTests
{
    [Fact]
    public void SplitCutsVideoAndItsAudioAtThePlayhead()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());

        // LinkedClips widens the selection to the video and its audio, so both are cut; cutting a
        // 10 s clip at 4 s leaves second halves that start at 4, last 6 s and read the source from
        // 4 s.
        var seconds = timeline.SplitGroup(timeline.LinkedClips([video]), 4);

        Assert.Equal(2, seconds.Length);
        Assert.All(seconds, s => { Assert.Equal(4, s.Start); Assert.Equal(6, s.Duration); Assert.Equal(4, s.SourceOffset); });
        Assert.Equal(4, video.Duration);
        // The second halves stay linked to each other, apart from the first halves.
        Assert.Equal(seconds[0].SyncGroupId, seconds[1].SyncGroupId);
        Assert.NotEqual(video.SyncGroupId, seconds[0].SyncGroupId);
        Assert.Equal(video.SyncGroupId, TestTimeline.Audio(timeline, video).SyncGroupId);
    }

    [Fact]
    public void TrimOfTheVideoMovesItsLinkedAudio()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        var audio = TestTimeline.Audio(timeline, video);
        var anchors = new[] { TrimAnchor.Of(video) };

        // A left trim of 2 s on a clip at 0–10 gives a start of 2, a duration of 8 and a source
        // offset of 2, and the audio follows though only the video is anchored.
        Assert.True(timeline.TrimGroup(anchors, 2, left: true));

        foreach (var clip in new[] { video, audio })
        {
            Assert.Equal(2, clip.Start);
            Assert.Equal(8, clip.Duration);
            Assert.Equal(2, clip.SourceOffset);
        }
        // The clip now ends at the source end: a right trim can shorten it but not extend it.
        Assert.False(timeline.TrimGroup([TrimAnchor.Of(video)], 5, left: false));
        Assert.True(timeline.TrimGroup([TrimAnchor.Of(video)], -3, left: false));
        Assert.All(new[] { video, audio }, c => Assert.Equal(7, c.End));
    }

    [Fact]
    public void DraggedCueSnapsToTheNeighbourAndDropsOnItsTrack()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        var still = timeline.AddOnOwnTrack(TestTimeline.Image());
        TimelineClip[] selection = [still];

        // A drag of 10.05 s lies within the 0.1 s tolerance of the video's end at 10, so the snap
        // gives a delta of 10; with that delta and a row step of -1 the still lands at 10 s on the
        // video's row.
        var snap = timeline.FindGroupSnap(selection, 10.05, 0, 0.1, timeline.SnapTargets(selection, null));
        Assert.Equal(new TimelineSnap(10, 10), snap);
        Assert.NotNull(timeline.PlanCueDrop(selection, snap!.Delta, -1));
        Assert.True(timeline.DropCues(selection, snap.Delta, -1));

        Assert.Equal(10, still.Start);
        Assert.Equal(timeline.RowOf(video), timeline.RowOf(still));
    }

    [Fact]
    public void PlayheadSnapHoldsAnEdgeNearABoundary()
    {
        var magnet = new PlayheadSnap();
        magnet.Reset([0, 10, double.NaN], 9.9, 0);

        var near = magnet.Update(10.05, 100, 1);
        Assert.Equal(new PlayheadSnapResult(10, 10, true), near);
        // Alt held: the pointer position stays as it is.
        Assert.Equal(new PlayheadSnapResult(10.05, null, false), magnet.Update(10.05, 100, 2, enabled: false));
    }

    [Fact]
    public void DeleteRemovesTheSelectionAndTitlesOverItsLinkedMedia()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        timeline.AddOnOwnTrack(TestTimeline.Titles("titles.txt", new TextCue(2, 4, "over"), new TextCue(12, 14, "after")));

        // The title cue at 2–4 s lies over the 0–10 s video, so removing the linked group takes it
        // too; only the cue at 12–14 s is left.
        timeline.RemoveGroup(timeline.LinkedClips([video]));

        Assert.Equal("after", Assert.Single(timeline.AllClips).Cue!.Text);
    }
}
