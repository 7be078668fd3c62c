using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>New and reset project, and the project a start argument opens.</summary>
public sealed class ProjectLifecycleTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-lifecycle-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The window's timeline starts as a fresh ProjectTimeline and adds tracks before anything is
    /// restored. Reset, as ResetProject does it, remembers Capture of the timeline and restores
    /// Capture of a fresh one (which must pass validation); undo restores the remembered state
    /// with its clips and cues, after which new tracks continue its numbering.
    /// </summary>
    [Fact]
    public void NewProjectStartsEmptyAndResetCanBeUndone()
    {
        var timeline = new ProjectTimeline();
        Assert.Empty(timeline.Tracks);
        Assert.Equal("Grafik 1", timeline.AddGraphicTrack().Name);

        MediaAsset image = new(Path.Combine(folder, "still.png"), MediaKind.Image, 5, null, 4, 4);
        var titled = RecoveryTests.Titled(folder);
        var saved = titled with
        {
            Sources = [.. titled.Sources, image],
            Tracks = [new ProjectTrack(TrackKind.Video, "Video 3", [new ProjectClip(1, 2, 5, null, Guid.NewGuid())], Guid.NewGuid()), .. titled.Tracks],
        };
        timeline.Restore(saved);
        var remembered = timeline.Capture("Test", []);
        timeline.Restore(new ProjectTimeline().Capture("Unbenanntes Projekt", []));
        Assert.Empty(timeline.Tracks);
        timeline.Restore(remembered);
        Assert.Equal(saved.Tracks.Select(t => (t.Id, t.Clips.Single().Id, t.Clips.Single().Start)),
            timeline.Tracks.Select(t => (t.Id, t.Clips.Single().Id, t.Clips.Single().Start)));
        Assert.Equal("Hallo", timeline.Tracks[1].Clips.Single().Cue?.Text);
        timeline.AddOnOwnTrack(image);
        Assert.Equal(["Video 3", "Video 4", "Text 1"], timeline.Tracks.Select(t => t.Name));
    }

    /// <summary>The argument forms Program.Main hands over: one project file, or --project and a file.</summary>
    [Theory]
    [InlineData("song.palkasvideo", null, "song.palkasvideo")]
    [InlineData("Song.PALKASVIDEO.JSON", null, "Song.PALKASVIDEO.JSON")]
    [InlineData("--project", "song.palkasvideo", "song.palkasvideo")]
    [InlineData("--project", "clip.mp4", null)]
    [InlineData("-song.palkasvideo", null, null)]
    [InlineData("a.palkasvideo", "b.palkasvideo", null)]
    [InlineData("--veloapp-updated", "1.0.0", null)]
    public void StartArgumentsNameTheProject(string first, string? second, string? expected)
    {
        string[] arguments = second is null ? [first] : [first, second];
        Assert.Equal(expected is null ? null : Path.GetFullPath(expected), ProjectLaunch.PathFromArguments(arguments));
    }
}
