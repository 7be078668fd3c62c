/*
 * Chooses the white level in nits for title and graphic clips and builds FFmpeg filter text that
 * brings clips into HDR and, for preview, back to SDR. White levels come from the clip's override,
 * an animation or the timeline's SDR reference white. Hdr prepends the conversion and, for
 * animated generated clips, a geq pass that rescales light per frame. Sdr wraps that chain with a
 * tonemap while carrying alpha on a separate branch, and PreviewCurve gives the matching curve
 * coefficients.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DalraTra.Core;

public static class GeneratedHdr
{
    public const double ReferenceWhite = 203;
    public const double PreviewPeak = 100;

    public static bool IsGenerated(TimelineClip c) => c.Source.Kind is MediaKind.Title or MediaKind.Graphic;
    // A white overlay follows the chosen SDR reference until the user explicitly overrides it.
    public static double White(TimelineClip c, double referenceWhite = ReferenceWhite) => c.Appearance?.HdrWhiteNits ?? referenceWhite;
    /// <summary>
    /// Generated clips follow the timeline reference white unless overridden; HDR sources use 203
    /// nits and other sources use the timeline value.
    /// </summary>
    public static double White(ProjectTimeline timeline, TimelineClip c) => IsGenerated(c)
        ? White(c, timeline.SdrReferenceWhiteNits)
        : c.Source.Color?.IsHdr == true ? ReferenceWhite : timeline.SdrReferenceWhiteNits;
    public static double WhiteAt(ProjectTimeline timeline, TimelineClip clip, double sourceTime)
        => IsGenerated(clip) && clip.Appearance?.HdrLight is { } animation ? animation.At(sourceTime) : White(timeline, clip);
    internal static string WhiteExpression(ProjectTimeline timeline, TimelineClip clip, string sourceTime)
        => IsGenerated(clip) && clip.Appearance?.HdrLight is { } animation ? animation.Expression(sourceTime) : N(White(timeline, clip));
    /// <summary>
    /// Generated clips need the HDR path in an HDR project or whenever they carry an explicit white
    /// or a light animation.
    /// </summary>
    public static bool Enabled(ProjectTimeline timeline, TimelineClip c)
        => IsGenerated(c) && (timeline.ColorMode == ExportColorMode.Hdr || c.Appearance?.HdrWhiteNits != null || c.Appearance?.HdrLight != null);
    public static string Hdr(TimelineClip clip) => ExportColor.ToHdr(clip.Source, IsGenerated(clip) ? White(clip) : ReferenceWhite);
    public static string Hdr(ProjectTimeline timeline, TimelineClip clip)
    {
        if (clip.Appearance?.LocalLight is { } local)
            return ExportColor.ToHdr(clip.Source, White(timeline, clip))
                + local.Filter(White(timeline, clip), LocalHdrLight.SourceExpression(clip, "T"));
        // The animation is authored on the generated clip timeline.
        // Filter time remains local; the path below receives whole-source time.
        if (!IsGenerated(clip) || clip.Appearance?.HdrLight is not { } animation)
            return ExportColor.ToHdr(clip.Source, White(timeline, clip));
        // Gain is the animated white relative to 203, matching the ReferenceWhite the conversion
        // below uses; an animation at 406 nits gives a gain of 2.
        var gain = "(" + animation.Expression("T+" + N(clip.SourceOffset)) + ")/203";
        // Register 0 is refreshed only at the first pixel of each row. Each channel is decoded
        // from 16-bit PQ to linear light, multiplied by the gain, clamped to the PQ range and
        // encoded back.
        string Channel(string d) =>
            "if(eq(X,0),st(0,(" + gain + ")),0);" +
            "st(1,pow(max(" + d + "(X,Y)/65535,0),32/2523));" +
            "st(2,pow(max(ld(1)-3424/4096,0)/max(2413/128-ld(1)*2392/128,0.000001),16384/2610));" +
            "st(3,pow(clip(ld(2)*ld(0),0,1),2610/16384));" +
            "65535*pow((3424/4096+ld(3)*2413/128)/(1+ld(3)*2392/128),2523/32)";
        return ExportColor.ToHdr(clip.Source, ReferenceWhite)
               + "geq=r='" + Channel("r") + "':g='" + Channel("g") + "':b='" + Channel("b") + "':a='alpha(X,Y)',";
    }

    public static bool PreviewEnabled(ProjectTimeline timeline, TimelineClip clip)
        => clip.Appearance?.LocalLight != null || Enabled(timeline, clip)
           // In an HDR project, non-HDR video and images are previewed through the same PQ path.
           || (timeline.ColorMode == ExportColorMode.Hdr && !clip.AudioOnly &&
               clip.Source.Color is not { IsHdr: true } &&
               clip.Source.Kind is MediaKind.Video or MediaKind.Image);

    static string N(double v) => v.ToString("0.#########", CultureInfo.InvariantCulture);

    public static string Sdr(ProjectTimeline timeline, TimelineClip clip)
    {
        // Clips outside the HDR preview path get only the plain SDR conversion prefix.
        if (!PreviewEnabled(timeline, clip)) return VideoColorConversion.PrefixForSdr(clip.Source);
        // A random label suffix lets chains from several clips share one filter graph without
        // clashing pad names.
        var id = "art" + Guid.NewGuid().ToString("N");
        // HDR sources with a local light are tone mapped with a lower peak;
        // everything else keeps the standard 100 nit mapping.
        var peak = clip.Source.Color?.IsHdr == true && clip.Appearance?.LocalLight != null ? 10 : PreviewPeak;
        // Alpha is split off before the colour planes go from PQ BT.2020 to linear BT.709, are
        // tonemapped and are converted to the sRGB transfer. Mergeplanes then takes the three
        // colour planes and puts alpha back as the fourth.
        return Hdr(timeline, clip) +
               "split[" + id + "rgb][" + id + "a];[" + id + "a]alphaextract[" + id + "alpha];" +
               "[" + id + "rgb]format=rgba64le,format=gbrp16le," +
               "zscale=pin=bt2020:tin=smpte2084:min=gbr:rin=full:p=bt709:t=linear:m=gbr:r=full:npl=100," +
               "format=gbrpf32le,tonemap=mobius:param=0.3:desat=0:peak=" + N(peak) +
               ",zscale=t=iec61966-2-1:m=gbr:r=full,format=gbrap16le[" + id + "colour];" +
               "[" + id + "colour][" + id + "alpha]mergeplanes=map0s=0:map0p=0:map1s=0:map1p=1:map2s=0:map2p=2:map3s=1:map3p=0:format=gbrap16le,";
    }

    /// <summary>The monotonic tone curve FFmpeg applies internally for mobius tonemapping.</summary>
    public static (double A, double B, double D) PreviewCurve(double peak = PreviewPeak)
    {
        // With peak 100, a ≈ -0.0896, b ≈ 0.405 and d ≈ 1.005.
        var a = -0.09 * (peak - 1) / (-0.51 + peak);
        var b = (0.09 - 0.60 * peak + peak) / (peak - 1);
        return (a, b, (b + 0.30) * (b + 0.30) / (b - a));
    }
}
