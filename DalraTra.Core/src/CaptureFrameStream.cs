/*
 * Builds Matroska bytes by hand for an uncompressed video stream. Header describes a single
 * V_UNCOMPRESSED track in the I0AL layout, and WriteAsync then adds one cluster per frame. Small
 * helpers encode element IDs, variable-length sizes and minimal unsigned integers, and Element
 * joins them as ID, size and payload. Header has to reach the stream once before any WriteAsync
 * output, because each block refers to track 1 and uses the header's timestamp scale.
 */
using System.Buffers.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalraTra.Core;

/// <summary>Schreibt das unkomprimierte Capture-Worker-Format als streambare Matroska/V_UNCOMPRESSED-Einheiten.</summary>
static class CaptureFrameStream
{
    /// <summary>
    /// Writes the ID big-endian in as few bytes as its value needs: 0xA3 gives one byte and
    /// 0x1A45DFA3 gives four.
    /// </summary>
    static byte[] Id(uint id) => (id > 0xffffff ? 4 : id > 0xffff ? 3 : id > 0xff ? 2 : 1) is var count
        ? Enumerable.Range(0, count).Reverse().Select(i => (byte)((id >> 8 * i) & 255)).ToArray() : [];
    static byte[] Size(ulong value)
    {
        var count = 1;
        // Widens the size until the value stays below that width's all-ones pattern, which EBML
        // reserves for unknown size. For example, 126 fits in one byte as 0xFE, but 127 needs two
        // bytes and becomes 0x40 0x7F.
        while (value >= (1UL << 7 * count) - 1)
            count++;
        var bytes = new byte[count];
        for (var i = count - 1; i >= 0; i--)
        {
            bytes[i] = (byte)value;
            value >>= 8;
        }
        // Sets the length marker bit. The loop above keeps the value's own bits below it.
        bytes[0] |= (byte)(1 << 8 - count);
        return bytes;
    }
    static byte[] Uint(ulong value)
    {
        var count = 1;
        // Counts the minimal number of big-endian bytes. Zero still yields one byte.
        for (var test = value; test > 255; test >>= 8)
            count++;
        var bytes = new byte[count];
        for (var i = count - 1; i >= 0; i--)
        {
            bytes[i] = (byte)value;
            value >>= 8;
        }
        return bytes;
    }
    static byte[] Join(params byte[][] items) => [.. items.SelectMany(v => v)];
    static byte[] Element(uint id, byte[] data) => Join(Id(id), Size((ulong)data.LongLength), data);
    static byte[] Number(uint id, ulong value) => Element(id, Uint(value));
    static byte[] Text(uint id, string value) => Element(id, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// The segment size is the eight-byte all-ones unknown-size value, so clusters can follow
    /// without a length. A timestamp scale of 1000 ns makes cluster times microseconds, and the
    /// default duration is 1e9/fps ns, so 60 fps gives 16666666. The colour values declare BT.2020
    /// matrix and primaries, 10 bits, limited range and PQ transfer.
    /// </summary>
    internal static byte[] Header(int width, int height, int fps) => Join(
        Element(0x1A45DFA3, Join(Number(0x4286, 1), Number(0x42F7, 1), Number(0x42F2, 4), Number(0x42F3, 8), Text(0x4282, "matroska"), Number(0x4287, 4), Number(0x4285, 2))),
        Id(0x18538067), [1, 255, 255, 255, 255, 255, 255, 255],
        Element(0x1549A966, Join(Number(0x2AD7B1, 1_000), Text(0x4D80, "Studio capture"), Text(0x5741, "Studio capture"))),
        Element(0x1654AE6B, Element(0xAE, Join(Number(0xD7, 1), Number(0x73C5, 1), Number(0x83, 1), Number(0x23E383, (ulong)(1_000_000_000 / fps)), Text(0x86, "V_UNCOMPRESSED"),
            Element(0xE0, Join(Number(0xB0, (ulong)width), Number(0xBA, (ulong)height), Element(0x2EB524, "I0AL"u8.ToArray()),
                Element(0x55B0, Join(Number(0x55B1, 9), Number(0x55B2, 10), Number(0x55B9, 1), Number(0x55BA, 16), Number(0x55BB, 9)))))))));

    /// <summary>Stellt den Aufnahmezeitpunkt über die absolute Cluster-Zeit dar.</summary>
    internal static async Task WriteAsync(Stream stream, byte[] pixels, double captureSeconds, CancellationToken token)
    {
        if (!double.IsFinite(captureSeconds) || captureSeconds < 0)
            throw new InvalidDataException("Invalid capture time.");
        // Converts seconds to microseconds under the 1000 ns scale, so 1.5 s becomes 1500000.
        var timestamp = Number(231, (ulong)Math.Round(captureSeconds * 1_000_000));
        // Builds the SimpleBlock header: track 1 as a one-byte vint, a zero relative timestamp and
        // the keyframe flag. Its size counts these four bytes plus the pixels.
        var block = Join(Id(163), Size((ulong)pixels.LongLength + 4), [129, 0, 0, 0x80]);
        // Each frame gets its own cluster, so the absolute capture time sits in the cluster
        // timestamp.
        var cluster = Join(Id(0x1F43B675), Size((ulong)(timestamp.Length + block.Length + pixels.Length)), timestamp, block);
        await stream.WriteAsync(cluster, token).ConfigureAwait(false);
        // The pixels are written separately rather than joined into the prefix, which avoids
        // copying the large frame.
        await stream.WriteAsync(pixels, token).ConfigureAwait(false);
    }
}
