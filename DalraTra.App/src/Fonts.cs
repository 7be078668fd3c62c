/*
 * Keeps the list of fonts the studio offers and turns a text style into a WPF FontFamily to draw
 * with. The shared Choices collection starts with the bundled Lato and PT Serif and grows through
 * EnsureChoice, either when a style names a font or after Load and ImportFile copy a user font
 * into the local app-data folder under its SHA-256 name. Bundled copies are recognised by
 * comparing file hashes with BundledHashes, not by name. System font tables, bundled hashes and
 * resolved families are built lazily or cached once and shared by every caller. Inspect reports
 * which characters of a sample text a font lacks.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DalraTra.Core;

namespace DalraTra.App;

// Nominal system choices use the English Windows display name when present,
// falling back only when a family has no English name.
public static partial class FontCatalog
{
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, IncludedCopy alone makes a font Included, as does
    /// a name-only font with a bundled folder. Other name-only fonts count as Installed, and
    /// anything with a file counts as Custom.
    /// </summary>
    internal static FontSourceFilter Source(StudioFont font) =>
        (font.IncludedCopy || font.File is null && BundledFolder(font.Name) != null ? FontSourceFilter.Included :
            font.File is null ? FontSourceFilter.Installed : FontSourceFilter.Custom);

    internal static string SourceLabel(StudioFont font) => Source(font) switch
    {
        FontSourceFilter.Included => UiStrings.T("Mitgeliefert", "Included"),
        FontSourceFilter.Custom => UiStrings.T("Eigene / heruntergeladene Schrift", "Custom / downloaded font"),
        _ => UiStrings.T("Auf diesem Rechner installiert", "Installed on this computer")
    };
    /// <summary>
    /// Merges the current choices (with the selected included copy swapped in), the selected font
    /// and all system families. The key is the name for name-only or included fonts and the path
    /// otherwise, compared case-insensitively. DistinctBy keeps the first occurrence, so catalog
    /// entries win over a system family of the same name.
    /// </summary>
    internal static StudioFont[] Browse(StudioFont selected) =>
        ChoicesFor(selected).Prepend(selected).Concat(SystemChoices.Value)
            .DistinctBy(font => font.File is null || font.IncludedCopy ? "name:" + font.Name : "path:" + font.File, StringComparer.OrdinalIgnoreCase)
            .OrderBy(font => font.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(font => font.File, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Name-based fonts are keyed by trimmed upper-case name, so " lato " gives "family:LATO". File
    /// fonts are keyed by content hash, so a moved copy keeps its id. The result is null when the
    /// file is missing, larger than 33,554,432 bytes, or unreadable.
    /// </summary>
    internal static string? FavoriteId(StudioFont font)
    {
        if (font.File is null || font.IncludedCopy)
            return "family:" + font.Name.Trim().ToUpperInvariant();
        try
        {
            var file = new FileInfo(font.File);
            return file.Exists && file.Length <= 32L * 1024 * 1024 ? "file:" + Digest(font.File) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
    /// <summary>
    /// Available false means the font cannot be used at all. Available true with Missing null means
    /// no character map could be read. Otherwise Missing lists the absent code points, and may be
    /// empty.
    /// </summary>
    internal static FontInspection Inspect(StudioFont font, CueStyle style, string sample)
    {
        if (font.File is { } fileRef && !File.Exists(fileRef)) return new(false, null, UiStrings.T("Die zugehörige Schriftdatei fehlt. Bitte erneut laden.", "The font file is missing. Please load it again."));
        if (font.File is null && !Available(font.Name)) return new(false, null, UiStrings.T("Diese Schrift ist auf diesem Rechner nicht verfügbar.", "This font is not available on this computer."));
        try
        {
            GlyphTypeface? glyphs;
            // The size limit is checked before WPF parses the file.
            if (font.File is { } file && new FileInfo(file).Length > 32L * 1024 * 1024) return new(false, null, UiStrings.T("Die Schriftdatei ist zu groß.", "The font file is too large."));
            if (font.File is not null) glyphs = new(new(font.File, UriKind.Absolute));
            else
            {
                // For a name-only font, the family is resolved with the file cleared and the
                // style's bold and italic applied. Composite system families may have no single
                // glyph typeface, which is reported as usable but unchecked.
                var family = Resolve(style with { Font = font.Name, FontFile = null });
                if (!new Typeface(family, style.Italic ? FontStyles.Italic : FontStyles.Normal, style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out glyphs))
                    return new(true, null, UiStrings.T("Keine einzelne Zeichentabelle lesbar. Bei zusammengesetzten Systemschriften bitte die Vorschau kontrollieren.", "No single character map is readable. Check the preview for composite system fonts."));
            }
            // Whitespace, control and format characters and the two listed code-point ranges are
            // skipped. Each code point is checked once, and glyph index 0 counts as missing.
            var missing = sample.EnumerateRunes().Where(r => !Rune.IsWhiteSpace(r) && Rune.GetUnicodeCategory(r) is not (UnicodeCategory.Control or UnicodeCategory.Format) && !(r.Value is >= 917760 and <= 917999 or >= 65024 and <= 65039)).Select(r => r.Value).Distinct().Where(c => !glyphs.CharacterToGlyphMap.TryGetValue(c, out var glyph) || glyph == 0).ToArray();
            // At most 12 characters are listed. With 15 missing, 12 are shown followed by " …".
            var text = missing.Length == 0 ? UiStrings.T("Alle geprüften Zeichen sind in dieser Schrift vorhanden.", "All checked characters exist in this font.") : UiStrings.T("Nicht in der Schrift enthalten: ", "Not included in this font: ") + string.Join("  ", missing.Take(12).Select(c => $"{char.ConvertFromUtf32(c)} (U+{c:X4})")) + (missing.Length > 12 ? " …" : "") + UiStrings.T(". Windows kann dafür eine Ersatzschrift anzeigen.", ". Windows may display a fallback font for these characters.");
            return new(true, missing, text);
        }
        catch (Exception ex) when (ex is IOException or FileFormatException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException) { return new(false, null, UiStrings.T("Die Schrift kann nicht geprüft werden: ", "The font could not be checked: ") + ex.Message); }
    }
    /// <summary>
    /// The family a style draws with: its own font file when that exists, an installed family of that
    /// name, or the bundled copy of Lato or PT Serif. Any other font shows as Lato until it is added,
    /// as the text editor tells the user. Families are kept, since text is laid out on every frame.
    /// </summary>
    public static FontFamily Resolve(CueStyle style)
    {
        // The cache key includes the family name, so two families from one file are cached
        // separately.
        if (style.FontFile is { } file && File.Exists(file))
        {
            var full = Path.GetFullPath(file);
            // A family inside one file is addressed as "./File.ttf#Family" relative to its folder.
            return Resolved.GetOrAdd("file:" + full + "#" + style.Font, _ =>
                new FontFamily(new Uri(Path.GetDirectoryName(full)! + Path.DirectorySeparatorChar), "./" + Path.GetFileName(full) + "#" + style.Font));
        }
        // This lookup also matches localized names and the Source string, without regard to case.
        if (Installed.Value.TryGetValue(style.Font, out var installed)) return installed;
        // Any name that is neither installed nor bundled falls back to Lato.
        var name = BundledFolder(style.Font) is null ? "Lato" : style.Font;
        return Resolved.GetOrAdd("bundled:" + name, _ =>
            new FontFamily(new Uri(Path.Combine(BundledDirectory, BundledFolder(name)!) + Path.DirectorySeparatorChar), "./#" + name));
    }

    /// <summary>
    /// Shared cache of created families with case-insensitive keys. The shown code never removes
    /// entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, FontFamily> Resolved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The font name behind the text a font box shows: the matching catalog entry's name, or
    /// the text itself.</summary>
    internal static string NameFor(string text) => ChoiceFor(text)?.Name ?? text.Trim();

    /// <summary>The font file behind the text a font box shows; null for a font known by name only.</summary>
    internal static string? FileNameFor(string text) => ChoiceFor(text)?.File;

    // A custom font shows as "Name · Custom font", so entries are matched by what they display first.
    private static StudioFont? ChoiceFor(string text) =>
        Choices.FirstOrDefault(f => f.ToString() == text) ?? Choices.FirstOrDefault(f => f.Name == text.Trim());

    /// <summary>
    /// Each bundled family lives in its own subfolder of this directory, as BundledFolder maps.
    /// </summary>
    public static string BundledDirectory =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");

    /// <summary>
    /// The two bundled names count as available whether or not they are installed. They must match
    /// exactly in case, while installed names match case-insensitively.
    /// </summary>
    public static bool Available(string name) =>
        name is "Lato" or "PT Serif" || Installed.Value.ContainsKey(name);

    /// <summary>
    /// Built once on first use: one entry per distinct family, named in US English when the family
    /// has that name, else its first name or Source. Later duplicate names are dropped.
    /// </summary>
    private static readonly Lazy<StudioFont[]> SystemChoices = new(() =>
        Fonts.SystemFontFamilies.DistinctBy(f => f.Source, StringComparer.OrdinalIgnoreCase)
            .Select(f =>
            {
                // Family names can be localized; keep the selectable family name stable.
                var name = f.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-US"), out var english)
                    ? english : f.FamilyNames.Values.FirstOrDefault() ?? f.Source;
                return new StudioFont(name);
            })
            .DistinctBy(font => font.Name, StringComparer.OrdinalIgnoreCase).ToArray());

    /// <summary>
    /// Maps every localized name and the Source of each installed family to that family. When two
    /// families share a name, the first one enumerated keeps it.
    /// </summary>
    private static readonly Lazy<Dictionary<string, FontFamily>> Installed = new(() =>
        Fonts.SystemFontFamilies.SelectMany(f => f.FamilyNames.Values.Append(f.Source).Select(name => (name, f)))
            .DistinctBy(f => f.name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(f => f.name, f => f.f, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Keys look like "Lato/Lato-Regular.ttf" and map to hex SHA-256 values. A missing folder or an
    /// unreadable file simply leaves entries out, which makes the later included checks fail.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> BundledHashes = new(() =>
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in new[] { "Lato", "PTSerif" })
        {
            var directory = Path.Combine(BundledDirectory, family);
            if (!Directory.Exists(directory)) continue;
            foreach (var file in Directory.EnumerateFiles(directory, "*.ttf"))
                try { result[family + "/" + Path.GetFileName(file)] = Digest(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return result;
    });

    /// <summary>
    /// Seeded with the bundled families. EnsureChoice appends to it, and the collection raises
    /// change notifications when it does.
    /// </summary>
    public static ObservableCollection<StudioFont> Choices { get; } = new()
    {
        new("Lato"),
        new("PT Serif")
    };

    /// <summary>
    /// Maps display names to bundled folder names. Only the exact names "Lato" and "PT Serif"
    /// match.
    /// </summary>
    private static string? BundledFolder(string name) => name switch { "Lato" => "Lato", "PT Serif" => "PTSerif", _ => null };
    private static string Digest(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// True only when the asset names a bundled family, lists at least one file, and every listed
    /// file matches a bundled file by name and hash.
    /// </summary>
    internal static bool IsIncludedAsset(CatalogAsset asset) =>
        asset.Family is { } family && BundledFolder(family) is { } folder && asset.Files.Length != 0 &&
        asset.Files.All(f => BundledHashes.Value.TryGetValue(folder + "/" + f.Name, out var hash) && hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase));

    // The file name alone is not enough: the file's hash must match the bundled copy.
    private static bool IsIncludedCopy(CueStyle style)
    {
        // Only the regular-weight bundled file is compared, and files over the size limit are
        // rejected before hashing.
        if (style.FontFile is not { } path || BundledFolder(style.Font) is not { } folder) return false;
        var expectedName = folder == "Lato" ? "Lato-Regular.ttf" : "PT_Serif-Web-Regular.ttf";
        if (!BundledHashes.Value.TryGetValue(folder + "/" + expectedName, out var expected)) return false;
        try { return File.Exists(path) && new FileInfo(path).Length <= 32L * 1024 * 1024 && Digest(path).Equals(expected, StringComparison.OrdinalIgnoreCase); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Replaces the plain bundled entry with the selected included copy, so the selection matches
    /// an entry in the list.
    /// </summary>
    public static StudioFont[] ChoicesFor(StudioFont selected) => Choices
            .Select(f => selected.IncludedCopy && f.File is null && f.Name == selected.Name ? selected : f).ToArray();

    /// <summary>
    /// An included copy returns a new record that is not added to Choices. Other fonts match by
    /// file path (case-insensitive) or by name when there is no file. If nothing matches, an entry
    /// is added even for an unavailable font, so later calls find it and do not add duplicates.
    /// </summary>
    public static StudioFont EnsureChoice(CueStyle style)
    {
        if (IsIncludedCopy(style)) return new(style.Font, style.FontFile, true);
        var existing = Choices.FirstOrDefault(f =>
            style.FontFile is not null
                ? string.Equals(f.File, style.FontFile, StringComparison.OrdinalIgnoreCase)
                : f.File is null && f.Name == style.Font);
        if (existing is not null) return existing;
        var unavailable = new StudioFont(style.Font, style.FontFile);
        Choices.Add(unavailable);
        return unavailable;
    }

    // Clips can each carry their own text style; every referenced font file is collected.
    public static IEnumerable<MediaAsset> References(ProjectTimeline timeline) =>
        timeline.AllClips
            .SelectMany(c => new[] { c.StyleOverride?.FontFile, c.Appearance?.Graphic?.TextStyle?.FontFile })
            .Where(p => p is not null).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => new MediaAsset(p!, MediaKind.Font, File.Exists(p) ? new FileInfo(p).Length : 0));

    /// <summary>
    /// Throws IOException for the wrong extension, an oversized file or a font without a family
    /// name. The copy is named by hash, so importing the same file twice reuses one stored copy and
    /// never overwrites it. The CueStyle only carries the family and stored path into EnsureChoice.
    /// </summary>
    internal static StudioFont ImportFile(string source, string directory)
    {
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not (".ttf" or ".otf"))
            throw new IOException(UiStrings.T("Bitte eine TTF- oder OTF-Schrift wählen.", "Please choose a TTF or OTF font."));
        if (new FileInfo(source).Length > 32L * 1024 * 1024)
            throw new IOException(UiStrings.T("Die Schriftdatei ist zu groß.", "Font file is too large."));
        var family = new GlyphTypeface(new(Path.GetFullPath(source), UriKind.Absolute)).FamilyNames.Values.FirstOrDefault()
            ?? throw new IOException(UiStrings.T("Keine gültige Schriftart gefunden.", "No valid font found."));
        var stored = Path.Combine(directory, Digest(source) + extension);
        Directory.CreateDirectory(directory);
        if (!File.Exists(stored)) File.Copy(source, stored);
        return EnsureChoice(new CueStyle(family, 48, "#FFFFFF", "#B0000000", false, false, false, 50, 90, "center", "auto", "center", 94, stored));
    }

    /// <summary>
    /// A cancelled dialog returns null. Import failures are shown to the user as a message and also
    /// return null.
    /// </summary>
    public static StudioFont? Load(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Schriftdateien / Font files|*.ttf;*.otf",
            CheckFileExists = true,
            Title = UiStrings.T("Eigene Schriftart laden", "Load custom font")
        };
        if (dialog.ShowDialog(owner) != true) return null;

        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalraTra", "Fonts");
            return ImportFile(dialog.FileName, directory);
        }
        catch (Exception ex) when (ex is IOException or FileFormatException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StudioDialog.Info(owner, "Video Studio", ex.Message);
            return null;
        }
    }
}
/// <summary>
/// ChoiceFor matches on ToString first, so custom fonts are found by their " · Custom font" display
/// text.
/// </summary>
public sealed record StudioFont(string Name, string? File = null, bool IncludedCopy = false)
{
    public override string ToString() =>
        File is null || IncludedCopy ? Name : Name + " · " + UiStrings.T("Eigene Schrift", "Custom font");
}
internal sealed record FontInspection(bool Available, int[]? Missing, string Message);
