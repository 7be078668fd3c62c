/*
 * Describes a colour-key background removal and renders it as an ffmpeg geq filter fragment. Alpha
 * falls off with each pixel's RGB distance from the key colour. The colour channels are either
 * kept or replaced by a fixed foreground colour.
 */
namespace DalraTra.Core;

using System.Globalization;
using System.Text.RegularExpressions;

public sealed record BackgroundRemoval(
    string Color = "#000000", double Tolerance = .12, double Softness = .08, string? Foreground = null
) {
    /// <summary>
    /// \A and \z demand exactly '#' followed by six hex digits, with nothing after them, not even a
    /// trailing newline.
    /// </summary>
    internal static bool Hex(string? s) => s != null && Regex.IsMatch(s, @"\A#[0-9a-fA-F]{6}\z");
    internal static string N(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);

    public static void Validate(BackgroundRemoval? value) {
        if (value == null) return;
        if (!Hex(value.Color) || (value.Foreground != null && !Hex(value.Foreground)) ||
            !double.IsFinite(value.Tolerance) || value.Tolerance is < 0 or > 1 ||
            !double.IsFinite(value.Softness) || value.Softness is < .001 or > 1)
            throw new InvalidDataException("Ungültige Hintergrundentfernung / Invalid background removal.");
    }

    /// <summary>
    /// Expects the "#RRGGBB" form that Hex accepts.
    /// </summary>
    public static (byte R, byte G, byte B) Rgb(string color) => (
        Convert.ToByte(color.Substring(1, 2), 16),
        Convert.ToByte(color.Substring(3, 2), 16),
        Convert.ToByte(color.Substring(5, 2), 16)
    );

    /// <summary>
    /// Returns an empty string for null. Otherwise it returns a fragment with any leading comma
    /// removed and a trailing comma added, so further filters can follow it.
    /// </summary>
    public static string Filter(BackgroundRemoval? value, bool wide = false) {
        if (value == null) return "";
        Validate(value);
        var color = Rgb(value.Color);
        // Root-mean-square channel difference scaled to 0..1; pure white against a black key gives
        // 1.
        var distance =
            $"sqrt((pow(r(X,Y)-{color.R},2)+pow(g(X,Y)-{color.G},2)+pow(b(X,Y)-{color.B},2))/3)/255";
        var f = value.Foreground is { } fg ? Rgb(fg) : (R: (byte)0, G: (byte)0, B: (byte)0);
        string Chan(string name, byte replacement) => value.Foreground is null ? $"{name}(X,Y)" : replacement.ToString(CultureInfo.InvariantCulture);
        // The existing alpha is multiplied by a ramp: 0 up to Tolerance, rising to 1 over
        // Softness. With 0.12 and 0.08, a distance of 0.16 gives 0.5.
        return EffectFilters.Geq(name => name switch {
            "a" => $"alpha(X,Y)*clip(({distance}-{N(value.Tolerance)})/{N(value.Softness)},0,1)",
            "r" => Chan(name, f.R),
            "g" => Chan(name, f.G),
            _ => Chan(name, f.B)
        }, null, wide).TrimStart(',') + ",";
    }
}
