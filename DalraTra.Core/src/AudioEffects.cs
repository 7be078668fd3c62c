/*
 * Holds one set of audio effect settings and turns it into two ordered lists of FFmpeg filter
 * expressions, one for the input side and one for the output side. Validate range-checks every
 * setting before use. Each list adds an entry only for settings that differ from their neutral
 * value, so Default yields no filters in either list.
 */
using System.Globalization;

namespace DalraTra.Core;

public sealed record AudioEffects(
    double GainDb = 0, double Pan = 0, double StereoWidth = 1, bool Compressor = false,
    double CompressorThresholdDb = -18, double CompressorRatio = 3, double AttackMs = 10,
    double ReleaseMs = 150, bool Limiter = false, double LimiterCeilingDb = -1, bool Gate = false,
    double GateThresholdDb = -45, double Denoise = 0, double DeEsser = 0, double HighPassHz = 0,
    double LowPassHz = 0, double Reverb = 0, double RoomSize = 1, double Delay = 0,
    double DelaySeconds = .3, double Chorus = 0, double Flanger = 0, double Phaser = 0,
    double ModulationHz = .5, double Overdrive = 0, double Bitcrusher = 0,
    AudioCharacter Character = AudioCharacter.Natural)
{
    public static readonly AudioEffects Default = new();

    /// <summary>
    /// A null value passes silently. Otherwise it throws if any field is out of range. NaN and
    /// infinities also fail, because In requires finite values.
    /// </summary>
    public static void Validate(AudioEffects? value)
    {
        if (value is not { } e) return;
        if (!In(e.GainDb, -60, 24) || !In(e.Pan, -1, 1) || !In(e.StereoWidth, 0, 2) ||
            !In(e.CompressorThresholdDb, -60, 0) || !In(e.CompressorRatio, 1, 20) || !In(e.AttackMs, .1, 80) ||
            !In(e.ReleaseMs, 1, 2000) || !In(e.LimiterCeilingDb, -24, 0) || !In(e.GateThresholdDb, -80, 0) ||
            !In(e.HighPassHz, 0, 20_000) || !In(e.LowPassHz, 0, 20_000) || !In(e.RoomSize, .25, 4) ||
            !In(e.DelaySeconds, .01, 2) || !In(e.ModulationHz, .1, 2) || new[] { e.Denoise, e.DeEsser, e.Reverb, e.Delay, e.Chorus, e.Flanger, e.Phaser, e.Overdrive, e.Bitcrusher }.Any(v => !In(v, 0, 1)) || !Enum.IsDefined(typeof(AudioCharacter), e.Character)) throw new InvalidDataException("Ungültige Audioeffekte / Invalid audio effects.");
    }

    internal IEnumerable<string> InputFilters()
    {
        if (GainDb != 0) yield return $"volume={N(GainDb)}dB";
        // A positive cutoff below 1 Hz is raised to 1, so 0.5 becomes f=1.
        if (HighPassHz > 0) yield return $"highpass=f={N(Math.Max(1, HighPassHz))}:p=2";
        if (LowPassHz > 0) yield return $"lowpass=f={N(Math.Max(1, LowPassHz))}:p=2";
        if (Character == AudioCharacter.Telephone) yield return "highpass=f=300:p=2,lowpass=f=3400:p=2";
        if (Character == AudioCharacter.Radio) yield return "highpass=f=160:p=2,lowpass=f=6500:p=2,equalizer=f=1500:t=q:w=1:g=4";
        // Maps Denoise 0..1 onto nr 1..30, so 0.5 gives nr=15.5.
        if (Denoise > 0) yield return $"afftdn=nr={N(1 + Denoise * 29)}:nf=-40:tn=1";
        if (DeEsser > 0) yield return $"deesser=i={N(DeEsser)}:m=.5:f=.5";
        // Lin converts the dB threshold to linear amplitude, so -45 dB gives about 0.0056. The
        // gate and compressor share AttackMs and ReleaseMs with the limiter.
        if (Gate) yield return $"agate=threshold={Lin(GateThresholdDb)}:ratio=8:range=0:attack={N(AttackMs)}:release={N(ReleaseMs)}";
        if (Compressor) yield return $"acompressor=threshold={Lin(CompressorThresholdDb)}:ratio={N(CompressorRatio)}:attack={N(AttackMs)}:release={N(ReleaseMs)}:makeup=1";
    }

    internal IEnumerable<string> OutputFilters()
    {
        // Boosts gain 1 to 11 times before soft clipping, so Overdrive 0.5 gives volume=6.
        if (Overdrive > 0) yield return $"volume={F(1 + Overdrive * 10)},asoftclip=type=atan:threshold=.8:output=.8:oversample=2";
        // Bitcrusher 1 gives bits=4, samples=16 and mix=1.
        if (Bitcrusher > 0) yield return $"acrusher=bits={F(16 - Bitcrusher * 12)}:samples={F(1 + Bitcrusher * 15)}:mix={F(Bitcrusher)}:aa=1";
        // Lowers out_gain as the echoes grow, so Chorus 1 gives about 0.606.
        if (Chorus > 0) yield return $"chorus=in_gain=1:out_gain={F(1 / (1 + Chorus * .65))}:delays=23|37:decays={F(Chorus * .4)}|{F(Chorus * .25)}:speeds={F(ModulationHz)}|{F(ModulationHz * 1.3)}:depths=2|3";
        if (Flanger > 0) yield return $"flanger=delay=1:depth=3:regen=20:width={F(Flanger * 100)}:speed={F(ModulationHz)}";
        if (Phaser > 0) yield return $"aphaser=in_gain=1:out_gain={F(1 - Phaser * .3)}:delay=3:decay={F(Phaser * .65)}:speed={F(ModulationHz)}:type=s";
        if (Reverb > 0)
        {
            // Reverb is three chained aecho stages, each with four millisecond delays scaled by
            // RoomSize. With Reverb 1 the decays sum to 0.87, so out_gain is about 0.535.
            foreach (var set in new[] { new[] { 11, 17, 23, 31 }, new[] { 37, 43, 53, 61 }, new[] { 67, 73, 83, 97 } })
            {
                var decay = new[] { .32 * Reverb, .25 * Reverb, .18 * Reverb, .12 * Reverb };
                yield return $"aecho=in_gain=1:out_gain={F(1 / (1 + decay.Sum()))}:delays={string.Join('|', set.Select(d => F(d * RoomSize)))}:decays={string.Join('|', decay.Select(F))}";
            }
        }
        // aecho takes milliseconds, so 0.3 s becomes 300.
        if (Delay > 0) yield return $"aecho=in_gain=1:out_gain={F(1 / (1 + Delay))}:delays={F(DelaySeconds * 1000)}:decays={F(Delay)}";
        // Forcing a stereo layout first gives extrastereo and pan two channels to work on.
        if (StereoWidth != 1) yield return $"aformat=channel_layouts=stereo,extrastereo=m={F(StereoWidth)}:c=0";
        // Only the side opposite the pan is attenuated, so Pan 0.5 scales the left channel by 0.5
        // and leaves the right at 1.
        if (Pan != 0) yield return $"aformat=channel_layouts=stereo,pan=stereo|c0={F(Pan > 0 ? 1 - Pan : 1)}*c0|c1={F(Pan < 0 ? 1 + Pan : 1)}*c1";
        // Converts the dB ceiling to linear, so -1 dB gives about 0.891.
        if (Limiter) yield return $"alimiter=limit={F(Math.Pow(10, LimiterCeilingDb / 20))}:level=0:latency=1:attack={F(AttackMs)}:release={F(ReleaseMs)}";
    }

    internal static bool In(double v, double lo, double hi) => double.IsFinite(v) && v >= lo && v <= hi;
    /// <summary>
    /// Prints up to eight decimals with a dot and no trailing zeros, so 3 prints as "3". F formats
    /// the same way.
    /// </summary>
    internal static string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
    internal static string Lin(double db) => N(Math.Pow(10, db / 20));
    internal static string F(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
}
