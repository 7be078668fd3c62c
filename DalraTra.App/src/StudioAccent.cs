/*
 * Switches the Studio accent between a fixed set of presets. Apply looks up the preset by id,
 * records it in Current, and writes its colour and a translucent copy to two application resource
 * keys. Brush and Tint read those keys back.
 */
using System.Windows;
using System.Windows.Media;

namespace DalraTra.App;

/// <summary>A single accent colour drives every Studio hover/selection by swapping the
/// resource brushes in place, so all bound controls follow without per-control handling.</summary>
internal static class StudioAccent
{
    internal sealed record Preset(string Id, string German, string English, string Color);

    internal static readonly Preset[] Presets =
    [
        new("orange", "Orange · ruhig", "Orange · muted", "#D99A63"),
        new("blue", "Blau", "Blue", "#85B9E8"),
        new("violet", "Violett", "Violet", "#AD97DE"),
        new("teal", "Türkis", "Teal", "#7CC5BD"),
        new("rose", "Rosé", "Rose", "#DA98AC")
    ];

    internal static string Current { get; private set; } = "orange";

    internal static Brush Brush => (Brush)Application.Current.FindResource("StudioAccent");
    internal static Brush Tint => (Brush)Application.Current.FindResource("StudioAccentTint");

    internal static void Apply(string id)
    {
        // Unknown ids fall back to the first preset.
        var preset = Presets.FirstOrDefault(p => p.Id == id) ?? Presets[0];
        void Set(string key, Color color)
        {
            // An existing unfrozen brush is recoloured in place, so holders of that instance
            // update; a frozen or missing brush is replaced.
            if (Application.Current.Resources.Contains(key) &&
                Application.Current.Resources[key] is SolidColorBrush { IsFrozen: false } brush)
            {
                brush.Color = color;
                return;
            }

            Application.Current.Resources[key] = new SolidColorBrush(color);
        }

        Current = preset.Id;
        var accent = (Color)ColorConverter.ConvertFromString(preset.Color);
        Set("StudioAccent", accent);
        // Color is a struct, so lowering alpha to 40 of 255 (about 16%) changes only this copy,
        // not the accent brush that was already set.
        accent.A = 40;
        Set("StudioAccentTint", accent);
    }
}
