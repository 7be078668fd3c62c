using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class KeymapTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-keymap-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Gestures are stored in the form the window builds from a key press; a gesture another
    /// command already uses is refused and changes nothing; Save/Load, Import (merged over the
    /// current map) and Reset.
    /// </summary>
    [Fact]
    public void KeymapSetsSavesImportsAndResets()
    {
        StudioShortcuts.Validate();
        var keymap = new StudioKeymap();
        keymap.Set(StudioCommands.Undo, " control + z ");
        keymap.Set(StudioCommands.Redo, "shift+ctrl+y");
        Assert.Equal(("Ctrl+Z", "Ctrl+Shift+Y"), (keymap.Gesture(StudioCommands.Undo), keymap.Gesture(StudioCommands.Redo)));
        var error = Assert.Throws<InvalidDataException>(() => keymap.Set(StudioCommands.Delete, "ctrl+s"));
        Assert.Equal("Tastenkombination bereits belegt / Shortcut already assigned: Ctrl+S", error.Message);
        Assert.Equal("Delete", keymap.Gesture(StudioCommands.Delete));

        var path = Path.Combine(folder, "keymap.json");
        keymap.Save(path);
        var loaded = new StudioKeymap();
        loaded.Load(path);
        Assert.Equal("Ctrl+Z", loaded.Gesture(StudioCommands.Undo));
        var other = new StudioKeymap();
        other.Set(StudioCommands.Copy, "Ctrl+K");
        other.Import(path);
        Assert.Equal(("Ctrl+K", "Ctrl+Shift+Y"), (other.Gesture(StudioCommands.Copy), other.Gesture(StudioCommands.Redo)));
        other.Reset();
        Assert.Equal(("Ctrl+C", "Shift+R"), (other.Gesture(StudioCommands.Copy), other.Gesture(StudioCommands.Redo)));

        // A loaded map may give one command another's default, which blanks that default; other
        // shortcuts can still be changed afterwards.
        File.WriteAllText(path, """{"Schema":1,"Overrides":{"cue.delete":"Ctrl+S"}}""");
        var claimed = new StudioKeymap();
        claimed.Load(path);
        claimed.Set(StudioCommands.Copy, "Ctrl+K");
        Assert.Equal(("", "Ctrl+K"), (claimed.Gesture(StudioCommands.Save), claimed.Gesture(StudioCommands.Copy)));
    }
}
