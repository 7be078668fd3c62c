/*
 * Declares the preview's audio stream contract, an NAudio sample provider that can seek, be
 * interrupted, await readiness and skip buffered audio, together with the preview video modes.
 */
using DalraTra.Gpu;

namespace DalraTra.App;

internal interface IPreviewAudioStream : NAudio.Wave.ISampleProvider, IDisposable
{
    double StartPosition { get; }
    double Duration { get; }
    bool CompletedWithoutSamples { get; }
    void Seek(double position);
    void Interrupt();
    Task ReadyAsync(CancellationToken token);
    bool SkipBuffered(double seconds);
}

internal enum PreviewVideoMode { Cpu, NvidiaEncoding, NvidiaPipeline, Cached, Audio, NvidiaDecoding, CpuDecoding }
