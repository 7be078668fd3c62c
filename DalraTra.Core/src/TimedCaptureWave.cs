/*
 * Records timed audio into an RF64 WAV file whose real sizes sit in a ds64 chunk, letting the data
 * pass 4 GiB. Callers place audio by time or by frame: gaps are filled with zero bytes, and audio
 * already written is not overwritten. The header is rewritten after each second of new frames, on
 * Finish and on Dispose, so a file cut short stays readable up to the last update.
 */
using System.IO;
using System.Text;

namespace DalraTra.Core;

public sealed class TimedCaptureWave : IDisposable
{
    private readonly FileStream stream;
    private readonly BinaryWriter writer;
    private readonly int sampleRate, blockAlign;
    private readonly long dataStart;
    /// <summary>
    /// frames is the data length in frames including padding, while audioEnd marks the end of the
    /// last real audio, before which AppendFrames drops incoming frames.
    /// </summary>
    private long frames;
    private long lastHeaderFrames;
    private long audioEnd;
    private bool disposed;
    private readonly byte[] silence = new byte[64 * 1024];

    public long Frames => frames;

    public TimedCaptureWave(string path, byte[] waveFormat, int sampleRate, int blockAlign)
    {
        if (waveFormat.Length is < 16 or > 4096 || sampleRate is < 8000 or > 384000 ||
            blockAlign is < 1 or > 256) throw new InvalidDataException("Unsupported system audio format.");
        this.sampleRate = sampleRate;
        this.blockAlign = blockAlign;
        stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
        writer = new(stream, Encoding.ASCII, true);
        try
        {
            writer.Write("RF64"u8);
            writer.Write(uint.MaxValue);
            // The ds64 size of 28 covers the RIFF size, data size and frame count at offsets 20,
            // 28 and 36, which UpdateHeader rewrites, plus an empty table count.
            writer.Write("WAVEds64"u8);
            writer.Write(28);
            writer.Write(0L); // RIFF size
            writer.Write(0L); // data size
            writer.Write(0L);
            writer.Write(0);
            writer.Write("fmt "u8);
            writer.Write(waveFormat.Length);
            writer.Write(waveFormat);
            if (waveFormat.Length % 2 != 0) writer.Write((byte)0);
            writer.Write("data"u8);
            writer.Write(uint.MaxValue);
            dataStart = stream.Position;
            UpdateHeader();
        }
        catch
        {
            writer.Dispose(); stream.Dispose();
            throw;
        }
    }

    private long FrameAt(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds is < -60 or > 7 * 24 * 60 * 60 + 60)
            throw new InvalidDataException("Invalid recording timestamp.");
        // Seconds round to the nearest frame, so 1.5 s at 48000 Hz is frame 72000.
        return checked((long)Math.Round(seconds * sampleRate));
    }

    public void Append(double seconds, ReadOnlySpan<byte> data) => AppendFrames(FrameAt(seconds), data);

    public void AppendFrames(long position, ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (data.Length % blockAlign != 0) throw new InvalidDataException("Incomplete audio frame.");
        if (position < -60L * sampleRate || position > 604860L * sampleRate)
            throw new InvalidDataException("Invalid recording frame position.");
        if (position > frames) PadFrames(position); // preserve true silence after a reported device discontinuity
        // Frames before audioEnd were already recorded and are dropped: with audioEnd 1000, 30
        // frames at 990 lose 10, and the other 20 go to 1000. Padding past audioEnd can still be
        // overwritten by later audio.
        long copyable = Math.Min(data.Length / blockAlign, Math.Max(0, audioEnd - position));
        data = data[(int)(copyable * blockAlign)..];
        position += copyable;
        if (!data.IsEmpty)
        {
            stream.Position = dataStart + position * blockAlign;
            stream.Write(data);
            audioEnd = position + data.Length / blockAlign;
            frames = Math.Max(frames, audioEnd);
            // The position returns to the end so that PadFrames, which writes at the current
            // position, appends after the data.
            stream.Position = dataStart + frames * blockAlign;
        }
        if (frames - lastHeaderFrames >= sampleRate) UpdateHeader();
    }

    public void PadTo(double seconds)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        PadFrames(Math.Max(0, FrameAt(seconds)));
        if (frames - lastHeaderFrames >= sampleRate) UpdateHeader();
    }

    private void PadFrames(long end)
    {
        // Rounded down to whole frames, giving 65532 bytes for 6-byte frames, so each silent write
        // ends on a frame boundary.
        int blockSize = silence.Length / blockAlign * blockAlign;
        while (frames < end)
        {
            int bytes = (int)Math.Min((long)blockSize, (end - frames) * blockAlign);
            stream.Write(silence, 0, bytes);
            frames += bytes / blockAlign;
        }
    }

    public void Finish(double seconds)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        long end = Math.Max(0, FrameAt(seconds));
        PadFrames(end);
        if (frames > end) { frames = end; stream.SetLength(dataStart + frames * blockAlign); stream.Position = stream.Length; }
        UpdateHeader();
    }

    private void UpdateHeader()
    {
        long position = stream.Position;
        long dataEnd = dataStart + frames * blockAlign;
        // An odd data size gets a pad byte after the data, which the RIFF size below counts
        // because it is taken from the stream length.
        if ((frames * blockAlign & 1) != 0) { stream.Position = dataEnd; stream.WriteByte(0); } // RIFF chunk alignment
        stream.Position = 20;
        writer.Write(stream.Length - 8);
        writer.Write(frames * blockAlign);
        writer.Write(frames);
        stream.Position = position;
        stream.Flush();
        lastHeaderFrames = frames;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { UpdateHeader(); } finally { writer.Dispose(); stream.Dispose(); }
    }
}
