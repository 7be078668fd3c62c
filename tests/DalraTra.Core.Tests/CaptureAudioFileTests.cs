using System.Buffers.Binary;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class CaptureAudioFileTests
{
    /// <summary>The fmt chunk the window writes for a WASAPI format (WAVEFORMATEX with an empty extension).</summary>
    static byte[] Format(short tag, short channels, int rate, short bits)
    {
        var block = (short)(channels * bits / 8);
        var bytes = new byte[18];
        BinaryPrimitives.WriteInt16LittleEndian(bytes, tag);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(2), channels);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), rate);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), rate * block);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(12), block);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(14), bits);
        return bytes;
    }

    /// <summary>A 440 Hz tone at half scale, as 32-bit float or 24-bit integer samples.</summary>
    static byte[] Tone(double seconds, int rate, int channels, bool floating)
    {
        var frames = (int)Math.Round(seconds * rate);
        var size = floating ? 4 : 3;
        var bytes = new byte[frames * channels * size];
        for (var n = 0; n < frames * channels; n++)
        {
            var value = .5 * Math.Sin(2 * Math.PI * 440 * (n / channels) / rate);
            if (floating) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(n * 4), (float)value);
            else { var sample = (int)(value * 8_388_607); bytes[n * 3] = (byte)sample; bytes[n * 3 + 1] = (byte)(sample >> 8); bytes[n * 3 + 2] = (byte)(sample >> 16); }
        }
        return bytes;
    }

    /// <summary>
    /// Packets land at their capture time: a gap stays silent, an overlapping packet keeps the
    /// audio already written, and the file ends at the stop mark. Odd data lengths (24-bit mono)
    /// take a pad byte.
    /// </summary>
    [Theory]
    [InlineData(true, 2, 48000, "pcm_f32le")]
    [InlineData(false, 1, 44100, "pcm_s24le")]
    public void TimedWaveIsReadByFfmpegWithAudioAtItsCaptureTime(bool floating, int channels, int rate, string codec)
    {
        var path = Path.Combine(Path.GetTempPath(), "dalratra-wave-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            var format = Format((short)(floating ? 3 : 1), (short)channels, rate, (short)(floating ? 32 : 24));
            using (var wave = new TimedCaptureWave(path, format, rate, channels * (floating ? 4 : 3)))
            {
                wave.Append(0, Tone(.5, rate, channels, floating));
                wave.Append(1, Tone(.25, rate, channels, floating));
                wave.Append(1.1, Tone(.25, rate, channels, floating));
                wave.PadTo(1.5);
                wave.Finish(1.75);
            }

            var probe = ExportMedia.Probe(path);
            var audio = ExportMedia.Stream(probe, "audio");
            Assert.Equal((codec, rate.ToString(), channels), (audio.GetProperty("codec_name").GetString(), audio.GetProperty("sample_rate").GetString(), audio.GetProperty("channels").GetInt32()));
            Assert.Equal(1.75, ExportMedia.Duration(probe), 3);
            Assert.True(ExportMedia.PeakDb(path, .1, .3) > -7);
            Assert.Equal(double.NegativeInfinity, ExportMedia.PeakDb(path, .55, .4));
            Assert.True(ExportMedia.PeakDb(path, 1.26, .08) > -7);
            Assert.Equal(double.NegativeInfinity, ExportMedia.PeakDb(path, 1.4, .3));
        }
        finally { File.Delete(path); }
    }
}
