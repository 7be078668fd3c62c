/*
 * Checks copying and pasting: clip groups placed under each PasteMode, whole tracks copied with
 * their effect lanes, and properties copied from one cue onto others. CopyGroup takes the group,
 * CheckPaste reports on a target, and Paste places it. Other tests check that a property paste one
 * target refuses changes no target, that the tracks of a running capture get nothing, and that
 * pasted copies are linked only among themselves.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class TimelinePasteTests
{
    /// <summary>
    /// The 7 s subtitle asset turns into one clip per cue on a single track; first is the 0–2 s cue
    /// "eins".
    /// </summary>
    static (ProjectTimeline Timeline, TimelineClip First) Subtitles()
    {
        var timeline = TestTimeline.Empty();
        var first = timeline.AddOnOwnTrack(new MediaAsset(Path.Combine(Path.GetTempPath(), "lines.srt"), MediaKind.Text, 0,
            TimeSpan.FromSeconds(7), TextDocument: new TextDocument([new TextCue(0, 2, "eins"), new TextCue(5, 7, "zwei")], "eins\nzwei")));
        return (timeline, first);
    }

    /// <summary>A 2 s subtitle pasted at 4 s meets the cue at 5–7 s; each mode places it its own way.</summary>
    [Theory]
    [InlineData(PasteMode.TrimText, 4, 5, 1)]
    [InlineData(PasteMode.NextFree, 7, 9, 1)]
    [InlineData(PasteMode.AllowTextOverlap, 4, 6, 1)]
    [InlineData(PasteMode.NewTracks, 4, 6, 2)]
    public void PastedCueLandsAsTheModeSays(PasteMode mode, double start, double end, int tracks)
    {
        var (timeline, first) = Subtitles();
        var group = timeline.CopyGroup([first]);

        // The last value, 7, is the end of the blocking 5–7 s cue and matches where NextFree puts
        // the paste.
        Assert.Equal(new PasteCheck(true, true, true, 7), timeline.CheckPaste(group, 4, 0));
        // The 2 s cue pasted at 4 s meets the cue at 5 s: TrimText cuts it to 4–5, NextFree moves
        // it to 7–9, AllowTextOverlap keeps 4–6 on the same track, and NewTracks keeps 4–6 on a
        // second track.
        var pasted = Assert.Single(timeline.Paste(group, 4, 0, mode));

        Assert.Equal((start, end), (pasted.Start, pasted.End));
        Assert.Equal("eins", pasted.Cue!.Text);
        Assert.Equal(tracks, timeline.Tracks.Count);
    }

    [Fact]
    public void UnchangedPasteIsRefusedOverAnotherCue()
    {
        var (timeline, first) = Subtitles();
        var group = timeline.CopyGroup([first]);

        // At 4 s the copy would run to 6 and overlap the 5–7 s cue, so it throws; at 3 s it ends
        // at 5, just touching that cue, and is accepted.
        Assert.Throws<InvalidOperationException>(() => timeline.Paste(group, 4, 0, PasteMode.Unchanged));
        Assert.Equal(3, timeline.Paste(group, 3, 0, PasteMode.Unchanged).Single().Start);
    }

    [Fact]
    public void CopiedTrackIsPastedWithItsEffectLane()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        var track = timeline.Tracks[timeline.RowOf(video)];
        timeline.AddEffectTrack(track);

        // Each pasted track is named after its source with the suffix joined by " · ".
        var added = timeline.PasteTracks(timeline.CopyTracks([track]), "Kopie");

        Assert.Equal(2, added.Length);
        var copy = added.Single(t => t.Kind == TrackKind.Video);
        Assert.Equal("Video 1 · Kopie", copy.Name);
        Assert.Equal(copy.Id, added.Single(t => t.Kind == TrackKind.Effect).ParentId);
        Assert.Equal(video.Start, Assert.Single(copy.Clips).Start);
        // The original video track and lane plus their two copies.
        Assert.Equal(4, timeline.Tracks.Count);
    }

    [Fact]
    public void PastedPropertiesReachOnlyCuesOfTheSameType()
    {
        var timeline = TestTimeline.Empty();
        var a = timeline.AddOnOwnTrack(TestTimeline.Video("a.mp4", audio: false));
        var b = timeline.AddOnOwnTrack(TestTimeline.Video("b.mp4", audio: false));
        var still = timeline.AddOnOwnTrack(TestTimeline.Image());
        timeline.SetAppearance([a], _ => AppearanceRules.Default with { Opacity = .5 });
        timeline.SetClipFades(a, 1, 2);

        // The targets are a second video and an image; only the video takes the 0.5 opacity and
        // the 1 s and 2 s fades, and the image keeps no appearance.
        var result = timeline.PasteMetadata(ProjectTimeline.CopyMetadata(a), [b, still]);

        Assert.Equal((1, 1), result);
        Assert.Equal(.5, b.Appearance!.Opacity);
        Assert.Equal((1.0, 2.0), (b.FadeIn!.Value, b.FadeOut!.Value));
        Assert.Null(still.Appearance);
    }

    /// <summary>A look whose text rules one cue's text breaks is refused before any cue changes.</summary>
    [Fact]
    public void PastedPropertiesChangeNoCueWhenOneRefusesThem()
    {
        var timeline = TestTimeline.Empty();
        var track = timeline.AddGraphicTrack();
        var kinetic = AppearanceRules.Default with { Graphic = new GraphicSettings(GraphicKind.KineticText) };
        var dense = timeline.AddGenerated(track, 0, 2, kinetic with { Graphic = kinetic.Graphic! with { Kinetic = new KineticSettings(Columns: 8, Rows: 8) } }, "Hi");
        var fits = timeline.AddGenerated(track, 3, 2, kinetic, "Ok");
        // This text has 20 characters, the longest of the three.
        var refuses = timeline.AddGenerated(track, 6, 2, kinetic, "Zwanzig Zeichen lang");

        // fits comes first in the list yet keeps its look, so every target is checked before any
        // cue is written.
        Assert.Throws<InvalidDataException>(() => timeline.PasteMetadata(ProjectTimeline.CopyMetadata(dense), [fits, refuses]));
        Assert.Equal(kinetic, fits.Appearance);
    }

    /// <summary>While a capture session records, nothing is pasted onto its tracks; other rows stay open.</summary>
    [Fact]
    public void PasteSparesTheTracksOfARunningCapture()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video(audio: false));
        timeline.BeginCaptureSession();
        var camera = timeline.AddCaptureSourceTrack(new CaptureInput(Guid.NewGuid(), CaptureInputKind.Camera, "Kamera", "device"));
        var group = timeline.CopyGroup([video]);

        // The row of the capture track takes nothing while the session runs, but row 0 at 30 s,
        // clear of the 0–10 s video, takes the paste.
        Assert.Empty(timeline.Paste(group, 30, timeline.Tracks.ToList().IndexOf(camera), PasteMode.Unchanged));
        Assert.Single(timeline.Paste(group, 30, 0, PasteMode.Unchanged));
    }

    /// <summary>Pasted copies of a video with its sound are linked to each other, not to the originals.</summary>
    [Fact]
    public void PastedPairMovesApartFromItsOriginal()
    {
        var timeline = TestTimeline.Empty();
        var video = timeline.AddOnOwnTrack(TestTimeline.Video());
        var audio = TestTimeline.Audio(timeline, video);

        var copies = timeline.Paste(timeline.CopyGroup([video, audio]), 20, 0, PasteMode.Unchanged);
        Assert.True(timeline.MoveGroup([video], 2, 0));

        Assert.Equal([video, audio], timeline.LinkedClips([video]).OrderBy(c => c.AudioOnly));
        Assert.Equal(copies.OrderBy(c => c.AudioOnly), timeline.LinkedClips([copies[0]]).OrderBy(c => c.AudioOnly));
        Assert.All(copies, c => Assert.Equal(20, c.Start));
        var copiedTracks = timeline.PasteTracks(timeline.CopyTracks([timeline.Tracks[timeline.RowOf(video)], timeline.Tracks[timeline.RowOf(audio)]]));
        // The video and its audio were moved to 2 s, so the clips at 2 s on the copied tracks are
        // their copies, and they must be linked to each other.
        var trackCopies = copiedTracks.SelectMany(t => t.Clips).Where(c => c.Start == 2).ToArray();
        Assert.Equal(trackCopies.OrderBy(c => c.AudioOnly), timeline.LinkedClips([trackCopies[0]]).OrderBy(c => c.AudioOnly));
    }
}
