using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// One playing clip of the studio preview. It wraps exactly one of: a WPF media player (prepared video
/// files), a streaming video decoder that also fills the paused-frame cache (capture sources), or an
/// audio output playing a streamed FFmpeg source, a gapless audio chain or a plain PCM WAV file.
/// Positions are preview seconds, that is source seconds divided by the playback rate.
/// </summary>
internal sealed class PreviewPlayer
{
    private readonly MediaPlayer? video;
    private readonly double rate = 1;
    private readonly StreamingVideoPreview? decoder;
    private readonly MediaAsset? streamed;
    private readonly PausedFrameCache? cache;
    private readonly PausedFrameCache.Key identity;
    private readonly WriteableBitmap? frame;
    private readonly PlaybackClock? clock;
    private PausedFrameCache.Key? presented;
    private readonly IPreviewAudioStream? stream;
    private readonly WaveFileReader? file;
    private readonly AudioLevel? level;
    private readonly WasapiOut? output;
    private bool playing, mediaEnded, failed;
    private bool muted = true;
    private double volume;

    /// <summary>Raised once when the media, the audio output or the video decoder fails; it may come
    /// from another thread.</summary>
    internal event Action<Exception>? Failed;
    internal AudioPreviewChain? AudioChain { get; }
    internal bool IsStreamingVideo => decoder is not null;
    /// <summary>The frame shown last came from the paused-frame cache instead of the decoder.</summary>
    internal bool IsCachedVideo { get; private set; }
    internal bool UsesGpuVideo => decoder?.UsesGpu ?? false;
    internal string? VideoFallbackReason => decoder?.FallbackReason;
    internal MediaPlayer? Video => video;
    internal ImageSource? VideoFrame => frame;
    internal string? LastError { get; private set; }
    /// <summary>Which part failed: "none", "media", "audio output" or "video decoder".</summary>
    internal string Failure { get; private set; } = "none";

    /// <summary>Plays a run of joined audio clips as one stream, starting <paramref name="offset"/> preview
    /// seconds into the source.</summary>
    internal PreviewPlayer(AudioPreviewChain chain, double offset)
    {
        AudioChain = chain;
        stream = new ChainAudio(chain);
        stream.Seek(offset);
        (level, output) = Open(stream, stream);
    }

    /// <summary>Plays an uncompressed PCM WAV file that needs no filter as it is.</summary>
    internal PreviewPlayer(string wavPath)
    {
        file = new WaveFileReader(wavPath);
        (level, output) = Open(file.ToSampleProvider(), file);
    }

    /// <summary>Plays the audio of <paramref name="source"/> through FFmpeg with the clip's playback
    /// settings.</summary>
    internal PreviewPlayer(MediaAsset source, PlaybackSettings settings, double offset)
    {
        stream = new StreamingAudioPreview(source, settings);
        stream.Seek(offset);
        (level, output) = Open(stream, stream);
    }

    /// <summary>
    /// Decodes a capture source straight into a bitmap; every decoded frame is handed to the
    /// paused-frame cache, and frames the cache already holds are shown from it.
    /// </summary>
    internal PreviewPlayer(MediaAsset source, int height, double rate, double offset, PausedFrameCache cache)
    {
        decoder = new StreamingVideoPreview(source, height);
        streamed = source;
        this.rate = rate;
        this.cache = cache;
        identity = PausedFrameCache.For(source, 0, height);
        frame = new WriteableBitmap(decoder.Width, decoder.Height, 96, 96, PixelFormats.Bgra32, null);
        clock = new PlaybackClock();
        Position = TimeSpan.FromSeconds(offset);
    }

    /// <summary>Plays an opened media player at the clip's rate.</summary>
    internal PreviewPlayer(MediaPlayer player, double rate)
    {
        video = player;
        this.rate = rate;
        player.SpeedRatio = rate;
        player.MediaEnded += (_, _) => mediaEnded = true;
        player.MediaFailed += (_, e) => Fail("media", e.ErrorException);
    }

    /// <summary>Opens the default output device for <paramref name="source"/>. Without a usable device
    /// the source is released and the failure surfaces as an IOException, as for unplayable media.</summary>
    private (AudioLevel, WasapiOut) Open(ISampleProvider source, IDisposable owner)
    {
        var gain = new AudioLevel(source);
        WasapiOut? device = null;
        try
        {
            device = new WasapiOut(AudioClientShareMode.Shared, 100);
            // A stop with an exception is a failed read or device; a plain stop is the end of the stream.
            device.PlaybackStopped += (_, e) => { if (e.Exception is { } error) Fail("audio output", error); };
            device.Init(gain.ToWaveProvider());
            return (gain, device);
        }
        catch (COMException error)
        {
            device?.Dispose();
            owner.Dispose();
            throw new IOException(UiStrings.T("Kein Audioausgabegerät verfügbar: ", "No audio output device available: ") + error.Message, error);
        }
    }

    private void Fail(string part, Exception error)
    {
        if (failed) return;
        failed = true;
        Failure = part;
        LastError = error.Message;
        Failed?.Invoke(error);
    }

    internal bool IsMuted
    {
        get => video?.IsMuted ?? level?.Muted ?? muted;
        set { if (video is not null) video.IsMuted = value; else if (level is not null) level.Muted = value; else muted = value; }
    }

    internal double Volume
    {
        get => video?.Volume ?? level?.Volume ?? volume;
        set { if (video is not null) video.Volume = value; else if (level is not null) level.Volume = value; else volume = value; }
    }

    /// <summary>Audio that has played out; for video, media that reached its end.</summary>
    internal bool AudioEnded => level is not null
        ? level.Ended || stream?.CompletedWithoutSamples == true
        : video is not null ? mediaEnded : decoder?.Ended ?? false;

    /// <summary>Audio is playing and samples are actually flowing, so its position can lead the clock.</summary>
    internal bool AudioRunning => level is not null && playing && !AudioEnded && level.Frames > 0;

    internal TimeSpan? NaturalDuration => video is not null ? (video.NaturalDuration.HasTimeSpan ? video.NaturalDuration.TimeSpan / rate : null)
        : decoder is not null ? TimeSpan.FromSeconds(decoder.Duration / rate)
        : stream is not null ? TimeSpan.FromSeconds(stream.Duration)
        : file?.TotalTime;

    internal TimeSpan Position
    {
        get => TimeSpan.FromSeconds(video is not null ? video.Position.TotalSeconds / rate
            : clock is not null ? clock.Position
            : stream is not null ? stream.StartPosition + level!.Frames / (double)level.WaveFormat.SampleRate
            : file!.CurrentTime.TotalSeconds);
        set
        {
            var seconds = Math.Max(0, value.TotalSeconds);
            mediaEnded = false;
            if (video is not null) video.Position = TimeSpan.FromSeconds(seconds * rate);
            else if (clock is not null)
            {
                var running = clock.Running;
                clock.Seek(seconds);
                if (running) clock.Play();
                decoder!.Seek(seconds * rate);
                presented = null;
            }
            else if (stream is not null)
            {
                // A fresh session at this very point has nothing to catch up, so the decoder keeps it.
                if (level!.Frames == 0 && Math.Abs(stream.StartPosition - seconds) < 0.000001) return;
                stream.Seek(seconds);
                level.Restart();
            }
            else
            {
                file!.CurrentTime = TimeSpan.FromSeconds(Math.Min(seconds, file.TotalTime.TotalSeconds));
                level!.Restart();
            }
        }
    }

    internal Task ReadyAsync(CancellationToken token) =>
        stream?.ReadyAsync(token) ?? decoder?.ReadyAsync(token) ?? Task.CompletedTask;

    internal void Play()
    {
        playing = true;
        if (video is not null) { video.SpeedRatio = rate; video.Play(); }
        clock?.Play();
        output?.Play();
    }

    internal void Pause()
    {
        playing = false;
        video?.Pause();
        clock?.Pause();
        output?.Pause();
    }

    /// <summary>
    /// Brings a silent player to <paramref name="position"/> just before it starts. Streamed audio that
    /// is slightly behind skips what it has already decoded instead of restarting FFmpeg.
    /// </summary>
    internal void AlignForPlayback(TimeSpan position)
    {
        var gap = position.TotalSeconds - Position.TotalSeconds;
        if (Math.Abs(gap) < 0.001) return;
        if (stream is not null && gap > 0 && stream.SkipBuffered(gap)) return;
        Position = position;
    }

    /// <summary>
    /// Keeps a display-only video layer at the transport's time. With <paramref name="realign"/> a
    /// layer that drifted is sought again; a streaming layer shows the due frame, from the cache when
    /// it has it.
    /// </summary>
    internal void FollowTransport(double sourceSeconds, bool realign)
    {
        if (video is not null)
        {
            if (realign && Math.Abs(Position.TotalSeconds - sourceSeconds) > 0.1) Position = TimeSpan.FromSeconds(sourceSeconds);
            return;
        }
        if (decoder is null || failed) return;
        clock!.Synchronize(sourceSeconds);
        double time = sourceSeconds * rate;
        try
        {
            // A decoder more than a second behind, or a transport before its start, is sought afresh.
            if (realign && (time < decoder.StartPosition - 1 / decoder.Fps || time - (decoder.StartPosition + decoder.PresentedSeconds) > 1))
            {
                decoder.Seek(time);
                presented = null;
            }
            var key = identity with { Time = PausedFrameCache.SourceTime(streamed!, time) };
            if (key == presented) return;
            if (cache!.CopyTo(key, frame!))
            {
                IsCachedVideo = true;
                presented = key;
                return;
            }
            IsCachedVideo = false;
            var next = decoder.Advance(time - decoder.StartPosition);
            if (next is null) return;
            frame!.WritePixels(new Int32Rect(0, 0, decoder.Width, decoder.Height), next.Pixels, decoder.Width * 4, 0);
            var shown = identity with { Time = PausedFrameCache.SourceTime(streamed!, decoder.StartPosition + next.Index / decoder.Fps) };
            presented = shown;
            // The cache takes over the pooled buffer; when it refuses the frame, the buffer goes back.
            if (!cache.AddPixels(shown, next.Pixels, decoder.Width, decoder.Height)) StreamingVideoPreview.Return(next);
        }
        catch (IOException error) { Fail("video decoder", error); }
    }

    internal void Close()
    {
        playing = false;
        video?.Close();
        decoder?.Dispose();
        output?.Dispose();
        stream?.Dispose();
        file?.Dispose();
    }

    /// <summary>
    /// The gain stage in front of the audio device. It counts the frames it passed since the last
    /// restart, which places the playhead, and notices the end of the stream. A read cut short by a
    /// seek is padded with silence, so the device keeps running.
    /// </summary>
    private sealed class AudioLevel(ISampleProvider source) : ISampleProvider
    {
        private readonly object gate = new();
        private long frames;
        private int session;
        private volatile bool ended;
        internal volatile bool Muted = true;
        private double volume;
        internal double Volume { get => Volatile.Read(ref volume); set => Volatile.Write(ref volume, value); }
        internal long Frames => Interlocked.Read(ref frames);
        internal bool Ended => ended;
        public WaveFormat WaveFormat => source.WaveFormat;

        /// <summary>Called after the source was sought; the source itself is read without the lock, so a
        /// seek never waits for the device.</summary>
        internal void Restart()
        {
            lock (gate) { session++; Interlocked.Exchange(ref frames, 0); ended = false; }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int started = Volatile.Read(ref session);
            int read = source.Read(buffer, offset, count);
            lock (gate)
            {
                if (started != session)
                {
                    // Samples of the session a seek replaced are neither counted nor heard.
                    Array.Clear(buffer, offset, count);
                    return count;
                }
                if (read < count) ended = true;
                Interlocked.Add(ref frames, read / WaveFormat.Channels);
            }
            var gain = Muted ? 0f : (float)Volume;
            for (int index = 0; index < read; index++) buffer[offset + index] *= gain;
            return read;
        }
    }

    /// <summary>
    /// The parts of an audio chain as one stream. Parts with the same playback settings continue on
    /// one FFmpeg session; a part with other settings opens its own at its start. Every sample is
    /// weighted by its part's fade envelope.
    /// </summary>
    private sealed class ChainAudio(AudioPreviewChain chain) : IPreviewAudioStream
    {
        private const int Rate = 48000;
        private readonly object gate = new();
        private StreamingAudioPreview? current;
        private PlaybackSettings? settings;
        private int part;
        private long frames;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
        public double StartPosition { get; private set; }
        public double Duration => chain.Parts[^1].End;
        public bool CompletedWithoutSamples => current?.CompletedWithoutSamples ?? false;

        public void Seek(double position)
        {
            // Interrupting first frees a read that waits for samples, so the lock is never held long.
            current?.Interrupt();
            lock (gate)
            {
                StartPosition = Math.Clamp(position, chain.Parts[0].Start, Duration);
                frames = 0;
                part = Math.Max(0, Array.FindLastIndex(chain.Parts, p => p.Start <= StartPosition));
                Open(StartPosition);
            }
        }

        private void Open(double position)
        {
            var wanted = chain.Parts[part].State.Playback;
            if (current is null || settings != wanted)
            {
                current?.Dispose();
                current = new StreamingAudioPreview(chain.Source, wanted);
                settings = wanted;
            }
            current.Seek(position);
        }

        public Task ReadyAsync(CancellationToken token) => current!.ReadyAsync(token);
        public void Interrupt() => current?.Interrupt();

        public bool SkipBuffered(double seconds)
        {
            lock (gate)
            {
                // A skip never crosses into the next part, whose session may not be open yet.
                if (current is null || StartPosition + frames / (double)Rate + seconds > chain.Parts[part].End) return false;
                if (!current.SkipBuffered(seconds)) return false;
                StartPosition += Math.Round(seconds * Rate) / Rate;
                return true;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (gate)
            {
                int written = 0;
                while (written < count && current is not null)
                {
                    double position = StartPosition + frames / (double)Rate;
                    if (position >= Duration - 0.0000001) break;
                    var active = chain.Parts[part];
                    if (position >= active.End - 0.0000001 && part + 1 < chain.Parts.Length)
                    {
                        part++;
                        if (chain.Parts[part].State.Playback != settings) Open(position);
                        continue;
                    }
                    // Reads stop at the part's end, so the next part's envelope starts on its own first sample.
                    int limit = (int)Math.Min(count - written, Math.Max(2, Math.Ceiling((active.End - position) * Rate) * 2));
                    limit -= limit % 2;
                    int read = current.Read(buffer, offset + written, limit);
                    for (int index = 0; index + 1 < read; index += 2)
                    {
                        var weight = (float)active.Weight(StartPosition + (frames + index / 2) / (double)Rate);
                        buffer[offset + written + index] *= weight;
                        buffer[offset + written + index + 1] *= weight;
                    }
                    frames += read / 2;
                    written += read;
                    if (read < limit) break;
                }
                return written;
            }
        }

        public void Dispose() => current?.Dispose();
    }
}
