/*
 * Round-trips studio settings through their files and through a backup archive, each test in its
 * own temporary folder that Dispose deletes with everything in it. Preferences and font favourites
 * are saved, read back, then damaged to check the fallbacks. The backup test builds studio A on
 * disk, exports and inspects it, restores it over a studio B that already has its own favourites
 * and keymap, and finally tampers with the archive.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>Preferences, font favourites and the studio settings backup.</summary>
public sealed class StudioSettingsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Creates any missing parent folders first, so nested paths such as "A/Fonts/mine.ttf" can be
    /// written into the empty temporary folder.
    /// </summary>
    string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Preferences with the workspace layout and font favourites read back as written; a damaged preferences file gives the defaults.</summary>
    [Fact]
    public void PreferencesAndFavouritesReadBack()
    {
        var path = Path.Combine(folder, "preferences.json");
        var preferences = StudioPreferences.Default with
        {
            Accent = "blue", AutosaveEnabled = false, Render = new VideoExportOptions(60, 18),
            Workspace = new WorkspacePreferences([new PanelPreferences("Library", Floating: true, X: 10, Width: 320)], LibraryWidth: 300),
        };
        preferences.Save(path);
        // Compares the serialized JSON of both records, so the nested workspace and render
        // settings are compared by content.
        Assert.Equal(JsonSerializer.Serialize(preferences), JsonSerializer.Serialize(StudioPreferences.Load(path)));
        File.WriteAllText(path, "{ kaputt");
        // A file that does not parse yields the very same Default instance, which Assert.Same
        // checks.
        Assert.Same(StudioPreferences.Default, StudioPreferences.Load(path));

        var favourites = new FontFavorites(Path.Combine(folder, "font-favorites.json"));
        // The repeated "family:Zed" is dropped on write and first-seen order is kept; entries
        // carry a "family:" or "file:" prefix.
        favourites.Write(["family:Zed", "file:" + new string('A', 64), "family:Zed"]);
        Assert.Equal(["family:Zed", "file:" + new string('A', 64)], favourites.Read());
        // An entry without either prefix is refused when writing.
        Assert.Throws<InvalidDataException>(() => favourites.Write(["Arial"]));
        // A document with Version 2 makes Read throw rather than return an empty list.
        File.WriteAllText(Path.Combine(folder, "font-favorites.json"), "{\"Version\":2,\"Fonts\":[]}");
        Assert.Throws<InvalidDataException>(() => favourites.Read());
    }

    /// <summary>
    /// Export packs the settings, own fonts and the fonts personal presets use (each with its
    /// SHA-256); restoring into another studio merges favourites, keymap and presets and points the
    /// preset at the restored font. A file changed inside the archive is refused.
    /// </summary>
    [Fact]
    public void BackupRestoresIntoAnotherStudio()
    {
        var source = Path.Combine(folder, "A");
        (StudioPreferences.Default with { Accent = "blue" }).Save(Path.Combine(source, "preferences.json"));
        var keys = new StudioKeymap();
        keys.Set(StudioCommands.Undo, "Ctrl+Z");
        keys.Save(Path.Combine(source, "keymap.json"));
        Write("A/language.txt", "en"u8.ToArray());
        new FontFavorites(Path.Combine(source, "font-favorites.json")).Write(["family:Arial"]);
        Write("A/Fonts/mine.ttf", [1, 2, 3]);
        // brand.otf lies outside studio A, so the backup has to copy it in and rewrite the preset
        // that points to it.
        var brand = Write("elsewhere/brand.otf", [4, 5, 6]);
        new PersonalLibrary(Path.Combine(source, "Library", "personal.json")).Put(
            new StudioPreset(Guid.NewGuid(), "Titel", PresetKind.Text, DateTimeOffset.Now, [], Style: new CueStyle(FontFile: brand), Text: "Hallo"));

        var archive = Path.Combine(folder, "backup.zip");
        StudioBackup.Export(source, archive);
        var manifest = StudioBackup.Inspect(archive);
        // An outside font is packed under Fonts/ as the uppercase hex SHA-256 of its bytes plus
        // its own extension, matching what Convert.ToHexString returns.
        var packedBrand = "Fonts/" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(brand))) + ".otf";
        Assert.Equal([packedBrand, "Fonts/mine.ttf", "Library/personal.json", "font-favorites.json", "keymap.json", "language.txt", "preferences.json"],
            manifest.Files.Select(f => f.Path).Order(StringComparer.Ordinal));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(source, "keymap.json")))), manifest.Files.Single(f => f.Path == "keymap.json").Sha256);
        Assert.Equal(packedBrand, manifest.FontPaths[brand]);

        // B already has its own favourite and an own Redo binding, so the restore has to merge
        // with them instead of replacing them.
        var target = Path.Combine(folder, "B");
        new FontFavorites(Path.Combine(target, "font-favorites.json")).Write(["family:Zed"]);
        var own = new StudioKeymap();
        own.Set(StudioCommands.Redo, "Ctrl+Y");
        own.Save(Path.Combine(target, "keymap.json"));
        StudioBackup.Restore(archive, target);

        Assert.Equal("blue", StudioPreferences.Load(Path.Combine(target, "preferences.json")).Accent);
        Assert.Equal(["family:Arial", "family:Zed"], new FontFavorites(Path.Combine(target, "font-favorites.json")).Read());
        var merged = new StudioKeymap();
        merged.Load(Path.Combine(target, "keymap.json"));
        // Both bindings survive: Undo from the backup, Redo from B.
        Assert.Equal(("Ctrl+Z", "Ctrl+Y"), (merged.Gesture(StudioCommands.Undo), merged.Gesture(StudioCommands.Redo)));
        var preset = Assert.Single(new PersonalLibrary(Path.Combine(target, "Library", "personal.json")).Read());
        // The preset now names a file inside B holding the bytes of brand.otf.
        Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(preset.Style!.FontFile));
        Assert.StartsWith(target, preset.Style.FontFile);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "Fonts", "mine.ttf")));

        // Overwrites three bytes with three others, so the entry keeps its size and only the
        // recorded checksum can show the change.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        using (var stream = zip.GetEntry("Fonts/mine.ttf")!.Open())
            stream.Write([9, 9, 9]);
        Assert.Equal("Backup checksum mismatch.", Assert.Throws<InvalidDataException>(() => StudioBackup.Inspect(archive)).Message);
        // A preset font that went missing stops the backup before anything is written.
        File.Delete(brand);
        Assert.Throws<FileNotFoundException>(() => StudioBackup.Export(source, archive));
    }
}
