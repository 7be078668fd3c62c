/*
 * Tracks a playback position in seconds against a monotonic time source, by default Stopwatch
 * ticks divided by the frequency. While running, the position is the stored base plus the time
 * elapsed since started.
 */
using System.Diagnostics;
namespace DalraTra.Core;
public sealed class PlaybackClock
{
    readonly Func<double> now; double position;
    double started;
    public PlaybackClock(Func<double>? seconds = null) => now = seconds ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    public bool Running { get; private set; }
    public double StartedSeconds => started;
    /// <summary>
    /// Unlike Position, this does not clamp negative elapsed time.
    /// </summary>
    public double PositionAt(double qpc) => position + (Running ? qpc - started : 0);
    public double Position => position + (Running ? Math.Max(0, now() - started) : 0);
    public void Play() { if (Running) return; started = now(); Running = true; }
    public void Pause() { position = Position; Running = false; }
    /// <summary>
    /// Rebases to the clamped time without changing Running.
    /// </summary>
    public void Synchronize(double time) { position = Math.Clamp(time, 0, 7 * 24 * 60 * 60); started = now(); }
    public void Seek(double time) { Running = false; position = Math.Clamp(double.IsFinite(time) ? time : 0, 0, 7 * 24 * 60 * 60); }
}
