/*
 * Pixel buffer helpers for export frames: one widens 8-bit BGRA into 16-bit RGBA, the other
 * reverses premultiplied alpha in place.
 */
using DalraTra.Core;
using System.Numerics;
using System.Runtime.InteropServices;

namespace DalraTra.App;

internal static class ExportPixels
{
    /// <summary>
    /// The output must be exactly twice the input length with whole pixels; multiplying by 257 maps
    /// 0..255 onto 0..65535 exactly, since 255 × 257 = 65535, and ushort index equals byte index
    /// because each pixel has four of each.
    /// </summary>
    internal static void ToRgba64(ReadOnlySpan<byte> bgra, Span<byte> rgba)
    {
        if (rgba.Length != bgra.Length * 2 || bgra.Length % 4 != 0) throw new ArgumentException("Invalid pixel buffers.");
        var output = MemoryMarshal.Cast<byte, ushort>(rgba);
        for (var index = 0; index < bgra.Length; index += 4)
        {
            output[index] = (ushort)(bgra[index + 2] * 257);
            output[index + 1] = (ushort)(bgra[index + 1] * 257);
            output[index + 2] = (ushort)(bgra[index] * 257);
            output[index + 3] = (ushort)(bgra[index + 3] * 257);
        }
    }

    internal static void StraightAlpha(byte[] bytes)
    {
        var pixels = MemoryMarshal.Cast<byte, uint>(bytes.AsSpan());
        // On little-endian hardware this mask selects the fourth byte of each pixel, the alpha.
        var alpha = new Vector<uint>(0xff00_0000);
        var index = 0;
        if (Vector.IsHardwareAccelerated)
            for (; index <= pixels.Length - Vector<uint>.Count; index += Vector<uint>.Count)
            {
                var opaque = new Vector<uint>([.. pixels.Slice(index, Vector<uint>.Count)]) & alpha;
                // A block whose pixels are all fully transparent or fully opaque needs no change
                // and is skipped; otherwise every pixel in it goes through Convert.
                if (!Vector.EqualsAll(Vector.Equals(opaque, Vector<uint>.Zero) | Vector.Equals(opaque, alpha), Vector<uint>.AllBitsSet))
                    for (var pixel = index; pixel < index + Vector<uint>.Count; pixel++) Convert(bytes,pixel * 4);
            }
        // Finishes the pixels left after the last full vector, or all pixels when vectors are not
        // accelerated.
        for (; index < pixels.Length; index++) Convert(bytes,index * 4);
    }

    /// <summary>
    /// Divides each color channel by alpha with rounding and a cap at 255: channel 64 at alpha 128
    /// gives (16320 + 64) / 128 = 128.
    /// </summary>
    private static void Convert(byte[] bytes, int pixel)
    {
        var alpha = bytes[pixel + 3];
        if (alpha is 0 or 255) return;
        for (var channel = 0; channel < 3; channel++)
            bytes[pixel + channel] = (byte)Math.Min(255, (bytes[pixel + channel] * 255 + alpha / 2) / alpha);
    }
}
