using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class ProjectStorageTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-storage-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// An image clip and a title clip, already in the form a save writes (version 7, hashed image);
    /// titles live only in the project, so their path never has to exist.
    /// </summary>
    async Task<StudioProject> Project(ProjectSaveOptions options)
    {
        var image = Path.Combine(folder, "still.png");
        await File.WriteAllBytesAsync(image, [1, 2, 3, 4, 5]);
        var text = new TextDocument([new TextCue(0, 2, "Hallo")], "Hallo");
        MediaAsset[] sources =
        [
            new(image, MediaKind.Image, 5, null, 4, 4, null, null, null, null, null, ContentHash: await ProjectStorage.HashAsync(image)),
            new(Path.Combine(folder, "title.txt"), MediaKind.Title, 0, TimeSpan.FromSeconds(2), null, null, null, "TXT", null, null, null, text),
        ];
        return new StudioProject(7, "Test", sources,
        [
            new ProjectTrack(TrackKind.Video, "Video 1", [new ProjectClip(0, 1, 3, null, Guid.NewGuid())], Guid.NewGuid()),
            new ProjectTrack(TrackKind.Text, "Text 1", [new ProjectClip(1, 0, 2, 0, Guid.NewGuid())], Guid.NewGuid()),
        ], SaveOptions: options);
    }

    static string Json(StudioProject project) => System.Text.Encoding.UTF8.GetString(ProjectStorage.Serialize(project));

    [Fact]
    public async Task PlainJsonReadsBackEqual()
    {
        var project = await Project(new ProjectSaveOptions(false));
        var path = Path.Combine(folder, "project.palkasvideo.json");
        await ProjectStorage.SaveAsync(path, project, false);
        var loaded = await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"));
        Assert.Equal(Json(project), Json(loaded));
    }

    [Fact]
    public async Task PackageReadsBackEqual()
    {
        var project = await Project(new ProjectSaveOptions(true));
        var path = Path.Combine(folder, "project.palkasvideo");
        await ProjectStorage.SaveAsync(path, project, true);
        File.Delete(project.Sources[0].FilePath);
        var loaded = await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"));
        // The packed image comes back as an extracted copy in the cache folder.
        var extracted = loaded.Sources[0].FilePath;
        Assert.StartsWith(Path.Combine(folder, "cache"), extracted);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, await File.ReadAllBytesAsync(extracted));
        Assert.Equal(Json(project), Json(ProjectStorage.MapSources(loaded, s => s.FilePath == extracted ? s with { FilePath = project.Sources[0].FilePath } : s)));
    }

    /// <summary>
    /// Imported subtitles (kind Text) with the Text option on, the save dialog's default: their cues
    /// live in the project, so the package neither packs nor needs the file.
    /// </summary>
    [Fact]
    public async Task PackageWithImportedSubtitlesSavesAndOpens()
    {
        var srt = Path.Combine(folder, "song.srt");
        await File.WriteAllTextAsync(srt, "1\n00:00:01,000 --> 00:00:02,500\nHallo\n");
        var subtitles = await TextMediaReader.ReadAsync(srt);
        var project = await Project(new ProjectSaveOptions(true));
        project = project with
        {
            Sources = [.. project.Sources, subtitles],
            Tracks = [.. project.Tracks, new ProjectTrack(TrackKind.Subtitle, "Untertitel 1", [new ProjectClip(2, 1, 1.5, 0, Guid.NewGuid())], Guid.NewGuid())],
        };
        var path = Path.Combine(folder, "project.palkasvideo");
        await ProjectStorage.SaveAsync(path, project, new ProjectSaveOptions(true));
        var loaded = await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"));
        Assert.Equal("Hallo", loaded.Sources[2].TextDocument!.Cues.Single().Text);
        Assert.False(loaded.Sources[2].IsOffline);
    }

    [Fact]
    public async Task DamagedPackageIsRefused()
    {
        var path = Path.Combine(folder, "project.palkasvideo");
        await ProjectStorage.SaveAsync(path, await Project(new ProjectSaveOptions(true)), true);
        // Same length, other bytes: only the SHA-256 check can notice.
        using (var archive = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        await using (var stream = archive.Entries.Single(e => e.FullName.StartsWith("media/")).Open())
            stream.Write([9, 9, 9, 9, 9]);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache")));
        Assert.Equal("Eine Datei im Projektpaket stimmt nicht mit dem Original überein.", error.Message);
    }

    /// <summary>
    /// Opening a version 2 project gives each video clip with sound an audio-only twin on a new
    /// audio track right below it, and raises the version to 7.
    /// </summary>
    [Fact]
    public async Task OpeningVersion2ProjectUpgradesIt()
    {
        // The video is missing (offline), so opening needs no ffprobe.
        MediaAsset video = new(Path.Combine(folder, "gone.mp4"), MediaKind.Video, 10, TimeSpan.FromSeconds(4), 320, 240, 25, "h264", "aac", 48000, 2);
        var old = new StudioProject(2, "Alt", [video],
        [
            new ProjectTrack(TrackKind.Video, "Video 1", [new ProjectClip(0, 0, 4, null, Guid.NewGuid())], Guid.NewGuid()),
            new ProjectTrack(TrackKind.Audio, "Audio 1", [], Guid.NewGuid()),
        ], new ProjectView(ActiveRow: 1));
        var path = Path.Combine(folder, "old.palkasvideo.json");
        await File.WriteAllBytesAsync(path, ProjectStorage.Serialize(old));
        var loaded = await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"));
        Assert.Equal(7, loaded.Version);
        Assert.Equal(["Video 1", "Audio 2", "Audio 1"], loaded.Tracks.Select(t => t.Name));
        Assert.True(loaded.Tracks[1].Clips.Single().AudioOnly);
        Assert.Equal(2, loaded.View!.ActiveRow);
        Assert.True(loaded.Sources[0].IsOffline);
    }

    /// <summary>A clip pointing past the sources is refused on open and on save.</summary>
    [Fact]
    public async Task InvalidProjectIsRefused()
    {
        var project = await Project(new ProjectSaveOptions(false));
        project = project with { Tracks = [project.Tracks[0] with { Clips = [new ProjectClip(5, 0, 1, null)] }] };
        var path = Path.Combine(folder, "bad.palkasvideo.json");
        await File.WriteAllBytesAsync(path, ProjectStorage.Serialize(project));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache")));
        Assert.Equal("Die Projektdatei enthält einen ungültigen Clip.", error.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => ProjectStorage.SaveAsync(Path.Combine(folder, "out.palkasvideo.json"), project, false));
        // Two sources relinked to one file are refused too.
        var relinked = await Project(new ProjectSaveOptions(false));
        Assert.Throws<InvalidDataException>(() => ProjectStorage.Validate(ProjectStorage.MapSources(relinked, s => s with { FilePath = relinked.Sources[0].FilePath })));
    }

    /// <summary>
    /// Undo and redo travel in the plain project file and come back as the window rebuilds them on
    /// open; a package saved without history drops them.
    /// </summary>
    [Fact]
    public async Task UndoHistoryTravelsWithTheProject()
    {
        var original = await Project(new ProjectSaveOptions(false));
        var moved = original with { Tracks = [original.Tracks[0] with { Clips = [original.Tracks[0].Clips[0] with { Start = 4 }] }, original.Tracks[1]] };
        var project = moved with { History = new ProjectHistory([original with { Tracks = [] }, original], [original with { Name = "Weiter" }]) };
        var path = Path.Combine(folder, "project.palkasvideo.json");
        await ProjectStorage.SaveAsync(path, project, false);
        var loaded = await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"));
        var undo = ProjectContent.EditingHistory(loaded.History!.Undo, loaded);
        Assert.Equal(2, undo.Length);
        Assert.Single(ProjectContent.EditingHistory(loaded.History.Redo, loaded));
        var timeline = new ProjectTimeline();
        timeline.Restore(loaded);
        Assert.Equal(4, timeline.Tracks[0].Clips.Single().Start);
        timeline.Restore(ProjectContent.PreserveTrackHeights(undo[^1], loaded));
        Assert.Equal(1, timeline.Tracks[0].Clips.Single().Start);

        var package = Path.Combine(folder, "project.palkasvideo");
        await ProjectStorage.SaveAsync(package, project, new ProjectSaveOptions(true, History: false));
        Assert.Null((await ProjectStorage.LoadAsync(package, Path.Combine(folder, "cache"))).History);
    }

    /// <summary>
    /// As the window's RelinkAsync: a moved copy with the recorded hash brings the offline clip back,
    /// a different file does not match.
    /// </summary>
    [Fact]
    public async Task RelinkAcceptsOnlyTheSameContent()
    {
        var project = await Project(new ProjectSaveOptions(false));
        var path = Path.Combine(folder, "project.palkasvideo.json");
        await ProjectStorage.SaveAsync(path, project, false);
        var moved = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "moved")).FullName, "still.png");
        File.Move(project.Sources[0].FilePath, moved);
        var other = Path.Combine(folder, "other.png");
        await File.WriteAllBytesAsync(other, [1, 2, 3, 4, 6]);

        var loaded = await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"));
        var offline = loaded.Sources[0];
        Assert.True(offline.IsOffline);
        Assert.NotEqual(offline.ContentHash, await ProjectStorage.HashAsync(other), StringComparer.OrdinalIgnoreCase);
        Assert.Equal(offline.ContentHash, await ProjectStorage.HashAsync(moved), StringComparer.OrdinalIgnoreCase);
        var relinked = ProjectStorage.MapSources(loaded, s => s.ContentHash == offline.ContentHash ? s with { FilePath = moved, IsOffline = false } : s);
        var timeline = new ProjectTimeline();
        timeline.Restore(relinked);
        Assert.Equal(moved, timeline.Tracks[0].Clips.Single().Source.FilePath);
        await ProjectStorage.SaveAsync(path, relinked, false);
        Assert.False((await ProjectStorage.LoadAsync(path, Path.Combine(folder, "cache"))).Sources[0].IsOffline);
    }
}
