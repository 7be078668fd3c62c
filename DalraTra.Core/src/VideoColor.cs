using System;

namespace DalraTra.Core;

// Chromaticity + transfer-function color space of a source. The fields use FFmpeg's names for
// the encodings (bt709, smpte2084, bt2020nc, ...).
public sealed record VideoColor(string? Primaries = null, string? Transfer = null, string? Matrix = null, string? Range = null, string? PixelFormat = null, int? BitDepth = null)
{
    /// <summary>
    /// Only PQ and HLG count as HDR; a null or any other transfer is treated as SDR.
    /// </summary>
    public bool IsHdr => Transfer is "smpte2084" or "arib-std-b67";
}

// Colorspace conversions for the video timeline. HDR media (PQ/HLG) has to be tonemapped
// before it can be shown or exported as SDR.
public static class VideoColorConversion
{
    // Rescales the PQ reference white (203 cd/m²) to the scRGB convention of 1.0 = 80 cd/m².
    const string ScRgbShader = "//!HOOK NATIVE\n//!BIND HOOKED\nvec4 hook() { vec4 c = HOOKED_tex(HOOKED_pos); c.rgb *= 80.0 / 203.0; return c; }\n";

    /// <summary>
    /// Pads to even dimensions in 4:4:4 before the 4:2:0 conversion, which needs even sizes; npl=80
    /// matches scRGB white.
    /// </summary>
    public const string CaptureToHdr = "format=gbrpf32le,zscale=pin=bt709:tin=linear:min=gbr:rin=full:p=bt2020:t=smpte2084:m=bt2020nc:r=limited:npl=80,format=yuv444p10le,pad=ceil(iw/2)*2:ceil(ih/2)*2,format=yuv420p10le"; // scRGB→PQ-BT.2020
    const string RemoveHdrMetadata = ",sidedata=mode=delete:type=MASTERING_DISPLAY_METADATA,sidedata=mode=delete:type=CONTENT_LIGHT_LEVEL,sidedata=mode=delete:type=DYNAMIC_HDR_PLUS,sidedata=mode=delete:type=DOVI_RPU_BUFFER,sidedata=mode=delete:type=DOVI_METADATA";
    // Tonemaps linear HDR into limited-range BT.709 4:2:0 (even-sized) and drops the HDR side data.
    const string ToneMap = "zscale=p=bt709,tonemap=mobius:param=0.3:desat=0:peak=10,zscale=t=bt709:m=bt709:r=limited,format=yuv444p,pad=ceil(iw/2)*2:ceil(ih/2)*2,format=yuv420p,sidedata=mode=delete:type=MASTERING_DISPLAY_METADATA,sidedata=mode=delete:type=CONTENT_LIGHT_LEVEL,sidedata=mode=delete:type=DYNAMIC_HDR_PLUS,sidedata=mode=delete:type=DOVI_RPU_BUFFER,sidedata=mode=delete:type=DOVI_METADATA";
    /// <summary>
    /// Scales linear light by 0.8 before the same tonemap chain as ToneMap.
    /// </summary>
    public const string CaptureToSdr = "format=gbrpf32le,colorchannelmixer=rr=0.8:gg=0.8:bb=0.8,zscale=p=bt709,tonemap=mobius:param=0.3:desat=0:peak=10,zscale=t=bt709:m=bt709:r=limited,format=yuv444p,pad=ceil(iw/2)*2:ceil(ih/2)*2,format=yuv420p,sidedata=mode=delete:type=MASTERING_DISPLAY_METADATA,sidedata=mode=delete:type=CONTENT_LIGHT_LEVEL,sidedata=mode=delete:type=DYNAMIC_HDR_PLUS,sidedata=mode=delete:type=DOVI_RPU_BUFFER,sidedata=mode=delete:type=DOVI_METADATA";

    // PQ-BT.2020 pixels from libplacebo; clip tonemapping keeps the HDR range as it is.
    public static string CapturePqPixels => "libplacebo=format=yuv444p16le:color_trc=smpte2084:color_primaries=bt2020:colorspace=bt2020nc:range=tv:tonemapping=clip:peak_detect=0:contrast_recovery=0:gamut_mode=clip:custom_shader_bin=" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(ScRgbShader));

    // scRGB: linear, BT.709 primaries, full range, planar float.
    public static string CapturePixels => CapturePqPixels + ",zscale=t=linear:npl=80:p=bt709:m=gbr:r=full,format=gbrpf32le";

    // The PQ pixels as 10-bit p010le, padded to even dimensions for the encoder.
    public static string CaptureEncoderPixels => CapturePqPixels.Replace("format=yuv444p16le", "format=p010le:w=ceil(iw/2)*2:h=ceil(ih/2)*2:pos_x=0:pos_y=0:pos_w=iw:pos_h=ih");

    public static string ToSdr(VideoColor? color)
    {
        if (color?.IsHdr != true) // SDR sources pass through unchanged
            return "";
        var primaries = ExportColor.SourcePrimaries(color);
        // Unknown or missing matrices fall back to bt2020nc, the usual HDR encoding.
        var matrix = color.Matrix is "gbr" or "rgb" ? "gbr" : color.Matrix == "bt709" ? "bt709" : "bt2020nc";
        // Only "pc" or "jpeg" mean full range; null and anything else are read as limited.
        var range = color.Range is "pc" or "jpeg" ? "full" : "limited";
        // Any HDR transfer that is not HLG is fed to zscale as PQ.
        var transfer = color.Transfer == "arib-std-b67" ? "arib-std-b67" : "smpte2084"; // zscale's spelling for PQ
        // Linearises with npl=100 into float RGB so the tonemap works on linear light before
        // ToneMap re-encodes to BT.709.
        return $"zscale=pin={primaries}:tin={transfer}:min={matrix}:rin={range}:t=linear:npl=100,format=gbrpf32le,{ToneMap}";
    }

    // Filter prefix that brings an HDR source down to SDR.
    // Empty for SDR/unknown sources.
    public static string PrefixForSdr(MediaAsset source) => source.Color?.IsHdr == true ? ToSdr(source.Color) + "," : "";

    // Scale for the preview, on the GPU through scale_cuda when asked, then tonemap HDR sources to SDR.
    // HDR is uploaded at 10 or 16 bits instead of 8.
    public static string PreviewToSdr(VideoColor? color, string scale, bool gpu)
    {
        // Non-HDR sources use nv12; a BitDepth above 10 selects p016le, null or 10 selects p010le.
        var bits = color?.IsHdr != true ? "nv12" : color.BitDepth > 10 ? "p016le" : "p010le"; // 12-bit HDR rides the 16-bit upload
        // Turns scale= into scale_cuda= and downloads the frames, so the CPU-side tonemap gets
        // them in the upload format.
        if (gpu)
            return scale.Replace("scale=", "scale_cuda=") + ":format=" + bits + ":interp_algo=bicubic,hwdownload,format=" + bits + (color?.IsHdr == true ? "," + ToSdr(color) : "");
        return scale + (color?.IsHdr == true ? "," + ToSdr(color) : "");
    }
}
