/*
 * Drives ProjectTimeline through capture sessions. The first test opens a session, adds a source
 * track per input and places recorded segments on them, showing that edits are refused and counted
 * while the session runs and allowed after it ends. The second samples a running title capture,
 * folds its titles into a captured project through ProjectRecovery, and restores that into a fresh
 * timeline.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class CaptureProjectTests
{
    /// <summary>
    /// Only a Monitor input gets screen options and only a Camera input gets a capture format.
    /// </summary>
    static CaptureInput Source(CaptureInputKind kind, string name) => new(Guid.NewGuid(), kind, name, "device",
        kind is CaptureInputKind.Monitor ? new ScreenCaptureOptions(@"\\.\DISPLAY1", 0, 0, 1920, 1080) : null,
        kind is CaptureInputKind.Camera ? new CaptureFormat(1280, 720, 30, "nv12", null) : null);

    /// <summary>
    /// The asset is stamped with the timeline's active session, so it must be built after
    /// BeginCaptureSession.
    /// </summary>
    static MediaAsset Recording(ProjectTimeline timeline, CaptureInput input, CaptureOrigin origin, MediaKind kind) =>
        new(Path.Combine(Path.GetTempPath(), input.Name + ".mp4"), kind, Duration: TimeSpan.FromSeconds(20), Width: 1920, Height: 1080,
            Capture: origin, CaptureSource: input.Role, CaptureSessionId: timeline.ActiveCaptureSession, CaptureInputId: input.Id, CaptureKind: input.Kind);

    [Fact]
    public void CapturedSegmentsLandOnLockedSessionTracksUntilTheSessionEnds()
    {
        var timeline = TestTimeline.Empty();
        var blocked = 0;
        // Counts each edit the timeline refuses during a capture session.
        timeline.CaptureEditBlocked += (_, _) => blocked++;
        var session = timeline.BeginCaptureSession();
        var camera = Source(CaptureInputKind.Camera, "Kamera");
        var screen = Source(CaptureInputKind.Monitor, "Bildschirm");
        var microphone = Source(CaptureInputKind.Microphone, "Mikrofon");
        var cameraTrack = timeline.AddCaptureSourceTrack(camera);
        var screenTrack = timeline.AddCaptureSourceTrack(screen);
        var microphoneTrack = timeline.AddCaptureSourceTrack(microphone);

        var origin = new CaptureOrigin(Guid.NewGuid(), 1);
        // Placed at 12 with a start of 2 into the recording, so its capture time origin is 12 − 2
        // = 10, asserted below.
        var cameraClip = timeline.AddCaptureSegment(cameraTrack, Recording(timeline, camera, origin, MediaKind.Video), 12, 2, 5);
        timeline.AddCaptureSegment(microphoneTrack, Recording(timeline, microphone, origin, MediaKind.Audio), 12, 2, 5);

        // The screen sits below the camera, which starts as an inset of a third of the frame.
        Assert.Equal(timeline.Tracks.ToList().IndexOf(cameraTrack) - 1, timeline.Tracks.ToList().IndexOf(screenTrack));
        Assert.Equal((10.0, session), (cameraClip.CaptureTimeOrigin!.Value, cameraClip.CaptureSessionId!.Value));
        Assert.Equal((.25, .25), (cameraClip.Appearance!.ScaleX, cameraClip.Appearance.ScaleY));
        // A camera recording cannot be placed on the microphone's track: the asset's source must
        // match the track.
        Assert.Throws<InvalidDataException>(() => timeline.AddCaptureSegment(microphoneTrack, Recording(timeline, camera, origin, MediaKind.Video), 20, 0, 1));
        // While the session runs, splitting a captured clip yields no pieces and raises
        // CaptureEditBlocked exactly once.
        Assert.Empty(timeline.SplitGroup([cameraClip], 14));
        Assert.Equal(1, blocked);

        timeline.EndCaptureSession();
        Assert.Single(timeline.SplitGroup([cameraClip], 14));
    }

    [Fact]
    public void RecoveryKeepsTheTitlesOfARunningTitleCapture()
    {
        var timeline = TestTimeline.Empty();
        var session = timeline.BeginCaptureSession();
        var input = new CaptureInput(Guid.NewGuid(), CaptureInputKind.MediaTitle, "Titel", "window");
        var track = timeline.AddCaptureSourceTrack(input);
        var take = new TitleCaptureTake();
        // Each sample marks the time a new title appears; Finish(7) closes the last one, giving
        // 2–5 s and 5–7 s.
        take.Sample(2, "Erstes Lied");
        take.Sample(5, "Zweites Lied");

        var project = ProjectRecovery.IncludeTitles(timeline.Capture("Konzert", []),
            [new RecoverableTitles(track.Id, session, input.Id, new CueStyle(Size: 36), AppearanceRules.Default, take.Finish(7))]);
        var restored = new ProjectTimeline();
        restored.Restore(project);

        var titles = restored.Tracks.Single(t => t.Id == track.Id).Clips;
        Assert.Equal([(2.0, 5.0, "Erstes Lied"), (5.0, 7.0, "Zweites Lied")], titles.Select(c => (c.Start, c.End, c.Cue?.Text)));
        Assert.All(titles, c => Assert.Equal(36, SubtitleAppearance.Read(c).Size));
        // The recovered title clips accept a move in the restored timeline.
        Assert.True(restored.MoveGroup([titles[1]], 1, 0));
    }
}
