/*
 * Defines audio playback settings with range checks and turns them into an FFmpeg audio filter
 * chain.
 */
namespace DalraTra.Core;
public sealed record PlaybackSettings(double Rate = 1, bool PreservePitch = true, double PitchSemitones = 0, double Distortion = 0, double Echo = 0, double EchoDelay = .18, double LowDb = 0, double MidDb = 0, double HighDb = 0, AudioEffects? Effects = null, bool Reverse = false)
{
    public static readonly PlaybackSettings Default = new();
    public static void Validate(PlaybackSettings? value)
    {
        // NaN and infinity fail every range.
        bool In(double x, double min, double max) => double.IsFinite(x) && x >= min && x <= max;
        if (value is not { } settings) return;
        AudioEffects.Validate(settings.Effects);
        if (!In(settings.Rate, .25, 4) || !In(settings.PitchSemitones, -24, 24) || !In(settings.Distortion, 0, 1) || !In(settings.Echo, 0, 1) || !In(settings.EchoDelay, .01, 2) || !In(settings.LowDb, -18, 18) || !In(settings.MidDb, -18, 18) || !In(settings.HighDb, -18, 18)) throw new InvalidDataException("Ungültige Wiedergabe-/Audioeinstellungen / Invalid playback or audio settings.");
    }
}
public static class AudioProcessing
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, so 0.5 is never written as "0,5" in
    /// the filter text.
    /// </summary>
    static string N(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    public static string Filter(PlaybackSettings? settings)
    {
        var current = settings ?? PlaybackSettings.Default; PlaybackSettings.Validate(current);
        var filters = new List<string>();
        // Custom effect input filters run before the equalizer, and their output filters run last.
        if (current.Effects is { } multi) filters.AddRange(multi.InputFilters());
        if (current.LowDb != 0) filters.Add("bass=g=" + N(current.LowDb) + ":f=120");
        if (current.MidDb != 0) filters.Add("equalizer=f=1500:t=q:w=1:g=" + N(current.MidDb));
        if (current.HighDb != 0) filters.Add("treble=g=" + N(current.HighDb) + ":f=6000");
        if (current.Rate != 1 || current.PitchSemitones != 0)
        {
            // Rubber Band first finds the asked rate and pitch, including implicit pitch from an intentional speed
            // change. FFmpeg then has no removable scale in between time stretching and the authored pitch.
            var scale = Math.Pow(2, current.PitchSemitones / 12) * (current.PreservePitch ? 1 : current.Rate);
            filters.Add($"rubberband=tempo={N(current.Rate)}:pitch={N(scale)}:transients=mixed:channels=together:pitchq=quality");
        }
        // Distortion 0.5 boosts the volume by 13 before soft clipping.
        if (current.Distortion > 0) filters.Add("volume=" + N(1 + current.Distortion * 24) + ",asoftclip=type=tanh:threshold=0.9:output=0.7:oversample=2");
        // Echo 0.5 with the default delay gives out_gain 0.66666667, a delay of 180 ms and a decay
        // of 0.4.
        if (current.Echo > 0) filters.Add($"aecho=in_gain=1:out_gain={N(1 / (1 + current.Echo))}:delays={N(current.EchoDelay * 1000)}:decays={N(current.Echo * .8)}");
        if (current.Effects is { } advanced) filters.AddRange(advanced.OutputFilters());
        // "anull" passes the audio through unchanged when no filter applies.
        return filters.Count == 0 ? "anull" : string.Join(',', filters);
    }
}
