/*
 * Builds the text shader for previewing generated HDR clips. Create picks a brightness in nits for
 * a clip, and CreateForNits writes the preview curve coefficients into an HLSL function. That
 * function converts sRGB colour to linear light, compresses peaks above 0.3 and encodes the result
 * back to sRGB.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Threading.Channels;
using DalraTra.Core;

namespace DalraTra.App;

sealed class GpuRenderUnavailableException : Exception
{
    public GpuRenderUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

internal static class GeneratedHdrPreview
{
    /// <summary>
    /// Generated clips use their animated HDR light at the source offset, or GeneratedHdr.White
    /// when they have none. All other clips use the reference white, 203 by default.
    /// </summary>
    internal static TextInkShader Create(TimelineClip clip, double referenceWhite = 203)
    {
        double nits = GeneratedHdr.IsGenerated(clip)
            ? (clip.Appearance?.HdrLight?.At(clip.SourceOffset) ?? GeneratedHdr.White(clip, referenceWhite))
            : referenceWhite;
        return CreateForNits(nits);
    }

    // The curve coefficients are interpolated into the shader source.
    internal static TextInkShader CreateForNits(double nits)
    {
        // HLSL needs invariant decimal separators.
        string N(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);
        var c = GeneratedHdr.PreviewCurve(100);
        // The light is scaled by time/100, then divided by its brightest channel and multiplied by
        // the curve value. This keeps the ratios between the channels while compressing the peak.
        string shader = $$"""
            float4 StudioText(float2 uv,float4 color,float time,float duration)
            {
                float3 low=color.rgb/12.92;
                float3 high=pow(max((color.rgb+0.055)/1.055,0),2.4);
                float3 light=lerp(low,high,step(0.04045,color.rgb))*(time/100);
                float peak=max(max(light.r,light.g),max(light.b,0.000001));
                float compressed={{N(c.Item3)}}*(peak+{{N(c.Item1)}})/(peak+{{N(c.Item2)}});
                float mapped=peak<=0.3?peak:compressed;
                light*=mapped/peak;
                float3 encoded=lerp(light*12.92,1.055*pow(max(light,0),1.0/2.4)-0.055,step(0.0031308,light));
                return float4(encoded,1);
            }
            """;
        var effect = new TextInkShader(shader);
        effect.Frame(nits, 1, 1, 1);
        return effect;
    }
}
