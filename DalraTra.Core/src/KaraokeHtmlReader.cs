/*
 * Pulls the karaoke JSON out of an HTML page with regular expressions instead of running the page.
 * The JSON is rebuilt as a version 1 Lyrics Studio project and handed to LyricsProjectReader. Cues
 * become lines carrying text, times, position and optional karaoke colours. Malformed data and
 * wrong JSON types become MediaImportException, except errors raised by LyricsProjectReader
 * itself, which propagate unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

/// <summary>Opens an exact Albenia karaoke pack without executing the HTML document.</summary>
public static class KaraokeHtmlReader
{
    /// <summary>
    /// The lazy body stops at the first closing tag, and Singleline lets it span lines.
    /// NonBacktracking keeps matching linear in the page size.
    /// </summary>
    static readonly Regex Scripts = new("<script\\b(?<attrs>[^>]*)>(?<data>.*?)</script\\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The attribute must start the attribute text or follow whitespace, so an attribute such as
    /// `data-id` does not match.
    /// </summary>
    static bool IsKaraokeData(Match m) => Regex.IsMatch(m.Groups["attrs"].Value,
        "(?:^|\\s)id\\s*=\\s*[\"']karaoke-data[\"']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Missing properties or wrong JSON kinds throw KeyNotFoundException or
    /// InvalidOperationException, which Parse turns into a damaged-data error.
    /// </summary>
    static LyricsCharacter Character(JsonElement p) => new(p.GetProperty("id").GetString()!,
        p.GetProperty("text").GetString()!, p.GetProperty("start").GetDouble(), p.GetProperty("end").GetDouble());

    static (string Text, double Start) Timing(JsonElement p) =>
        (p.GetProperty("text").GetString()!, p.GetProperty("start").GetDouble());

    /// <summary>
    /// `\z` rejects a trailing newline that `$` would accept, so only `#` followed by exactly six
    /// hex digits passes.
    /// </summary>
    static bool InvalidColor(string c) => !Regex.IsMatch(c, "\\A#[\\da-fA-F]{6}\\z", RegexOptions.NonBacktracking);

    /// <summary>
    /// Positions are percentages from 0 to 100 inclusive. Anything else is an InvalidDataException,
    /// whose message Parse passes on.
    /// </summary>
    static double Number(string name, JsonElement placement)
    {
        double value = placement.GetProperty(name).GetDouble();
        if (!double.IsFinite(value) || value is < 0 or > 100)
            throw new InvalidDataException("Ungültige Textposition.");
        return value;
    }

    /// <summary>
    /// The raw JSON is copied unchanged, so type checks on text, start and end are left to
    /// LyricsProjectReader.
    /// </summary>
    static JsonNode Required(string name, JsonElement cue) =>
        JsonNode.Parse(cue.GetProperty(name).GetRawText())!;

    /// <summary>
    /// Reads only the JSON of the page's one script block with id "karaoke-data":
    /// {"karaoke":true,"colors":{"pending","active","sung"},"cues":[{"text","start","end",
    /// "placement":{"x","y"},"words":[{"id","text","start","end","characters":[{"id","text","start","end"}]}]}]}.
    /// Pages without karaoke carry "parts":[{"text","start"}] instead of words, reveal starts only,
    /// so each part lasts until the next one and the last until its cue ends. The data is turned
    /// into a Lyrics Studio project and read by LyricsProjectReader, so both share its checks.
    /// </summary>
    public static TextDocument Parse(string html, CancellationToken token = default)
    {
        // Zero matching blocks and several matching blocks are both rejected.
        var blocks = Scripts.Matches(html).Where(IsKaraokeData).ToArray();
        if (blocks.Length != 1) throw new MediaImportException("Die HTML-Datei enthält keine Karaoke-Daten aus dem Lyrics Studio.");
        var lines = new JsonArray();
        try
        {
            using var document = JsonDocument.Parse(blocks[0].Groups["data"].Value, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            KaraokeStyle? karaoke = null;
            // A missing or false flag selects reveal mode. A non-boolean value throws
            // InvalidOperationException.
            if (root.TryGetProperty("karaoke", out var flag) && flag.GetBoolean())
            {
                var colors = root.GetProperty("colors");
                string pending = colors.GetProperty("pending").GetString()!, active = colors.GetProperty("active").GetString()!, sung = colors.GetProperty("sung").GetString()!;
                if (InvalidColor(pending) || InvalidColor(active) || InvalidColor(sung)) throw new InvalidDataException("Ungültige Karaoke-Farbe.");
                karaoke = new KaraokeStyle(PendingColor: pending, ActiveColor: active, SungColor: sung);
            }
            foreach (var cue in root.GetProperty("cues").EnumerateArray())
            {
                token.ThrowIfCancellationRequested();
                // Karaoke cues must carry words, and other cues must carry parts and an end time.
                var words = karaoke is not null
                    ? cue.GetProperty("words").EnumerateArray().Select(Word).ToArray()
                    : Reveal(cue.GetProperty("parts").EnumerateArray().Select(Timing).ToArray(), cue.GetProperty("end").GetDouble());
                var placement = cue.GetProperty("placement");
                lines.Add(new JsonObject
                {
                    ["text"] = Required("text", cue),
                    ["start"] = Required("start", cue),
                    ["end"] = Required("end", cue),
                    ["words"] = JsonSerializer.SerializeToNode(words),
                    ["style"] = JsonSerializer.SerializeToNode(new CueStyle(X: Number("x", placement), Y: Number("y", placement), Karaoke: karaoke))
                });
            }
        }
        catch (InvalidDataException error) { throw new MediaImportException(error.Message, error); }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        { throw new MediaImportException("Die Karaoke-Daten der HTML-Datei sind beschädigt.", error); }
        // Parsed outside the try block, so exceptions from LyricsProjectReader are not rewrapped
        // here.
        var read = LyricsProjectReader.Parse(new JsonObject { ["version"] = 1, ["lines"] = lines }.ToJsonString(), token);
        return read with
        {
            Original = "ALBENIA KARAOKE HTML",
            TimingNote = "HTML-Karaoke-Player als Untertitel importiert. Zum Rendern: Rechtsklick → In Text-Cues umwandeln. Nur Text, Zeiten und Gestaltung wurden gelesen; kein HTML-Code wurde ausgeführt. Medien und Schriften separat hinzufügen. HTML ohne Karaoke enthält nur Einblendzeitpunkte; für vollständige Bearbeitungsdaten ASS oder .palkaslyrics verwenden."
        };
    }

    /// <summary>A word is read like a character and carries its characters' own times.</summary>
    static LyricsWord Word(JsonElement p)
    {
        // The word's own id, text and times are read like a character, and its characters are read
        // the same way.
        var word = Character(p);
        return new(word.Id, word.Text, word.Start, word.End, p.GetProperty("characters").EnumerateArray().Select(Character).ToArray());
    }

    /// <summary>
    /// Example: parts at 1.0 and 2.5 with cue end 4 give w1 from 1.0 to 2.5 and w2 from 2.5 to 4.
    /// An empty list gives no words.
    /// </summary>
    static LyricsWord[] Reveal((string Text, double Start)[] parts, double end) =>
        parts.Select((p, i) => new LyricsWord("w" + (i + 1), p.Text, p.Start, i + 1 < parts.Length ? parts[i + 1].Start : end)).ToArray();
}
