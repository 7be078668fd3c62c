/*
 * Recognizes the fixed built-in text shaders the GPU path can run, and builds the matrix that maps
 * output pixels back into text coordinates for sampling. Supports compares the source with two
 * fixed shader texts after normalizing line endings and trimming, so only line-ending style and
 * outer whitespace may differ. For turns a WPF layout transform into that sampling matrix and
 * throws NotSupportedException when the scaled mask is too large or the transform cannot be
 * inverted.
 */
using DalraTra.Core;
using System.Numerics;
using WpfMatrix = System.Windows.Media.Matrix;

namespace DalraTra.App;

internal static class GpuTextSampling
{
    internal static bool Supports(string source)
    {
        string normalized = source.ReplaceLineEndings("\n").Trim();
        return normalized == "// uv: position within the text (0..1), color: original RGBA (0..1).\n// time: trim offset + local cue seconds; duration: current cue duration.\nfloat4 StudioText(float2 uv, float4 color, float time, float duration)\n{\n    float wave = 0.5 + 0.5 * sin(uv.x * 12.0 - time * 2.0);\n    float3 a = float3(0.20, 0.75, 1.00);\n    float3 b = float3(1.00, 0.30, 0.65);\n    return float4(lerp(a, b, wave), color.a);\n}".ReplaceLineEndings("\n").Trim() ||
               normalized == "float4 StudioText(float2 uv, float4 color, float time, float duration)\n{\n    float band = max(0.0, 1.0 - abs(uv.x - frac(time * 0.35)) * 8.0);\n    return float4(lerp(color.rgb, float3(1,1,1), band), color.a);\n}".ReplaceLineEndings("\n").Trim();
    }

    internal static Matrix3x2 For(WpfMatrix transform, VideoFrameSize frame)
    {
        Matrix3x2 matrix = new((float)transform.M11, (float)transform.M12, (float)transform.M21, (float)transform.M22,
            (float)transform.OffsetX, (float)transform.OffsetY);
        // Each scale is the length of a transformed basis vector, so rotation is ignored: M11=0,
        // M12=2 gives scaleX=2.
        float scaleX = MathF.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);
        float scaleY = MathF.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22);
        // Rounded up to whole mask pixels, for example a 1920-wide frame at scale 1.5 gives 2880.
        float width = MathF.Ceiling(frame.Width * scaleX), height = MathF.Ceiling(frame.Height * scaleY);
        // The mask may be at most 8192 pixels per side and 512 MiB at four bytes per pixel.
        if (!float.IsFinite(width) || !float.IsFinite(height) || width > 8192 || height > 8192 ||
            width * height * 4f > 512f * 1024 * 1024) {
            throw new NotSupportedException(UiStrings.T("Die skalierte Schriftmaske überschreitet das Speicher-/Größenlimit.", "The scaled text mask exceeds the memory/size limit."));
        }
        // width/scaleX is the frame size plus any rounding, so the inverse maps output pixels to
        // roughly 0..1 mask coordinates.
        if (!Matrix3x2.Invert(Matrix3x2.CreateScale(width / scaleX, height / scaleY) * matrix, out Matrix3x2 inverse)) {
            throw new NotSupportedException("Non-invertible text transform.");
        }
        // In System.Numerics row-vector order, the inverse applies first and the scale then
        // stretches its result to frame units.
        return inverse * Matrix3x2.CreateScale(frame.Width, frame.Height);
    }
}
