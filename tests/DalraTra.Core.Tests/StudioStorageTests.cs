/*
 * Checks the two clean-ups and the storage measurement against files laid out in a temporary
 * folder that Dispose removes. Write creates zero-filled files of a given size, so each expected
 * total is just the sum of the chosen sizes.
 */
using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>Clean-up of studio files and the storage overview.</summary>
public sealed class StudioStorageTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-storage-use-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    string Write(string relative, int bytes)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    static readonly string Hash = new('A', 64);

    /// <summary>Both clean-ups delete only the names the studio writes.</summary>
    [Fact]
    public async Task CleanUpRemovesOnlyStudioFiles()
    {
        Write($"PreviewMedia/{Hash}-{Hash}.mp4", 100);
        Write($"PreviewMedia/capture-{Guid.NewGuid():N}.mp4", 20);
        Write($"PreviewMedia/{Hash}-{Hash}.mkv", 7); // a reversed preview
        var foreign = Write("PreviewMedia/notes.txt", 5);
        // 127 is 100 + 20 + 7: both hash-named previews and the capture file are deleted, while
        // the 5-byte notes.txt is neither counted nor removed.
        Assert.Equal((127L, 0), await new PreviewCacheFiles(Path.Combine(folder, "PreviewMedia")).ClearAsync());
        Assert.Equal([foreign], Directory.GetFiles(Path.Combine(folder, "PreviewMedia")));

        var exports = Path.Combine(folder, "Exports");
        // A staging folder named ".albenia-render-" plus a GUID inside Exports is accepted;
        // RemoveAsync returns true and the folder is gone.
        var staging = Path.GetDirectoryName(Write($"Exports/.albenia-render-{Guid.NewGuid():N}/part.mp4", 10))!;
        var other = Path.GetDirectoryName(Write("Exports/Meine Videos/film.mp4", 10))!;
        Assert.True(await ExportTemporaryFiles.RemoveAsync(exports, staging));
        Assert.False(Directory.Exists(staging));
        // A user folder under Exports is refused with an exception and left in place.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ExportTemporaryFiles.RemoveAsync(exports, other));
        Assert.True(Directory.Exists(other));
    }

    /// <summary>
    /// Recordings count the referenced files plus Live_Capture_ files in the capture folders and
    /// beside each recording, each file once; other media there is not counted.
    /// </summary>
    [Fact]
    public void MeasuresEachBucket()
    {
        var settings = Path.Combine(folder, "Settings");
        Write($"Settings/PreviewMedia/{Hash}-audio.wav", 100);
        Write("Settings/PreviewMedia/notes.txt", 1);
        Write("Settings/ProjectMedia/a/b.png", 10);
        Write("Settings/TextAssets/t.txt", 20);
        Write("Settings/Recovery/r.palkasvideo.json", 30);
        Write("Settings/Assets/fonts/f.ttf", 40);
        Write("Captures/Live_Capture_1_Screen.mp4", 50);
        Write("Captures/other.mp4", 60);
        var recording = Write("Takes/Live_Capture_2_Microphone.wav", 70);
        Write("Takes/Live_Capture_2_Camera.mp4", 80);
        Write("Takes/song.mp3", 90);
        var project = Write("song.palkasvideo.json", 5);

        // The 200 for recordings is 50 + 70 + 80: the referenced microphone take is counted once
        // although it also matches the Live_Capture_ files beside it, and other.mp4 and song.mp3
        // stay out; the 1-byte notes.txt stays out of the 100.
        var usage = StudioStorageUsage.Measure(settings, [Path.Combine(folder, "Captures")], [recording], project);
        Assert.Equal(new StudioStorageUsage(200, 100, 65, 40, false), usage);
    }
}
