namespace DalraTra.Core;

/// <summary>Settings for one quick effect.</summary>
public sealed record EffectSettings(
    EffectKind Kind,
    double Intensity = 1.0,
    double FadeIn = 0.3,
    double Hold = 1.2,
    double FadeOut = 0.4,
    EffectEasing Easing = EffectEasing.Smooth,
    double StartScale = 1.0,
    double EndScale = 1.3,
    double CenterX = 0.5,
    double CenterY = 0.5,
    double Radius = 0.7,
    double Softness = 0.4,
    double Frequency = 8.0,
    double DutyCycle = 0.25,
    int Pulses = 0,
    bool Alternate = false,
    bool Black = false,
    double PixelSize = 24,
    int Seed = 1,
    string Color = "#000000",
    Guid? SwapTrackId = null,
    /// <summary>For swap effects (mosaic, wave): keep the effect applied after the swap, until the second clip ends.</summary>
    bool KeepActive = false,
    /// <summary>For the gradient overlay: gradient angle in degrees (0 means left to right).</summary>
    double Angle = 0.0,
    /// <summary>For the gradient overlay: the second color of the gradient.</summary>
    string Color2 = "#FFFFFF",
    /// <summary>A motion key track for this effect's intensity: if set, it overrides Intensity. Time is clip-local.</summary>
    MotionAnimation? Motion = null,
    /// <summary>Optional rectangle that limits area effects. Null means the full frame.</summary>
    EffectRegion? Region = null);

/// <summary>Normalized effect rectangle: position and size are both in the 0..1 range.</summary>
public sealed record EffectRegion(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Builds a region from two drag corners given in any order, e.g. (0.8, 0.6) to (0.2, 0.1)
    /// gives X 0.2, Y 0.1, Width 0.6, Height 0.5. Returns null when the drag is too small.
    /// </summary>
    public static EffectRegion? FromDrag(double x1, double y1, double x2, double y2)
    {
        // Clamp before measuring, so a drag that runs past the frame edge is cut at the edge and
        // the size never goes above 1.
        x1 = Math.Clamp(x1, 0, 1);
        y1 = Math.Clamp(y1, 0, 1);
        x2 = Math.Clamp(x2, 0, 1);
        y2 = Math.Clamp(y2, 0, 1);
        double width = Math.Abs(x2 - x1);
        double height = Math.Abs(y2 - y1);
        // A drag under 0.0001 in either direction, such as a plain click, returns null, which
        // means the full frame rather than an empty area.
        return width < 0.0001 || height < 0.0001 ? null
            : new EffectRegion(Math.Min(x1, x2), Math.Min(y1, y2), width, height);
    }
}
