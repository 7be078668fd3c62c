using System;
using System.Text;
using System.Text.Json;

namespace DalraTra.Core;

public static class LyricsProjectReader
{
    /// <summary>
    /// Case-insensitive names; nesting deeper than 32 levels fails to parse.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, MaxDepth = 32 };
    private static bool Present(System.Text.Json.JsonElement element, string name, out System.Text.Json.JsonElement value)
    {
        value = default;
        // A missing property and an explicit JSON null both count as absent.
        return element.ValueKind == System.Text.Json.JsonValueKind.Object && element.TryGetProperty(name, out value) &&
               value.ValueKind is not (System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null);
    }
    /// <summary>
    /// A present value of the wrong JSON kind throws instead of reading as absent.
    /// </summary>
    private static string? OptionalString(System.Text.Json.JsonElement e, string n) => Present(e, n, out var v) ? v.GetString() : null;
    private static double? OptionalNumber(System.Text.Json.JsonElement e, string n) => Present(e, n, out var v) ? v.GetDouble() : null;
    private static bool? OptionalFlag(System.Text.Json.JsonElement e, string n) => Present(e, n, out var v) ? v.GetBoolean() : null;
    /// <summary>
    /// An absent flag reads as false.
    /// </summary>
    private static bool Flag(System.Text.Json.JsonElement e, string n) => OptionalFlag(e, n) ?? false;

    /// <summary>
    /// Reads a Lyrics Studio project (.palkaslyrics, JSON, times in seconds) into text cues:
    /// {"version":1,"style":{…},"lines":[{"text","start","end","unlocked","style":{…},
    /// "words":[{"id","text","start","end","unlocked","characters":[{"id","text","start","end"}]}]}]}.
    /// Words become the cue's detail timing and must cover its text exactly; a line's start and end
    /// default to its first word's start and last word's end. A line's own style, else the project
    /// style, is read as a CueStyle. Cues must pass the same time and text rules as other text
    /// files and come back sorted by start.
    /// </summary>
    public static TextDocument Parse(string value, CancellationToken token = default)
    {
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(value, Json);
            if (OptionalNumber(root, "version") != 1 || !Present(root, "lines", out var lines) || lines.GetArrayLength() is 0 or > 20000)
                throw new MediaImportException("Die Datei ist kein unterstütztes Lyrics-Studio-Projekt.");
            var projectStyle = Present(root, "style", out var shared) ? shared.Deserialize<CueStyle>(Json) : null;
            var cues = new List<TextCue>();
            foreach (var line in lines.EnumerateArray())
            {
                token.ThrowIfCancellationRequested();
                var words = Present(line, "words", out var timed) ? timed.Deserialize<LyricsWord[]>(Json) : null;
                var text = OptionalString(line, "text") ?? "";
                var start = OptionalNumber(line, "start") ?? words?.FirstOrDefault()?.Start ?? double.NaN;
                var end = OptionalNumber(line, "end") ?? words?.LastOrDefault()?.End ?? double.NaN;
                var style = Present(line, "style", out var own) ? own.Deserialize<CueStyle>(Json) : projectStyle;
                if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end <= start || end > 604800)
                    throw new MediaImportException("Ungültige Zeitmarken: das Ende muss nach dem Start liegen (maximal 7 Tage).");
                if (string.IsNullOrWhiteSpace(text)) throw new MediaImportException("Eine Textzeile enthält keinen sichtbaren Text.");
                // An empty word list counts as a line without word timing.
                var cue = new TextCue(start, end, text, DetailTiming: words is { Length: > 0 } ? new LyricsDetail(1, words, Flag(line, "unlocked")) : null, Style: style);
                LyricsTiming.Validate(cue);
                AppearanceRules.ValidateStyle(style);
                cues.Add(cue);
            }
            return new TextDocument(cues.OrderBy(c => c.Start).ToArray(), value);
        }
        catch (InvalidDataException error) { throw new MediaImportException(error.Message, error); }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        { throw new MediaImportException("Die Lyrics-Projektdatei ist beschädigt.", error); }
    }
}
/// <summary>
/// Start and End are times of one letter within a word.
/// </summary>
public sealed record LyricsCharacter(string Id, string Text, double Start, double End);
public sealed record LyricsWord(string Id, string Text, double Start, double End, LyricsCharacter[]? Characters = null, bool Unlocked = false);
public sealed record LyricsDetail(int Version, LyricsWord[] Words, bool Unlocked = false);
// PendingColor = not yet sung, ActiveColor = singing now, SungColor = already sung.
public sealed record KaraokeStyle(KaraokeMode Mode = KaraokeMode.Fill,
    string PendingColor = "#C8D2E3", string ActiveColor = "#FFCF70", string SungColor = "#79DDFF");
