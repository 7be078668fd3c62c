/*
 * Appends FFmpeg filters that composite a layer stream over a main stream in 16-bit RGBA. Colour
 * is blended through the layer's alpha, and the two alphas are combined, only while the enabled
 * expression holds; each label is prefixed with output.
 */
using System.Globalization;

namespace DalraTra.Core;

internal static class HdrComposition
{
    internal static void Append(List<string> filters, string main, string layer, string output, double start,
        string enabled, double windowStart = 0)
    {
        var culture = CultureInfo.InvariantCulture;
        // Start relative to the window, clamped at zero and formatted invariantly so decimals use
        // dots; start 5 and window 2 give "3".
        var localStart = Math.Max(0, start - windowStart).ToString("0.#########", culture);
        var shift = windowStart > 0 ? ",setpts=PTS+" + windowStart.ToString("0.#########", culture) + "/TB" : "";
        filters.Add($"[{main}]format=gbrap16le,split[{output}base][{output}ba]");
        filters.Add($"[{output}base]premultiply=inplace=1,setparams=alpha_mode=straight[{output}premul]");
        filters.Add($"[{output}ba]alphaextract[{output}ab]");
        filters.Add($"[{layer}]setpts=PTS-STARTPTS,tpad=start_mode=clone:start_duration={localStart}:stop_mode=clone:stop=-1{shift},format=gbrap16le,split[{output}colour][{output}la]");
        filters.Add($"[{output}colour]setparams=alpha_mode=straight[{output}rgb]");
        filters.Add($"[{output}la]alphaextract,split[{output}maskGray][{output}as]");
        filters.Add($"[{output}maskGray]format=gbrap16le[{output}mask]");
        filters.Add($"[{output}premul][{output}rgb][{output}mask]maskedmerge=planes=7:enable='{enabled}'[{output}merged]");
        // Source-over alpha in the 16-bit range: an opaque main alpha stays 65535, and a
        // transparent one takes the layer's alpha.
        filters.Add($"[{output}ab][{output}as]blend=all_expr='A+(65535-A)*B/65535':enable='{enabled}',format=gray16le[{output}alpha]");
        filters.Add($"[{output}merged][{output}alpha]mergeplanes=map0s=0:map0p=0:map1s=0:map1p=1:map2s=0:map2p=2:map3s=1:map3p=0:format=gbrap16le,setparams=alpha_mode=premultiplied,unpremultiply=inplace=1,setparams=alpha_mode=straight[{output}]");
    }
}
