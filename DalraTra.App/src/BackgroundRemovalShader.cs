using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DalraTra.App;

/// <summary>
/// The style's in-shader effects, bound to the appearance: the brightness gain and, where a style
/// asked for it, the background removal, written as shader text at run time.
/// </summary>
internal static class BackgroundRemovalShader
{
    /// <summary>
    /// Returns null when there is nothing to do: no removal and a brightness of exactly 1.
    /// </summary>
    internal static Effect Create(Core.CueAppearance a)
    {
        var removal = a.BackgroundRemoval;
        if (removal is null)
            return a.Brightness == 1.0 ? null
                : new StudioShader(100) { Settings = new(a.Brightness, 0, 0, 0), Detail = new(0, 0, 0, 1) };

        // Validation runs before any value is written into the shader text.
        Core.BackgroundRemoval.Validate(removal);
        // Alpha rises from 0 at the tolerance distance to 1 one softness further away; distance is
        // the RMS channel difference, 0 to 1.
        var text =
            "float4 StudioText(float2 uv, float4 color, float time, float duration)\n" +
"{\n" +
$"    float3 delta = color.rgb - {Rgb(removal.Color)};\n" +
"    float distance = sqrt(dot(delta, delta) / 3.0);\n" +
$"    float alpha = saturate((distance - {Short(removal.Tolerance)}) / {Short(removal.Softness)});\n" +
$"    return float4({(removal.Foreground is { } hex ? Rgb(hex) : "color.rgb")} * {Short(a.Brightness)}, alpha);\n" +
"}";
        return new TextInkShader(text);
    }

    /// <summary>Up to nine decimal places, in the invariant culture.</summary>
    internal static string Short(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);

    internal static string Rgb(string hex)
    {
        var (r, g, b) = Core.BackgroundRemoval.Rgb(hex);
        // Example: channel 255 gives 1, channel 51 gives 0.2.
        return $"float3({Short(r / 255.0)},{Short(g / 255.0)},{Short(b / 255.0)})";
    }
}
