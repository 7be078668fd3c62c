using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

/// <summary>Opens an exact Albenia karaoke pack without executing the HTML document.</summary>
public static class KaraokeHtmlReader
{
    /// <summary>
    /// Non-backtracking matching keeps the time linear on large or hostile pages; the lazy body
    /// stops at the first closing script tag.
    /// </summary>
    static readonly Regex Scripts = new("<script\\b(?<attrs>[^>]*)>(?<data>.*?)</script\\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// The id must start the attribute text or follow whitespace, so attributes such as data-id do
    /// not match.
    /// </summary>
    static bool IsKaraokeData(Match m) => Regex.IsMatch(m.Groups["attrs"].Value,
        "(?:^|\\s)id\\s*=\\s*[\"']karaoke-data[\"']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    static LyricsCharacter Character(JsonElement p) => new(p.GetProperty("id").GetString()!,
        p.GetProperty("text").GetString()!, p.GetProperty("start").GetDouble(), p.GetProperty("end").GetDouble());

    static (string Text, double Start) Timing(JsonElement p) =>
        (p.GetProperty("text").GetString()!, p.GetProperty("start").GetDouble());

    /// <summary>
    /// Only six-digit hex colours with a leading hash pass; shorthand or alpha forms are rejected.
    /// </summary>
    static bool InvalidColor(string c) => !Regex.IsMatch(c, "\\A#[\\da-fA-F]{6}\\z", RegexOptions.NonBacktracking);

    static double Number(string name, JsonElement placement)
    {
        double value = placement.GetProperty(name).GetDouble();
        // Positions are percentages; NaN, infinities and values outside 0 to 100 are rejected.
        if (!double.IsFinite(value) || value is < 0 or > 100)
            throw new InvalidDataException("Ungültige Textposition.");
        return value;
    }

    /// <summary>
    /// Reparsing the raw text gives a node independent of the JsonDocument that owns the element.
    /// </summary>
    static JsonNode Required(string name, JsonElement cue) =>
        JsonNode.Parse(cue.GetProperty(name).GetRawText())!;
}
