/*
 * Describes a local HDR highlight boost: a feathered ellipse or rectangle in normalized source
 * coordinates, brightened toward a white level in nits and capped at a peak. Weight evaluates the
 * mask in C#. MaskExpression and Channels rebuild it as FFmpeg geq expressions, together with a PQ
 * decode, gain and re-encode, and Filter joins them. Clock maps clip time to source time so
 * animated levels follow reversed clips.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalraTra.Core;

public sealed record LocalHdrLight(
    EffectRegion Region,
    double WhiteNits = 1000,
    double PeakNits = 4000,
    double Softness = .25,
    LightMaskShape Shape = LightMaskShape.Ellipse,
    HdrLightAnimation? Animation = null)
{
    public static bool Supported(TimelineClip clip) =>
        !clip.AudioOnly && clip.Source.Kind is MediaKind.Video or MediaKind.Image;

    /// <summary>
    /// A null light passes. A width and height of at least .0001 keep the divisions by half-size
    /// finite, and the 1e-9 slack absorbs rounding in X+Width.
    /// </summary>
    public static void Validate(LocalHdrLight? light)
    { if (light is null) return; bool In(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
      var r = light.Region;
      if (r is null || !In(r.X, 0, 1) || !In(r.Y, 0, 1) || !In(r.Width, .0001, 1) || !In(r.Height, .0001, 1) ||
          r.X + r.Width > 1.000000001 || r.Y + r.Height > 1.000000001 ||
          !In(light.WhiteNits, 0, 10000) || !In(light.PeakNits, 1, 10000) || !In(light.Softness, 0, 1) ||
          !Enum.IsDefined(light.Shape)) throw new InvalidDataException("Ungültiger HDR-Lichtbereich / Invalid HDR light area.");
      HdrLightAnimation.Validate(light.Animation); }

    public double At(double sourceTime) => Animation?.At(sourceTime) ?? WhiteNits;

    public double Weight(double x, double y)
    {
        // Center/size are normalized against the source video, not its preview.
        double dx = (x - Region.X - Region.Width / 2) / (Region.Width / 2);
        double dy = (y - Region.Y - Region.Height / 2) / (Region.Height / 2);
        double d = Shape == LightMaskShape.Ellipse ? Math.Sqrt(dx * dx + dy * dy) : Math.Max(Math.Abs(dx), Math.Abs(dy));
        if (Softness == 0) return d <= 1 ? 1 : 0;
        // Smoothstep feather inside the region: with X=Y=.25, Width=Height=.5 and Softness=.25,
        // the point (.7,.5) gives d=.8, edge=.8 and weight .896.
        var edge = Math.Clamp((1 - d) / Softness, 0, 1); return edge * edge * (3 - 2 * edge); // soft feather
    }

    /// <summary>
    /// Reversed clips run backwards from the source tail: with SourceOffset 2, Duration 3 and rate
    /// 1, the offset is 5 and the rate -1, so 1 s elapsed maps to 4.
    /// </summary>
    private static (double Offset, double Rate) Clock(TimelineClip clip) =>
        clip.LocalLightClockOverride ?? (clip.SourceOffset + (clip.IsReversed ? clip.Duration * clip.PlaybackRate : 0), clip.PlaybackRate * (clip.IsReversed ? -1 : 1));
    // Native reverse clip timestamps count backwards from the source tail.
    // Treat that native clock as the normal source clock for cues.
    public static double SourceTime(TimelineClip clip, double elapsed)
    { var (offset, rate) = Clock(clip); return offset + elapsed * rate; }
    // Give FFmpeg the source time as an offset+rate*t expression.
    internal static string SourceExpression(TimelineClip clip, string elapsed)
    { var (offset, rate) = Clock(clip); return $"{N(offset)}+({elapsed})*{N(rate)}"; }
    /// <summary>
    /// Invariant culture keeps '.' as the decimal point in FFmpeg expressions under any locale.
    /// </summary>
    private static string N(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);
    internal string MaskExpression
    {
        get
        {
            // Pixel centres as normalized X/Y coordinates 0..1.
            string dx = $"((X+0.5)/W-{N(Region.X + Region.Width / 2)})/{N(Region.Width / 2)}";
            string dy = $"((Y+0.5)/H-{N(Region.Y + Region.Height / 2)})/{N(Region.Height / 2)}";
            // Mirrors Weight at pixel centres. Any non-Ellipse shape uses the larger axis
            // distance, which gives a rectangle.
            string d = Shape == LightMaskShape.Ellipse ? $"hypot({dx},{dy})" : $"max(abs({dx}),abs({dy}))";
            if (Softness == 0) return $"lte({d},1)";
            string e = $"clip((1-({d}))/{N(Softness)},0,1)"; return $"pow({e},2)*(3-2*({e}))";
        }
    }

    internal string[] Channels(double referenceWhite, string sourceTime)
    {
        // Decode the absolute PQ value of every R/G/B source plane.
        string linear(string c) => $"pow(max(pow(max({c}(X,Y)/65535,0),32/2523)-3424/4096,0)/max(2413/128-pow(max({c}(X,Y)/65535,0),32/2523)*2392/128,0.000001),16384/2610)";
        // Max-RGB limited to the peak; boosts highlights, but is never a
        // display/output tone mapper.
        string anim = Animation?.Expression(sourceTime) ?? N(WhiteNits);
        // The registers hold the mask (0), linear light per plane with 1.0 meaning 10000 nits
        // (1-3), and the gain (4). The gain is cut so the brightest channel stays within PeakNits:
        // white 2000 over reference 1000 gives 2, but max-RGB .3 with peak 4000 lowers it to
        // 1.333.
        string prefix = $"st(0,{MaskExpression});st(1,{linear("r")});st(2,{linear("g")});st(3,{linear("b")});" +
                        $"st(4,({anim})/{N(referenceWhite)});st(4,ld(4)*min(1,{N(PeakNits / 10000)}/max(0.000000001,max(ld(1),max(ld(2),ld(3)))*ld(4))));";
        // The prefix repeats because geq evaluates each channel separately. Outside the mask the
        // original sample passes unchanged.
        string Ch(string c, int i) => prefix +
            $"st(5,pow(clip(ld({i})*(1+(ld(4)-1)*ld(0)),0,1),2610/16384));" +
            "if(eq(ld(0),0)," + c + "(X,Y),65535*pow((3424/4096+ld(5)*2413/128)/(1+ld(5)*2392/128),2523/32))";
        return new[] { Ch("r", 1), Ch("g", 2), Ch("b", 3), "alpha(X,Y)" };
    }
    internal string Filter(double referenceWhite, string sourceTime)
    {
        string[] exprs = Channels(referenceWhite, sourceTime);
        string c = string.Join(':', new[] { "r", "g", "b", "a" }.Select((name, idx) => name + "='" + exprs[idx] + "'"));
        // The trailing comma lets callers append further filters.
        return "geq=" + c + ",";
    }
}
