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
}
