/*
 * Checks a text fill against fixed limits and throws InvalidDataException on the first failed
 * rule, while a null fill passes unchecked. Colours must be #RRGGBB or #AARRGGBB strings, as
 * tested by Color.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

public static class TextFillRules
{
    public static void Validate(TextFill? fill)
    {
        if (fill is null) return;
        if (!Enum.IsDefined(fill.Mode) || !double.IsFinite(fill.Angle) || fill.Angle is < 0 or > 360 ||
            fill.Stops?.Length > 64 || fill.Letters?.Length > 100000 ||
            (fill.Stops is not null && fill.Stops.Any(s => s is null || !double.IsFinite(s.Position) || s.Position is < 0 or > 1 || !Color(s.Color))) ||
            (fill.Letters is not null && fill.Letters.Any(l => l is null || l.Index is < 0 or > 1000000 || !Color(l.Color))) ||
            fill.Letters?.Select(l => l.Index).Distinct().Count() != fill.Letters?.Length ||
            fill.ShaderCode?.Length > 32768 || fill.ShaderName?.Length > 200 ||
            (fill.Mode == TextFillMode.Gradient && fill.Stops is not { Length: >= 2 }) ||
            (fill.Mode == TextFillMode.Shader && string.IsNullOrWhiteSpace(fill.ShaderCode)))
            throw new InvalidDataException("Ungültige Textfüllung / Invalid text fill.");
    }

    /// <summary>
    /// Accepts only #RRGGBB or #AARRGGBB; \A and \z reject a trailing newline that $ would allow.
    /// </summary>
    internal static bool Color(string? value) => value is not null && Regex.IsMatch(value, @"\A#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\z");
}
