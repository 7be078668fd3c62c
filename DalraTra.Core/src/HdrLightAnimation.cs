/*
 * Describes a light level in nits over time as keyframes. At evaluates it directly, and Expression
 * builds an expression string for it. Both map elapsed time through AnimationClock with the same
 * duration, speed, repeat and reverse settings, then ease between neighbouring keyframes. Duration
 * and At rely on the non-empty, ascending frames that Validate enforces.
 */
namespace DalraTra.Core;

public sealed record HdrLightKeyframe(double Time, double Nits);

public sealed record HdrLightAnimation(
    HdrLightKeyframe[] Frames,
    double Speed = 1,
    MotionRepeat Repeat = MotionRepeat.Once,
    bool Reverse = false,
    EffectEasing Easing = EffectEasing.Smooth)
{
    public double Duration => Frames[^1].Time;

    public static void Validate(HdrLightAnimation? light)
    {
        if (light is null) return;
        // A null curve passes; otherwise 2 to 128 frames and a speed of .1 to 8 are required.
        if (light.Frames is null || light.Frames.Length is < 2 or > MaximumFrames || !double.IsFinite(light.Speed) || light.Speed is < .1 or > 8
            || !Enum.IsDefined(light.Repeat) || !Enum.IsDefined(light.Easing))
            throw new InvalidDataException("Ungültige HDR-Lichtkurve / Invalid HDR light curve.");
        double previous = -1;
        foreach (var frame in light.Frames)
        {
            if (frame is null || !double.IsFinite(frame.Time) || frame.Time is < 0 or > 604800 || frame.Time <= previous
                || !double.IsFinite(frame.Nits) || frame.Nits is < 0 or > 10000)
                throw new InvalidDataException("Lichtpunkte benötigen aufsteigende Zeiten und 0–10.000 Nits / Light keyframes require ascending times and 0–10,000 nits.");
            previous = frame.Time;
        }
        // Together with the strictly ascending times, this makes curve time span 0 to Duration.
        if (light.Frames[0].Time != 0)
            throw new InvalidDataException("Die Lichtkurve muss bei 0 Sekunden beginnen / Light curve must begin at time zero.");
    }

    public const int MaximumFrames = 128;

    public double AtTime(double elapsed) => AnimationClock.At(elapsed, Duration, Speed, Repeat, Reverse);

    public double At(double elapsed)
    {
        var time = AtTime(elapsed);
        var index = Array.FindIndex(Frames, frame => frame.Time >= time);
        // A time at or before the first frame, or past the last, holds that end value; frames
        // (0,100),(10,300) at time 5 give index 1 and fraction .5 for Ease.
        if (index == 0) return Frames[0].Nits; if (index < 0) return Frames[^1].Nits;
        var left = Frames[index - 1]; var right = Frames[index];
        return left.Nits + (right.Nits - left.Nits) * EffectEnvelope.Ease((time - left.Time) / (right.Time - left.Time), Easing);
    }

    internal string Expression(string elapsed) => KeyframeExpression.Value(Frames, AnimationClock.Expression(elapsed, Duration, Speed, Repeat, Reverse), f => f.Time, f => f.Nits, Easing);
}
