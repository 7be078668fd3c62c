using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalraTra.App;

/// <summary>
/// The studio's colour dialog: palette, RGB, hex and, where allowed, opacity. Every change is
/// passed to live at once so the preview follows; the result is null when the dialog is cancelled.
/// </summary>
internal static class StudioColorPicker
{
    private static readonly string[] Palette =
    [
        "#FFFFFF", "#C8D2E3", "#808080", "#000000", "#FF4D4D", "#FFB45F", "#FFCF70", "#FFF36B",
        "#7CE38B", "#2FBF71", "#79DDFF", "#3A8DFF", "#8A6CFF", "#FF6FD8", "#8B5A2B", "#1E2A3A"
    ];

    internal static string? Show(Window owner, string title, string value, Action<string> live, bool allowTransparency)
    {
        var colour = Parse(value);
        if (!allowTransparency) colour.A = 255;
        var dialog = new StudioDialog(owner, title, 420);
        var swatch = new Border { Height = 36, Margin = new Thickness(0, 0, 0, 10), BorderBrush = Brushes.SlateGray, BorderThickness = new Thickness(1) };
        dialog.Body.Children.Add(swatch);
        var palette = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        dialog.Body.Children.Add(palette);
        var hex = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        Slider Channel(string de, string en, double maximum)
        {
            dialog.Body.Children.Add(new TextBlock { Text = UiStrings.T(de, en) });
            var slider = new Slider { Minimum = 0, Maximum = maximum, IsMoveToPointEnabled = true, Margin = new Thickness(0, 0, 0, 6) };
            dialog.Body.Children.Add(slider);
            return slider;
        }
        var red = Channel("Rot", "Red", 255);
        var green = Channel("Grün", "Green", 255);
        var blue = Channel("Blau", "Blue", 255);
        var opacity = allowTransparency ? Channel("Deckkraft (%)", "Opacity (%)", 100) : null;
        dialog.Body.Children.Add(new TextBlock { Text = "Hex" });
        dialog.Body.Children.Add(hex);

        // Set while the controls are filled from the colour, so their change events are not taken
        // as edits.
        var syncing = false;
        void Refresh(bool fromHex)
        {
            syncing = true;
            try
            {
                swatch.Background = new SolidColorBrush(colour);
                red.Value = colour.R; green.Value = colour.G; blue.Value = colour.B;
                if (opacity is not null) opacity.Value = Math.Round(colour.A * 100.0 / 255.0);
                if (!fromHex) hex.Text = Text(colour);
            }
            finally { syncing = false; }
            live(Text(colour));
        }
        foreach (var entry in Palette)
        {
            var pick = Parse(entry);
            var button = new Button { Width = 26, Height = 22, Margin = new Thickness(0, 0, 4, 4), Background = new SolidColorBrush(pick), ToolTip = entry };
            // A palette colour keeps the current opacity.
            button.Click += (_, _) => { pick.A = colour.A; colour = pick; Refresh(false); };
            palette.Children.Add(button);
        }
        void Channels()
        {
            if (syncing) return;
            colour = Color.FromArgb(opacity is null ? (byte)255 : (byte)Math.Round(opacity.Value * 255.0 / 100.0), (byte)red.Value, (byte)green.Value, (byte)blue.Value);
            Refresh(false);
        }
        red.ValueChanged += (_, _) => Channels();
        green.ValueChanged += (_, _) => Channels();
        blue.ValueChanged += (_, _) => Channels();
        if (opacity is not null) opacity.ValueChanged += (_, _) => Channels();
        hex.TextChanged += (_, _) =>
        {
            if (syncing || !TryParse(hex.Text.Trim(), out var typed)) return;
            if (!allowTransparency) typed.A = 255;
            colour = typed;
            Refresh(true);
        };

        string? result = null;
        dialog.FixedActions(
            dialog.Button(UiStrings.T("Übernehmen", "Apply"), () => { result = Text(colour); dialog.DialogResult = true; }, isDefault: true),
            dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, secondary: true));
        Refresh(false);
        dialog.ShowDialog();
        return result;
    }

    /// <summary>Opaque colours are written as #RRGGBB, others as #AARRGGBB.</summary>
    private static string Text(Color colour) => colour.A == 255
        ? $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}"
        : $"#{colour.A:X2}{colour.R:X2}{colour.G:X2}{colour.B:X2}";

    private static Color Parse(string value) => TryParse(value, out var colour) ? colour : Colors.White;

    private static bool TryParse(string value, out Color colour)
    {
        try
        {
            colour = (Color)ColorConverter.ConvertFromString(value);
            return true;
        }
        catch (Exception error) when (error is FormatException or NotSupportedException or NullReferenceException)
        {
            colour = default;
            return false;
        }
    }
}
