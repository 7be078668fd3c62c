using NAudio.Wave;

namespace DalraTra.App;

/// <summary>
/// ISampleProvider that scales every sample by a mutable gain value.
/// The gain may be updated by another thread while the render thread is
/// running; volatile reads/writes are used for the float slot.
/// </summary>
internal sealed class LiveGainSamples : ISampleProvider
{
    private readonly ISampleProvider _source;
    /// <summary>
    /// This starts at 0, so output is silent until Gain is set.
    /// </summary>
    private float _gain;

    public LiveGainSamples(ISampleProvider source)
    {
        _source = source;
    }

    public float Gain
    {
        get => System.Threading.Volatile.Read(ref _gain);
        set => System.Threading.Volatile.Write(ref _gain, value);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // Gain is read once per call, so a change from another thread applies from the next buffer
        // on and never splits one.
        float g = Gain;
        // Only the samples the source actually returned are scaled.
        for (int i = offset; i < offset + read; i++)
            buffer[i] = System.Math.Clamp(buffer[i] * g, -1f, 1f);
        return read;
    }
}
