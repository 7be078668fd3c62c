/*
 * Covers inserting a still frame into a video and turning sampled media titles into text cues.
 * InsertStill cuts the video and the chosen audio track, puts the image in the gap and pushes the
 * rest later; trimming the still's edge then widens the gap on both tracks. TitleCaptureTake
 * gathers timed title samples, and Finish turns them into cues that AddCapturedTitles places on a
 * capture track.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class TimelineStillTests
{
    [Fact]
    public void StillPausesVideoAndItsAudioAndItsEdgeResizesThePause()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        var audioTrack = Assert.Single(timeline.StillAudioCandidates(video, 4));

        // A 2 s still at 4 s splits the 0–10 s clips at 4 and starts their remainders at 6, so
        // they end at 12.
        var still = timeline.InsertStill(video, 4, 2, TestTimeline.Image("frame.png"), audioTrack);

        var videoTrack = timeline.Tracks[timeline.RowOf(video)];
        Assert.Equal([(0.0, 4.0), (4.0, 6.0), (6.0, 12.0)], videoTrack.Clips.Select(c => (c.Start, c.End)).Order());
        Assert.Equal([(0.0, 4.0), (6.0, 12.0)], audioTrack.Clips.Select(c => (c.Start, c.End)).Order());
        // Dragging the still's right edge, as the timeline does, lengthens the pause on both tracks.
        Assert.True(timeline.TrimGroup([TrimAnchor.Of(still)], 1, left: false));
        Assert.Equal(3, still.Duration);
        // The remainders read the source from 4 s and now start at 7, one second later.
        Assert.All(timeline.AllClips.Where(c => c.SourceOffset == 4), c => Assert.Equal(7, c.Start));
        // The halves after the still stay in sync with each other.
        var after = timeline.AllClips.Where(c => c.Start == 7).ToArray();
        Assert.Equal(2, after.Length);
        Assert.True(after[0].SyncGroupId is not null && after[0].SyncGroupId == after[1].SyncGroupId);
    }

    [Fact]
    public void TitleTakeTurnsSampledTitlesIntoTextCues()
    {
        var take = new TitleCaptureTake();
        take.Sample(1, "Erstes Lied");
        take.Sample(3, " Erstes Lied ");
        take.Sample(2.5, "Zweites Lied"); // reported late: counts as at 3 s
        take.Sample(6, "");
        take.Sample(7, "Drittes Lied");
        // The padded sample at 3 s is the same title, and the late sample at 2.5 s ends it at 3;
        // the empty sample at 6 ends the second title, and Finish at 8 closes the third.
        var titles = take.Finish(8);
        Assert.Equal([new(1, 3, "Erstes Lied"), new(3, 6, "Zweites Lied"), new(7, 8, "Drittes Lied")], titles);

        var timeline = TestTimeline.Empty();
        timeline.BeginCaptureSession();
        var track = timeline.AddCaptureSourceTrack(new CaptureInput(Guid.NewGuid(), CaptureInputKind.MediaTitle, "Titel", "window"));
        timeline.AddCapturedTitles(track, titles, new CueStyle(Size: 36));

        Assert.Equal(TrackKind.Text, track.Kind);
        Assert.Equal(["Erstes Lied", "Zweites Lied", "Drittes Lied"], track.Clips.Select(c => c.Cue!.Text));
        Assert.Equal([1.0, 3, 7], track.Clips.Select(c => c.Start));
        Assert.All(track.Clips, c => Assert.Equal(timeline.ActiveCaptureSession, c.CaptureSessionId));
        // After the session the titles move on their own track like other text cues.
        timeline.EndCaptureSession();
        var last = track.Clips[2];
        // With the session ended, a move of 1 s takes the last cue from 7 to 8.
        Assert.True(timeline.MoveGroup([last], 1, 0));
        Assert.Equal(8, last.Start);
    }
}
