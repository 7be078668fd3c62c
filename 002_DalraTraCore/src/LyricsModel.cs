using System;
using System.Text;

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
