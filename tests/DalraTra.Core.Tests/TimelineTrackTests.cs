/*
 * Checks edits made to whole tracks rather than to clips. VideoWithEffectLane gives several tests
 * a video track with an FX lane from AddEffectTrack, and those tests show the lane following its
 * parent when it is renamed, collapsed, removed or moved. Other tests cover linked audio tracks
 * sharing volume and mute, the sync link between a video and its audio, fade limits, and which
 * kinds of track take a lane.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class TimelineTrackTests
{
    static (ProjectTimeline Timeline, TimelineTrack Video, TimelineTrack Effect) VideoWithEffectLane()
    {
        var timeline = TestTimeline.Empty();
        var clip = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        var video = timeline.Tracks[timeline.RowOf(clip)];
        return (timeline, video, timeline.AddEffectTrack(video));
    }

    [Fact]
    public void RenamedTrackTakesItsEffectLaneAlong()
    {
        var (timeline, video, effect) = VideoWithEffectLane();

        // A name of only spaces is refused, and a valid name is trimmed.
        Assert.False(timeline.RenameTrack(video, "   "));
        Assert.True(timeline.RenameTrack(video, " Intro "));

        Assert.Equal("Intro", video.Name);
        // The lane's name is the parent's name with " · FX 1" added.
        Assert.Equal("Intro · FX 1", effect.Name);
    }

    [Fact]
    public void LinkedAudioTracksShareVolumeAndMute()
    {
        var timeline = TestTimeline.Empty();
        var tracks = new[] { "a.wav", "b.wav" }.Select(name => timeline.Tracks[timeline.RowOf(timeline.AddOnOwnTrack(
            new MediaAsset(Path.Combine(Path.GetTempPath(), name), MediaKind.Audio, 0, TimeSpan.FromSeconds(5))))]).ToArray();

        timeline.ToggleTrackLinks(tracks);
        timeline.SetTrackVolume(tracks[0], -6);
        timeline.SetTrackVolume(tracks[0], 20); // beyond +12 dB: ignored
        // Muting the second linked track mutes the first as well.
        timeline.SetTrackMuted(tracks[1], true);

        Assert.NotNull(tracks[0].LinkId);
        Assert.All(tracks, t => { Assert.Equal(tracks[0].LinkId, t.LinkId); Assert.Equal(-6, t.VolumeDb); Assert.True(t.IsMuted); });
        // -6 dB gives a gain of 10^(-6/20), about 0.501.
        Assert.Equal(.501, tracks[1].Gain, 3);
        // Toggling the same tracks again removes the link from both.
        timeline.ToggleTrackLinks(tracks);
        Assert.All(tracks, t => Assert.Null(t.LinkId));
    }

    [Fact]
    public void VideoIsUnlinkedAndLinkedAgainWithItsAudio()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        var audio = TestTimeline.Audio(timeline, video);

        Assert.True(timeline.SetMediaLinked(video, false));
        Assert.False(timeline.IsMediaLinked(audio));
        Assert.True(timeline.SetMediaLinked(video, true));

        Assert.NotNull(video.SyncGroupId);
        // Relinking puts the video and its audio back into one sync group.
        Assert.Equal(video.SyncGroupId, audio.SyncGroupId);
    }

    [Fact]
    public void CollapsedTrackHidesItsEffectLaneAndRemovalTakesBoth()
    {
        var (timeline, video, effect) = VideoWithEffectLane();
        var cue = timeline.AddGenerated(effect, 0, 2, AppearanceRules.Default with { Effect = new EffectSettings(EffectKind.Vignette) });
        var still = timeline.Tracks[timeline.RowOf(timeline.AddOnOwnTrack(TestTimeline.Image()))];

        timeline.SetTrackCollapsed(video, true);

        // Collapsed, the video row is 32 high and its lane is hidden with a height of 0.
        Assert.Equal((32.0, 0.0), (timeline.DisplayHeight(video), timeline.DisplayHeight(effect)));
        Assert.Equal([video, effect], timeline.TrackRemovalScope(video).OrderBy(t => t.Kind));
        Assert.Equal([cue, video.Clips.Single()], timeline.TrackRemovalClips(video));
        // A track the running capture records stays; the reviewed removal takes the lane and its cue.
        timeline.BeginCaptureSession();
        var captured = timeline.AddCaptureSourceTrack(new CaptureInput(Guid.NewGuid(), CaptureInputKind.MediaTitle, "Titel", "window"));
        // The capture track recording in the running session cannot be removed.
        Assert.False(timeline.RemoveTrackReviewed(captured));
        Assert.True(timeline.RemoveTrackReviewed(video));
        Assert.Equal([still, captured], timeline.Tracks.OrderBy(t => t.Kind));
        // The track is already gone, so a second removal returns false.
        Assert.False(timeline.RemoveTrackReviewed(video));
    }

    [Fact]
    public void MovedTrackKeepsEffectLanesAboveTheirParent()
    {
        var (timeline, video, effect) = VideoWithEffectLane();
        var second = timeline.Tracks[timeline.RowOf(timeline.AddOnOwnTrack(TestTimeline.Image()))];

        Assert.True(timeline.MoveTracks([second], 0));

        // Moving the image track to row 0 leaves the lane directly above the video track.
        Assert.Equal([second, effect, video], timeline.Tracks);
        // Moving the parent carries its effect lane along.
        Assert.True(timeline.MoveTracks([video], 0));
        Assert.Equal([effect, video, second], timeline.Tracks);
    }

    [Fact]
    public void FadesAreCappedAndOfferedAsAlignmentTargets()
    {
        var timeline = TestTimeline.Empty();
        var a = timeline.AddOnOwnTrack(TestTimeline.Video("a.mp4", audio: false));
        var b = timeline.AddOnOwnTrack(TestTimeline.Video("b.mp4", audio: false));

        timeline.SetClipFades(a, 1.5, 20);

        // The fade-out of 20 s is capped at the 10 s length of the clip.
        Assert.Equal((1.5, 10.0), (a.FadeIn!.Value, a.FadeOut!.Value));
        Assert.Equal([(a, 1.5)], FadeAlignment.Targets(timeline, b, incoming: true));
        // The fade-in handle of b can meet a's fade length and the clip edges ahead of it.
        Assert.Equal([0, 1.5, 10], FadeAlignment.BoundaryTargets(timeline, b, incoming: true, maximum: 10));
    }

    /// <summary>Video, text and graphic tracks take FX lanes; subtitle tracks do not.</summary>
    [Fact]
    public void EffectLaneGoesOnATextTrackButNotOnSubtitles()
    {
        var timeline = TestTimeline.Empty();
        var text = timeline.Tracks[timeline.RowOf(timeline.AddOnOwnTrack(TestTimeline.Titles("titel.txt", new TextCue(0, 2, "Hallo"))))];
        var subtitles = timeline.Tracks[timeline.RowOf(timeline.AddOnOwnTrack(new MediaAsset(Path.Combine(Path.GetTempPath(), "lines.srt"),
            MediaKind.Text, 0, TimeSpan.FromSeconds(2), TextDocument: new TextDocument([new TextCue(0, 2, "eins")], "eins"))))];

        Assert.Equal(text.Id, timeline.AddEffectTrack(text).ParentId);
        // Subtitle tracks refuse an FX lane by throwing.
        Assert.Throws<InvalidOperationException>(() => timeline.AddEffectTrack(subtitles));
    }
}
