/*
 * Packs a settings folder into a zip backup and restores one into it. Export gathers the listed
 * settings files and the loose fonts. It copies in any outside fonts that personal presets point
 * to, under content-hash names. It records each entry's size and SHA-256 in a manifest and writes
 * the zip through a temporary file. Read checks an archive against count and size limits, the path
 * whitelist and the manifest hashes, and Inspect returns just its manifest. Restore stages the
 * files, merges favorites, keymap and library with what exists, then moves each file into place,
 * undoing earlier writes if one fails.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DalraTra.Core;

public static class StudioBackup
{
    /// <summary>
    /// Cap on the summed size of all backed-up files, 512 MiB; each single file is separately held
    /// to 32 MiB.
    /// </summary>
    private const long Maximum = 512L * 1024 * 1024;
    /// <summary>
    /// Disallowing unmapped members makes a manifest with unknown properties fail to deserialize,
    /// and MaxDepth bounds nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 32, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Relative paths with forward slashes, matched verbatim and case-sensitively by Allowed.
    /// </summary>
    private static readonly string[] Settings = ["preferences.json", "keymap.json", "language.txt", "font-favorites.json", "Library/personal.json"];

    /// <summary>
    /// Accepts a listed settings path, or a .ttf/.otf file directly under Fonts/ with exactly one
    /// slash; "Fonts/A.TTF" passes, "Fonts/sub/a.ttf" fails the slash count.
    /// </summary>
    private static bool Allowed(string? path) =>
        path is not null && (Settings.Contains(path, StringComparer.Ordinal) ||
                             path.StartsWith("Fonts/", StringComparison.Ordinal) && path.Count(c => c == '/') == 1 &&
                             Path.GetExtension(path).ToLowerInvariant() is ".ttf" or ".otf");

    /// <summary>
    /// Rejects backslashes, colons and empty, "." or ".." segments before combining, then requires
    /// the result to start with root plus a separator, so a sibling such as "root2" cannot match.
    /// </summary>
    private static string Within(string root, string relative)
    {
        if (relative.Contains('\\') || relative.Contains(':') ||
            relative.Split('/').Any(s => s is "" or "." or ".."))
            throw new InvalidDataException("Invalid backup path.");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Backup path leaves settings folder.");
        // Walks from the resolved path up through every ancestor, refusing if any existing level
        // is a reparse point such as a symbolic link or junction; levels that do not exist are
        // skipped.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Backup does not follow linked folders or files.");
        return full;
    }
    /// <summary>
    /// Also accepts official asset fonts of exactly five segments, e.g. "Assets/fonts/a/b/f.otf",
    /// which are referenced but never copied.
    /// </summary>
    private static bool SafeReference(string? relative) =>
        relative is not null && (Allowed(relative) || relative.StartsWith("Assets/fonts/", StringComparison.Ordinal) &&
            relative.Split('/').Length == 5 && Path.GetExtension(relative).ToLowerInvariant() is ".ttf" or ".otf");

    /// <summary>
    /// All contents are read into memory first so the manifest can hash them before anything is
    /// written.
    /// </summary>
    public static void Export(string root, string output)
    {
        root = Path.GetFullPath(root);
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var personalFonts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var total = 0L;
        // Silently skips disallowed or absent files but throws on a file over 32 MiB, on one
        // pushing the running total past Maximum, or on a link; a path already added is neither
        // reread nor counted twice.
        void Add(string relative, string file)
        {
            if (!Allowed(relative) || !File.Exists(file))
                return;
            var info = new FileInfo(file);
            if (info.Length > 32L * 1024 * 1024 || total + info.Length > Maximum)
                throw new InvalidDataException("Personal backup exceeds its size limit.");
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Backup does not follow linked files.");
            if (!contents.ContainsKey(relative)) { contents[relative] = File.ReadAllBytes(file); total += info.Length; }
        }

        // Resolving through Within makes export abort if the settings folder or a settings file is
        // linked.
        foreach (var name in Settings)
            Add(name, Within(root, name));
        var fonts = Within(root, "Fonts");
        if (Directory.Exists(fonts))
            foreach (var file in Directory.EnumerateFiles(fonts, "*", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                var relative = "Fonts/" + Path.GetFileName(file);
                Add(relative, file);
                // Records the font's absolute path only when Add actually stored it.
                if (contents.ContainsKey(relative)) personalFonts[file] = relative;
            }

        var library = Within(root, "Library/personal.json");
        // Gathers both the preset style font and the graphic text-style font, drops nulls and
        // merges duplicates case-insensitively.
        foreach (var source in (File.Exists(library) ? PersonalLibrary.ReadFile(library) : [])
                 .SelectMany(p => new[] { p.Style?.FontFile, p.Appearance?.Graphic?.TextStyle?.FontFile })
                 .Where(p => p is not null).Distinct(StringComparer.OrdinalIgnoreCase)!)
        {
            var relative = Path.GetRelativePath(root, source!).Replace('\\', '/');
            // A font already under root at an allowed or official asset path is only referenced,
            // not copied again.
            if (SafeReference(relative)) { personalFonts[source!] = relative; continue; }
            if (!File.Exists(source)) throw new FileNotFoundException(
                "A personal preset font is missing; relink it before backing up.", source);
            if (new FileInfo(source!).Length > 32L * 1024 * 1024) throw new InvalidDataException("Font is too large.");
            // Outside fonts are stored under their hex SHA-256 plus lowercase extension, so
            // identical files share one entry; "x.TTF" becomes "Fonts/<64 hex chars>.ttf".
            relative = "Fonts/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source!))) +
                Path.GetExtension(source!).ToLowerInvariant();
            // Any extension other than .ttf or .otf makes the hashed name fail Allowed and aborts
            // export.
            if (!Allowed(relative)) throw new InvalidDataException("Unsupported personal font type.");
            Add(relative, source!); personalFonts[source!] = relative;
        }

        var official = new AssetCatalog(Path.Combine(root, "Assets"));
        // Only identifiers go into the manifest, not asset files: Installed(true) entries are
        // labelled "font:id@version", Installed(false) entries "sound:id@version".
        var ids = official.Installed(true).Select(p => $"font:{p.Asset.Id}@{p.Asset.Version}")
            .Concat(official.Installed(false).Select(p => $"sound:{p.Asset.Id}@{p.Asset.Version}")).ToArray();
        // Hashes are uppercase hex from Convert.ToHexString; Read recomputes and compares them.
        var manifest = new StudioBackupManifest(1, DateTimeOffset.Now, contents.Select(p =>
            new BackupFile(p.Key, p.Value.LongLength, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(p.Value)))).ToArray(),
            personalFonts, ids);
        // Writing to a uniquely named sibling and then moving it over the output leaves any
        // existing output untouched if zipping fails.
        var temporary = Path.GetFullPath(output) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var zip = System.IO.Compression.ZipFile.Open(temporary, System.IO.Compression.ZipArchiveMode.Create))
            {
                // The manifest is the one entry not listed in Files, which is why Read expects
                // Files.Length + 1 entries.
                using (var stream = zip.CreateEntry("manifest.json").Open()) JsonSerializer.Serialize(stream, manifest, Json);
                foreach (var (path, data) in contents)
                    using (var stream = zip.CreateEntry(path, System.IO.Compression.CompressionLevel.Optimal).Open()) stream.Write(data);
            }
            File.Move(temporary, output, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static (StudioBackupManifest Manifest, Dictionary<string, byte[]> Contents) Read(string archivePath)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(archivePath);
        // 10005 leaves room for the 10000-file manifest limit plus the manifest itself.
        if (zip.Entries.Count > 10005) throw new InvalidDataException("Too many backup files.");
        var manifestEntry = zip.GetEntry("manifest.json") ?? throw new InvalidDataException("Missing backup manifest.");
        if (manifestEntry.Length > 4L * 1024 * 1024) throw new InvalidDataException("Backup manifest is too large.");
        StudioBackupManifest manifest;
        using (var stream = manifestEntry.Open())
            manifest = JsonSerializer.Deserialize<StudioBackupManifest>(stream, Json) ?? throw new InvalidDataException("Invalid backup manifest.");
        // Absent arrays deserialize as null, so each is checked before the size limits are
        // applied.
        if (manifest.Version != 1 || manifest.Files is null || manifest.FontPaths is null || manifest.OfficialAssetIds is null ||
            manifest.Files.Length > 10000 || manifest.FontPaths.Count > 10000 || manifest.OfficialAssetIds.Length > 10000)
            throw new InvalidDataException("Invalid backup version or contents.");
        // Every declared path must pass Allowed, each size must lie in 0 to 32 MiB, the total must
        // stay within Maximum, and every font mapping must target a SafeReference path.
        if (manifest.Files.Any(f => f is null || !Allowed(f.Path) || f.Size is < 0 or > 32L * 1024 * 1024) ||
            manifest.Files.Sum(f => f.Size) > Maximum || manifest.FontPaths.Any(p => p.Key.Length > 4096 || !SafeReference(p.Value)) || manifest.OfficialAssetIds.Any(id => id is null || id.Length > 300))
            throw new InvalidDataException("Invalid backup contents.");
        // Entry names must be unique ignoring case and number exactly the files plus the manifest,
        // so no unlisted entry can ride along.
        if (zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count ||
            zip.Entries.Count != manifest.Files.Length + 1)
            throw new InvalidDataException("Duplicate or unexpected backup files.");
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            var entry = zip.GetEntry(file.Path) ?? throw new InvalidDataException("Missing backup file.");
            if (entry.Length != file.Size) throw new InvalidDataException("Backup file size mismatch.");
            using var stream = entry.Open();
            // The checked cast cannot overflow after the 32 MiB limit, and ReadExactly throws if
            // the entry ends early.
            var data = new byte[checked((int)file.Size)];
            stream.ReadExactly(data);
            if (!string.Equals(file.Sha256, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Backup checksum mismatch.");
            // Catches a path listed twice in the manifest.
            if (!contents.TryAdd(file.Path, data)) throw new InvalidDataException("Duplicate backup path.");
        }
        return (manifest, contents);
    }
    public static StudioBackupManifest Inspect(string file) => Read(file).Manifest;
    public static StudioBackupManifest Restore(string archivePath, string root)
    {
        var (manifest, contents) = Read(archivePath);
        root = Path.GetFullPath(root);
        // Every target path, including font mapping targets, is checked under root before any file
        // is touched.
        foreach (var path in contents.Keys) Within(root, path);
        foreach (var relative in manifest.FontPaths.Values) Within(root, relative);
        // The "AlbeniaBackup-" prefix is checked again in the finally block before recursive
        // deletion.
        var temporary = Path.Combine(Path.GetTempPath(), "AlbeniaBackup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            foreach (var (path, data) in contents) { var full = Within(temporary, path); Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllBytes(full, data); }
            if (contents.ContainsKey("preferences.json"))
            {
                // Round-trips preferences through StudioPreferences so the bytes written are
                // exactly what Save produces; a null result is rejected.
                var restored = JsonSerializer.Deserialize<StudioPreferences>(contents["preferences.json"])
                    ?? throw new InvalidDataException("Invalid preferences.");
                restored.Save(Path.Combine(temporary, "preferences.json")); contents["preferences.json"] = File.ReadAllBytes(Path.Combine(temporary, "preferences.json"));
            }
            // The language file must contain "de" or "en" after trimming whitespace.
            if (contents.TryGetValue("language.txt", out var language) && Encoding.UTF8.GetString(language).Trim() is not "de" and not "en")
                throw new InvalidDataException("Invalid language.");
            if (contents.ContainsKey("font-favorites.json"))
            {
                var merged = new FontFavorites(Path.Combine(temporary, "font-favorites.json"));
                // Backup favorites come first, followed by the existing ones, written into the
                // staged file.
                merged.Write(merged.Read().Concat(new FontFavorites(Within(root, "font-favorites.json")).Read()));
                contents["font-favorites.json"] = File.ReadAllBytes(Path.Combine(temporary, "font-favorites.json"));
            }
            if (contents.ContainsKey("keymap.json"))
            {
                // The existing keymap is loaded first and the backup keymap imported over it.
                var merged = new StudioKeymap(); merged.Load(Within(root, "keymap.json")); merged.Import(Path.Combine(temporary, "keymap.json"));
                merged.Save(Path.Combine(temporary, "keymap.json")); contents["keymap.json"] = File.ReadAllBytes(Path.Combine(temporary, "keymap.json"));
            }
            if (contents.ContainsKey("Library/personal.json"))
            {
                var imported = PersonalLibrary.ReadFile(Within(temporary, "Library/personal.json"));
                var merged = Path.Combine(temporary, "merged.json"); var target = new PersonalLibrary(merged);
                foreach (var preset in new PersonalLibrary(Within(root, "Library/personal.json")).Read()) target.Put(preset);
                // Each imported preset gets a new Id so it cannot clash with an existing preset,
                // and its font paths are rewritten to their restored locations.
                foreach (var preset in imported) target.Put(preset with { Id = Guid.NewGuid(),
                    Style = RestoreStyle(preset.Style),
                    Appearance = preset.Appearance?.Graphic is null ? preset.Appearance :
                        preset.Appearance with { Graphic = preset.Appearance.Graphic with { TextStyle = RestoreStyle(preset.Appearance.Graphic.TextStyle) } } });
                contents["Library/personal.json"] = File.ReadAllBytes(merged);
            }
            // Snapshots the current bytes of every target, with null where none exists, for
            // rollback.
            var originals = contents.Keys.ToDictionary(path => path, path => File.Exists(Within(root, path)) ? File.ReadAllBytes(Within(root, path)) : null);
            var moved = new List<string>();
            try
            {
                foreach (var (path, data) in contents)
                {
                    var target = Within(root, path); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    var temporaryTarget = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    // Each file goes to a sibling temp name and is then moved over the target, so
                    // a target is never left half-written.
                    try { File.WriteAllBytes(temporaryTarget, data); File.Move(temporaryTarget, target, true); moved.Add(path); }
                    finally { if (File.Exists(temporaryTarget)) File.Delete(temporaryTarget); }
                }
            }
            catch
            {
                // Undoes completed moves in reverse order, rewriting the old bytes or deleting
                // files that did not exist before, then rethrows.
                foreach (var path in moved.AsEnumerable().Reverse())
                {
                    var target = Within(root, path); var previous = originals[path];
                    if (previous is null) File.Delete(target); else File.WriteAllBytes(target, previous);
                }
                throw;
            }
            return manifest;
        }
        finally
        {
            var temp = Path.GetFullPath(temporary);
            // Deletes the staging folder only if it still resolves directly inside the temp
            // directory with the expected prefix.
            if (temp == Path.GetFullPath(Path.Combine(Path.GetTempPath(), Path.GetFileName(temporary))) && Path.GetFileName(temp).StartsWith("AlbeniaBackup-", StringComparison.Ordinal))
                Directory.Delete(temp, true);
        }
        // Maps a font path recorded at export to its restored location under root; e.g. a mapping
        // to "Fonts/<hash>.ttf" yields root/Fonts/<hash>.ttf, and unmapped paths are left
        // unchanged.
        CueStyle? RestoreStyle(CueStyle? style)
        {
            var relative = style?.FontFile;
            return relative is not null && manifest.FontPaths.TryGetValue(relative, out var backupPath)
                ? style with { FontFile = Within(root, backupPath) } : style;
        }
    }

}
