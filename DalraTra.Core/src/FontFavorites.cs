/*
 * Loads and saves a JSON list of favourite font IDs at a fixed path. Read rejects oversized,
 * wrong-version or malformed content by throwing rather than returning a partial list. Write
 * checks the same rules before writing a temporary file beside the target and moving it over the
 * target.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraTra.Core;

/// <summary>Versioned, local favourite font IDs.</summary>
public sealed record FontFavoritesFile(int Version, string[] Fonts);

/// <summary>Atomically persists stable install IDs rather than mutable UI state.</summary>
public sealed class FontFavorites(string path)
{
    /// <summary>
    /// Unknown JSON properties fail deserialisation instead of being ignored.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        MaxDepth = 8,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Accepts "family:" plus at least one character with no control characters, or "file:" plus
    /// exactly 64 uppercase hexadecimal digits, in both cases at most 320 characters.
    /// </summary>
    static bool Valid(string? id) => id is { Length: <= 320 }
                                     && (id.StartsWith("family:", StringComparison.Ordinal) && id.Length > 7 && id.All(c => !char.IsControl(c))
                                         || id.StartsWith("file:", StringComparison.Ordinal) && id.Length == 69 && id.AsSpan(5).IndexOfAnyExcept("0123456789ABCDEF".AsSpan()) < 0);

    /// <summary>Returns an empty collection for a first run; corruption is surfaced.</summary>
    public string[] Read()
    {
        if (!File.Exists(path)) return [];
        if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new InvalidDataException("Font favourites file is too large.");
        var file = JsonSerializer.Deserialize<FontFavoritesFile>(File.ReadAllText(path), Json);
        if (file?.Version != 1 || file.Fonts is null || file.Fonts.Length > 5000 || file.Fonts.Any(id => !Valid(id))) throw new InvalidDataException("Invalid font favourites.");
        // Duplicates are dropped here, but the order from the file is kept.
        return file.Fonts.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Sorts de-duplicated IDs and replaces the manifest atomically.</summary>
    public void Write(System.Collections.Generic.IEnumerable<string> fonts)
    {
        var values = fonts.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (values.Length > 5000 || values.Any(id => !Valid(id))) throw new InvalidDataException("Invalid font favourites.");
        var absolute = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
        // A random suffix in the same directory keeps concurrent writers apart; the finally block
        // removes the temporary file if writing or the move fails.
        var temp = absolute + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(new FontFavoritesFile(1, values), Json)); File.Move(temp, absolute, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
