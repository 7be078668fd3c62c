/*
 * Turns a graphic's animation settings and elapsed time into scale, opacity and reveal values;
 * Animated reports whether any motion applies.
 */
namespace DalraTra.Core;

public sealed record GraphicMotionState(double Scale, double Opacity, double Reveal);

public static class GraphicMotion
{
    public static bool Animated(GraphicSettings settings) =>
        settings is not null
        && (settings.Kind == GraphicKind.LightTrail || KineticSettings.IsKinetic(settings) || settings.Animation != GraphicAnimation.None);

    public static GraphicMotionState At(GraphicSettings settings, double elapsed)
    {
        // Negative time clamps to zero, but raw is not capped; elapsed 1, rate 2 and duration 4
        // give 0.5.
        var raw = Math.Max(0, elapsed) * settings.AnimationRate / settings.AnimationDuration;
        var cycle = EffectEnvelope.Ease(raw, settings.AnimationEasing);
        // Pulse eases only the fractional part of raw, so it repeats every cycle, with scale
        // between .84 and 1.
        return settings.Animation switch
        {
            GraphicAnimation.Reveal => new(1, 1, cycle),
            GraphicAnimation.Draw => new(1, 1, cycle),
            GraphicAnimation.Pop => new(Math.Max(.001, cycle), cycle, 1),
            GraphicAnimation.Pulse => new(.92 + .08 * Math.Cos(EffectEnvelope.Ease(raw - Math.Floor(raw), settings.AnimationEasing) * 2 * Math.PI), 1, 1),
            _ => new(1, 1, 1)
        };
    }
}
