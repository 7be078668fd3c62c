/*
 * Builds FFmpeg filter-graph fragments that run clip appearance and effect processing on the GPU
 * through libplacebo custom shaders. Each shader's GLSL text is UTF-8 encoded and hex-encoded into
 * a custom_shader_bin option. Shader and Pixels wrap one hook in a full libplacebo stage followed
 * by format=vulkan. CPU geq filter strings from EffectFilters and BackgroundRemoval are
 * pattern-matched by Geq and their four channel expressions recompiled by GpuPixelExpression. Blur
 * is instead written directly as a multi-pass Gaussian shader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace DalraTra.Core;
internal static class GpuHdrFilters
{
    internal const string Rgb = "format=rgba64le:colorspace=gbr:color_primaries=bt2020:color_trc=smpte2084:range=pc:alpha_mode=straight:peak_detect=0:tonemapping=clip:gamut_mode=clip:contrast_recovery=0:apply_filmgrain=0:apply_dolbyvision=0:deband=0:dithering=none:disable_linear=1";
    /// <summary>
    /// Formats invariantly with up to nine decimals and no trailing zeros, e.g. 2 gives "2", 0.5
    /// gives "0.5" and 1/3 gives "0.333333333".
    /// </summary>
    internal static string N(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);
    internal static string Shader(string shader) => ",libplacebo=" + Rgb + ":custom_shader_bin=" + System.Convert.ToHexString(Encoding.UTF8.GetBytes(shader)) + ",format=vulkan";
    /// <summary>
    /// Passes each channel through unchanged; pixelAt in the generated shader divides rgb by alpha,
    /// so the output is straight alpha.
    /// </summary>
    internal static string StraightOutput => ":custom_shader_bin=" + System.Convert.ToHexString(Encoding.UTF8.GetBytes(GpuPixelExpression.Shader(new[] { "r(X,Y)", "g(X,Y)", "b(X,Y)", "alpha(X,Y)" }, 0, 30)));
    /// <summary>
    /// Channels are read through pixelAt, which is unpremultiplied and scaled to 0–65535, so colour
    /// is multiplied by 65535/alpha with the divisor held at 1 or more.
    /// </summary>
    internal static string Unpremultiply => Pixels(new[]
    {
        "r(X,Y)*65535/max(1,alpha(X,Y))", "g(X,Y)*65535/max(1,alpha(X,Y))",
        "b(X,Y)*65535/max(1,alpha(X,Y))", "alpha(X,Y)"
    }, 0, 30);
    internal static string Pixels(IReadOnlyList<string> channels, double origin, int fps, string? enabled = null) =>
        Shader(GpuPixelExpression.Shader(channels, origin, fps, enabled));
    internal static string SourceOutput(double whiteNits, string alpha, int fps) =>
        SourceOutput(N(whiteNits), alpha, fps);
    /// <summary>
    /// whiteNits is compiled as an expression, not parsed as a number, so it may depend on T or N.
    /// </summary>
    internal static string SourceOutput(string whiteNits, string alpha, int fps)
    {
        string pq = "";
        // This is a text comparison against the formatted reference white, so equal values in
        // another spelling still take the rescale path.
        if (whiteNits != N(GeneratedHdr.ReferenceWhite)) {
            // Decodes SMPTE 2084 (PQ) to linear light, multiplies by whiteNits/203, clamps to 0–1
            // and encodes back to PQ.
            pq = "vec3 p=pow(max(c.rgb,vec3(0.0)),vec3(32.0/2523.0));" +
                 "vec3 light=pow(max(p-vec3(3424.0/4096.0),vec3(0.0))/max(vec3(2413.0/128.0)-p*(2392.0/128.0),vec3(0.000001)),vec3(16384.0/2610.0));" +
                 "p=pow(clamp(light*(" + new GpuPixelExpression(whiteNits).Compile() + ")/203.0,0.0,1.0),vec3(2610.0/16384.0));" +
                 "c.rgb=pow((vec3(3424.0/4096.0)+p*(2413.0/128.0))/(vec3(1.0)+p*(2392.0/128.0)),vec3(2523.0/32.0));";
        }
        string shader = "//!HOOK OUTPUT\n//!BIND HOOKED\n//!COMPONENTS 4\n" +
                        "vec4 hook(){vec4 c=HOOKED_tex(HOOKED_pos);float N=float(frame-1);float T=N/" + fps.ToString(CultureInfo.InvariantCulture) + ".0;" +
                        "c.rgb=c.a>0.000001?c.rgb/c.a:vec3(0.0);" + pq +
                        "c.a=clamp(c.a*(" + new GpuPixelExpression(alpha).Compile() + "),0.0,1.0);return c;}\n";
        return ":custom_shader_bin=" + System.Convert.ToHexString(Encoding.UTF8.GetBytes(shader));
    }

    internal static string Geq(string reference, double origin, int fps)
    {
        // Accepts only the exact shape ",format=gbrap16le,geq=r='…':g='…':b='…':a='…'" with an
        // optional ":enable='…'"; anything else throws.
        var qualifier = Regex.Match(reference, "^,?format=gbrap16le,geq=r='([^']*)':g='([^']*)':b='([^']*)':a='([^']*)'(?::enable='([^']*)')?,?$");
        if (!qualifier.Success) throw new NotSupportedException("This effect has not been compiled for GPU processing.");
        return Pixels(Enumerable.Range(1, 4).Select(i => qualifier.Groups[i].Value).ToArray(), origin, fps,
            qualifier.Groups[5].Success ? qualifier.Groups[5].Value : null);
    }
    internal static string Base(CueAppearance? appearance, double unit, double origin, int fps)
    {
        if (appearance is null) return "";
        string output = "";
        // The order is background removal, then colour with brightness and opacity held at 1, then
        // a separate brightness and opacity multiply.
        if (appearance.BackgroundRemoval is { } removal) output += Geq(BackgroundRemoval.Filter(removal, true), origin, fps);
        string color = EffectFilters.Base(appearance with { Brightness = 1, Opacity = 1 }, unit, true);
        if (color.Length > 0) output += Geq(color, origin, fps);
        if (appearance.Brightness != 1 || appearance.Opacity != 1)
            output += Pixels(new[]
            {
                "r(X,Y)*" + N(appearance.Brightness), "g(X,Y)*" + N(appearance.Brightness),
                "b(X,Y)*" + N(appearance.Brightness), "alpha(X,Y)*" + N(appearance.Opacity)
            }, origin, fps);
        return output;
    }

    internal static string Effect(TimelineClip clip, double unit, VideoFrameSize canvas, double origin, int fps)
    {
        // Rebuilds the clip with Start shifted by -origin, so the calls below use origin 0 and
        // clip-relative time.
        clip = new(clip.Source, TimeSpan.FromSeconds(clip.Duration)) { Start = clip.Start - origin, Appearance = clip.Appearance };
        if (clip.Appearance?.Effect?.Kind is EffectKind.Blur) return Blur(clip, unit, 0, fps);
        string filter = EffectFilters.For(clip, unit, canvas, true);
        return filter.Length is 0 ? "" : Geq(filter, 0, fps);
    }

    private static string Blur(TimelineClip clip, double unit, double origin, int fps)
    {
        var effect = clip.Appearance!.Effect!;
        if (effect.Intensity <= 0) return "";
        // sigma in pixels is intensity*unit/3 times the time envelope, e.g. intensity 6 and unit 1
        // give 2*envelope.
        string sigma = new GpuPixelExpression(N(effect.Intensity * unit / 3) + "*(" + EffectFilters.Envelope(clip) + ")").Compile();
        string active = new GpuPixelExpression(EffectFilters.Enabled(clip, "T")).Compile();
        var region = effect.Region;
        string regionTest = region is null
            ? "true"
            : "(HOOKED_pos.x>=" + N(region.X) + "&&HOOKED_pos.x<" + N(region.X + region.Width) +
              "&&HOOKED_pos.y>=" + N(region.Y) + "&&HOOKED_pos.y<" + N(region.Y + region.Height) + ")";
        // Separable Gaussian: the horizontal pass premultiplies ORIGINAL samples and saves
        // HORIZONTAL. The vertical pass blurs HORIZONTAL, applies the region test and
        // unpremultiplies. Radius is ceil(3*sigma), so sigma 2 samples 13 taps.
        string Pass(bool horizontal) =>
            "//!HOOK OUTPUT\n//!BIND HOOKED\n//!BIND ORIGINAL\n" + (horizontal ? "//!SAVE HORIZONTAL\n" : "//!BIND HORIZONTAL\n") +
            "//!COMPONENTS 4\nvec4 hook(){float T=" + N(origin) + "+floor(float(frame-1)/3.0)/" + N(fps) +
            ".0;float sigma=" + sigma + ";vec4 original=ORIGINAL_tex(HOOKED_pos);if(sigma<0.01||(" + active + ")==0.0" +
            (!horizontal ? "||!(" + regionTest + ")" : "") + ")return original;int radius=int(ceil(3.0*sigma));" +
            "vec4 value=vec4(0.0);float total=0.0;for(int i=-radius;i<=radius;i++){float weight=exp(-0.5*float(i*i)/(sigma*sigma));" +
            "vec4 p=" + (horizontal ? "ORIGINAL" : "HORIZONTAL") + "_tex(HOOKED_pos+" +
            (horizontal ? "vec2(float(i),0.0)" : "vec2(0.0,float(i))") + "/HOOKED_size);" +
            (horizontal ? "p.rgb*=p.a;" : "") + "value+=p*weight;total+=weight;}value/=total;" +
            (!horizontal ? "value.rgb=value.a>0.000001?value.rgb/value.a:vec3(0.0);" : "") +
            "return value;}\n";
        // The first hook saves an unpremultiplied copy as ORIGINAL, which both passes read and
        // return unchanged where sigma < 0.01 or the effect is inactive.
        return Shader("//!HOOK OUTPUT\n//!BIND HOOKED\n//!SAVE ORIGINAL\n//!COMPONENTS 4\n" +
                      "vec4 hook(){vec4 v=HOOKED_tex(HOOKED_pos);v.rgb=v.a>0.000001?v.rgb/v.a:vec3(0.0);return v;}\n" +
                      Pass(true) + Pass(false));
    }
}
