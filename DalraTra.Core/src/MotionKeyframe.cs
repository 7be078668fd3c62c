namespace DalraTra.Core;

/// <summary>
/// One vertex of a clip's motion curve: position offset, scale, rotation, opacity,
/// reveal, dissolve and brightness at a given time.
/// </summary>
public sealed record MotionKeyframe(double Time,
    double X = 0, double Y = 0,
    double ScaleX = 1, double ScaleY = 1,
    double Rotation = 0, double Opacity = 1,
    double Reveal = 1, double Dissolve = 0,
    double Brightness = 1);
