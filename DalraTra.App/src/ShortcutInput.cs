using System.Linq;
using System.Windows;
using System.Windows.Input;
using DalraTra.Core;

namespace DalraTra.App;

internal static class ShortcutInput
{
    // Builds the settings display form ("Ctrl+Shift+H") of the shortcut this key event would
    // trigger; a lone modifier press yields the empty string and therefore matches nothing.
    internal static string Of(KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return "";
        string name = key switch { Key.Enter => "Enter", Key.PageUp => "PageUp", Key.PageDown => "PageDown", _ => key.ToString() };
        // Modifiers always come in Ctrl, Shift, Alt, Win order, e.g. "Ctrl+Shift+H", so the string
        // can be compared with stored gestures.
        return string.Join('+', new[] { (Keyboard.Modifiers.HasFlag(ModifierKeys.Control), "Ctrl"), (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), "Shift"), (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt), "Alt"), (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows), "Win") }.Where(part => part.Item1).Select(part => part.Item2).Append(name));
    }

    /// <summary>
    /// True only when the command has a non-empty gesture equal to this key event; an unassigned
    /// command never matches.
    /// </summary>
    internal static bool Matches(KeyEventArgs e, string command)
    {
        string gesture = StudioShortcuts.Gesture(command);
        return gesture is { Length: > 0 } && gesture == Of(e);
    }
}
