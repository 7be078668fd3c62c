/*
 * Converts frames of linear RGBA half-precision pixels, 8 bytes each, into planar 10-bit YUV 4:2:0
 * with one 16-bit word per sample. The output is a full-size Y plane followed by quarter-size U
 * and V planes, 3 bytes per output pixel. Odd widths or heights are padded to even, and the
 * padding counts as black. Static lookup tables decode halves and approximate the PQ curve, and
 * Convert spreads blocks of row pairs over parallel workers that write disjoint parts of the
 * output.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DalraTra.Core;

/// <summary>Rechnet RGBA-Halbgleitkommapixel in 10-Bit-PQ-BT.2020 als YUV 4:2:0 (I0AL, begrenzter Bereich) um.</summary>
internal sealed class CaptureHdrCpuPixels
{
    /// <summary>
    /// Index of 125f in the PQ table: its float bits 0x42FA0000 shifted right by 12.
    /// </summary>
    const int PqLast = 274336;
    static readonly float[] HalfValues = CreateHalfValues();
    static readonly float[] PqValues = CreatePqValues();
    readonly ParallelOptions parallel;
    internal int Width { get; }
    internal int Height { get; }
    internal int OutputWidth => (Width + 1) & ~1;
    internal int OutputHeight => (Height + 1) & ~1;
    /// <summary>
    /// Oversized frames throw here: 16384 by 16384 passes the constructor, but 16384*16384*8
    /// exceeds int.MaxValue, so this throws OverflowException.
    /// </summary>
    internal int InputBytes => checked(Width * Height * 8);
    internal int OutputBytes => checked(OutputWidth * OutputHeight * 3);

    internal CaptureHdrCpuPixels(int width, int height, int workers = 0)
    {
        if (width < 2 || height < 2 || width > 16384 || height > 16384)
            throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        // Defaults to half the processors, kept within 1 to 8, so 12 processors give 6 workers.
        parallel = new ParallelOptions { MaxDegreeOfParallelism = workers > 0 ? workers : Math.Clamp(Environment.ProcessorCount / 2, 1, 8) };
    }

    static float[] CreateHalfValues()
    {
        // Holds one entry per half bit pattern. Infinities and NaN become 0, so they cannot reach
        // the arithmetic later.
        var values = new float[65536];
        for (var i = 0; i < values.Length; i++)
        {
            var value = (float)BitConverter.UInt16BitsToHalf((ushort)i);
            values[i] = float.IsFinite(value) ? value : 0;
        }
        return values;
    }
    static float[] CreatePqValues()
    {
        // Der Index sind die oberen Bits des float-Werts; jede Stufe wird in ihrer Mitte ausgewertet.
        // Der Wert 125 entspricht der PQ-Obergrenze.
        var values = new float[PqLast + 1];
        for (var i = 1; i < values.Length; i++)
        {
            // Shifting by 12 keeps the sign, the exponent and 11 mantissa bits, so neighbouring
            // entries differ by about one part in 2048. Scaling by 0.008 maps 125 to 1.0. Entry 0
            // stays 0.
            var value = Math.Min(125f, BitConverter.Int32BitsToSingle((i << 12) + 2048)) * 0.008;
            var power = Math.Pow(value, 0.1593017578125);
            values[i] = (float)Math.Pow((0.8359375 + 18.8515625 * power) / (1 + 18.6875 * power), 78.84375);
        }
        return values;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float Pq(float linear) => linear <= 0 ? 0 : PqValues[Math.Min(PqLast, BitConverter.SingleToInt32Bits(linear) >> 12)];
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector3 Pixel(ReadOnlySpan<ushort> input, int index)
    {
        // R G B α in halben Gleitpunktzahlen.
        var red = HalfValues[input[index]];
        var green = HalfValues[input[index + 1]];
        var blue = HalfValues[input[index + 2]];
        var alpha = HalfValues[input[index + 3]];
        if (alpha <= 0)
        {
            // Transparente Pixel werden schwarz, statt die unsichtbaren RGB-Kanäle als
            // HDR-Inhalt zu übernehmen.
            return Vector3.Zero;
        }
        // Dividing by alpha undoes premultiplication: red 0.25 at alpha 0.5 becomes 0.5.
        if (alpha < 1) { red /= alpha; green /= alpha; blue /= alpha; }
        // Each matrix row sums to 1, so equal red, green and blue stay neutral when mixed into
        // BT.2020 primaries. PQ is applied per channel after the mixing.
        return new(Pq(0.627403914928436f * red + 0.329283028841019f * green + 0.0433130674064159f * blue),
            Pq(0.06909729540920258f * red + 0.9195404052734375f * green + 0.011362316273152828f * blue),
            Pq(0.01639143936336040f * red + 0.08801330626010895f * green + 0.8955952525138855f * blue));
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float Luma(Vector3 rgb) => 0.2627f * rgb.X + 0.678f * rgb.Y + 0.0593f * rgb.Z;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static ushort Code(float value, int lower, int upper) => (ushort)Math.Clamp((int)(value + 0.5f), lower, upper);

    internal void Convert(byte[] input, byte[] output)
    {
        if (input.Length < InputBytes || output.Length < OutputBytes)
            throw new ArgumentException("Incomplete HDR pixel buffer.");
        // Each row index covers two luma rows and one chroma row.
        var outputRows = OutputHeight / 2;
        // Work is split into blocks of 16 row pairs. For example, OutputHeight 1082 gives 541 rows
        // and 34 blocks, and the last block covers rows 528 to 540.
        Parallel.For(0, (outputRows + 15) / 16, parallel, block => ConvertRows(input, output, block * 16, Math.Min(outputRows, (block + 1) * 16)));
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    void ConvertRows(byte[] input, byte[] output, int begin, int end)
    {
        var width = Width; var height = Height; var outputWidth = OutputWidth; var outputHeight = OutputHeight;
        var source = MemoryMarshal.Cast<byte, ushort>(input.AsSpan());
        var destination = MemoryMarshal.Cast<byte, ushort>(output.AsSpan());
        for (var row = begin; row < end; row++)
        {
            // Pixel a is always inside the source because the padded size exceeds the real size by
            // at most one. Only b, c and d can fall outside.
            var y = row * 2;
            for (var x = 0; x < outputWidth; x += 2)
            {
                var a = Pixel(source, (y * width + x) * 4);
                var b = x + 1 < width ? Pixel(source, (y * width + x + 1) * 4) : Vector3.Zero;
                var c = y + 1 < height ? Pixel(source, ((y + 1) * width + x) * 4) : Vector3.Zero;
                var d = x + 1 < width && y + 1 < height ? Pixel(source, ((y + 1) * width + x + 1) * 4) : Vector3.Zero;
                // In limited-range luma, 0 maps to 64 and 1 maps to 940.
                destination[y * outputWidth + x] = Code(64 + 876f * Luma(a), 64, 940);
                destination[y * outputWidth + x + 1] = Code(64 + 876f * Luma(b), 64, 940);
                destination[(y + 1) * outputWidth + x] = Code(64 + 876f * Luma(c), 64, 940);
                destination[(y + 1) * outputWidth + x + 1] = Code(64 + 876f * Luma(d), 64, 940);
                // Die Chroma-Unterabtastung nimmt den Durchschnitt der vier Pixel; Pixel außerhalb
                // des Bildes zählen als Schwarz.
                var average = (a + b + c + d) / 4;
                var luminance = Luma(average);
                // The U plane starts right after the Y plane. The divisor 1.8814 equals 2 × (1 −
                // 0.0593), so chroma spans 512 ± 448 before clamping.
                destination[outputWidth * outputHeight + row * (outputWidth / 2) + x / 2] = Code(512 + 896f * (average.Z - luminance) / 1.8814f, 64, 960);
                // The V plane starts one quarter plane after U, and 1.4746 equals 2 × (1 −
                // 0.2627).
                destination[outputWidth * outputHeight * 5 / 4 + row * (outputWidth / 2) + x / 2] = Code(512 + 896f * (average.X - luminance) / 1.4746001f, 64, 960);
            }
        }
    }
}
