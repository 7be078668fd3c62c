using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class PersonalLibraryTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-library-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// A title cue captured as a preset and an animation saved as the window saves one; the same
    /// content is kept once, export/import adds only what is new, delete and clear remove.
    /// </summary>
    [Fact]
    public void PresetsGoThroughTheLibrary()
    {
        var timeline = new ProjectTimeline();
        timeline.Restore(RecoveryTests.Titled(folder));
        var text = PersonalLibrary.Capture(timeline.AllClips.Single())!;
        Assert.Equal((PresetKind.Text, "Hallo"), (text.Kind, text.Text));

        var library = new PersonalLibrary(Path.Combine(folder, "Library", "personal.json"));
        library.Put(text);
        library.Put(text with { Id = Guid.NewGuid(), Name = "Kopie" });
        var motion = MotionPresets.All[0].Motion;
        library.Put(new(Guid.NewGuid(), motion.Name, PresetKind.Animation, DateTimeOffset.Now, [], null, null, null, null, motion));
        Assert.Equal(["Fade In", "Kopie"], library.Read().Select(p => p.Name));

        var export = Path.Combine(folder, "History.palkashistory");
        library.Export(export);
        var other = new PersonalLibrary(Path.Combine(folder, "other.json"));
        Assert.Equal(2, other.Import(export));
        Assert.Equal(0, other.Import(export));

        library.Delete(library.Read()[0].Id);
        Assert.Equal(["Kopie"], library.Read().Select(p => p.Name));
        library.Clear();
        Assert.Empty(library.Read());
        // A library of another version is refused as invalid data, which the window shows.
        File.WriteAllText(export, File.ReadAllText(export).Replace("\"Version\": 1", "\"Version\": 2"));
        Assert.Throws<InvalidDataException>(() => other.Import(export));
    }
}
