namespace DalraTra.Core;

public sealed partial class StudioKeymap
{
    private static readonly string[] Modifiers = ["Ctrl", "Shift", "Alt", "Win"];

    /// <summary>
    /// The form the App builds from a key press, so stored and pressed gestures compare with ==:
    /// parts trimmed, modifiers spelled Ctrl, Shift, Alt, Win and put in that order, the key last
    /// with an upper-case first letter ("shift + ctrl+s" gives "Ctrl+Shift+S"). A blank gesture
    /// stays "", which means removed.
    /// </summary>
    private static string Normalize(string gesture)
    {
        var parts = gesture.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Equals("Control", StringComparison.OrdinalIgnoreCase) ? "Ctrl" : char.ToUpperInvariant(p[0]) + p[1..])
            .ToArray();
        if (parts.Length == 0) return "";
        var held = parts[..^1];
        // Unknown modifier words are kept after the known ones rather than dropped.
        return string.Join('+', Modifiers.Where(m => held.Contains(m, StringComparer.OrdinalIgnoreCase))
            .Concat(held.Where(p => !Modifiers.Contains(p, StringComparer.OrdinalIgnoreCase)))
            .Append(parts[^1]));
    }
}
