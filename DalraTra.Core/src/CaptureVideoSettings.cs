/*
 * Capture settings records with fixed allowed ranges. Each Validate call throws
 * InvalidDataException on the first bad value it finds. The registry records hold the last number
 * and the capture file entries.
 */
using System.IO;
namespace DalraTra.Core;
public sealed record CaptureVideoSettings(
    CaptureVideoQuality Quality=CaptureVideoQuality.High,
    double Megabits=8,
    bool Hardware=true,
    CaptureColorMode ColorMode=CaptureColorMode.Sdr,
    CaptureHdrProcessing HdrProcessing=CaptureHdrProcessing.Gpu)
{
    /// <summary>Prüft die gewählten Aufnahmeparameter.</summary>
    public void Validate()
    {
        // Megabits must be finite and lie between 0.25 and 200 inclusive. NaN and infinity fail
        // the IsFinite check before the range test.
        if(!Enum.IsDefined(HdrProcessing)||!Enum.IsDefined(ColorMode)||!Enum.IsDefined(Quality)||!double.IsFinite(Megabits)||Megabits is<.25or>200)
            throw new InvalidDataException("Invalid capture video quality.");
    }
    /// <summary>
    /// Balanced maps to 23 and Compact to 28. Every other quality, High included, maps to 18.
    /// </summary>
    public int Crf=>Quality==CaptureVideoQuality.Balanced?23:Quality==CaptureVideoQuality.Compact?28:18;
}
public sealed record CaptureAudioSettings(CaptureAudioFormat Format=CaptureAudioFormat.WaveFloat,int SampleRate=48000,int Kilobits=192)
{ /// <summary>Prüft Format, Samplingrate und Bitrate.</summary>
  /// <summary>
  /// Only 44100 or 48000 Hz pass, and Kilobits must lie between 64 and 320 inclusive.
  /// </summary>
  public void Validate(){ if(!Enum.IsDefined(Format)||SampleRate is not 44100 and not 48000||Kilobits is<64 or>320)throw new InvalidDataException("Invalid capture audio quality.");}
}
public sealed record CaptureEntry(CaptureOrigin Origin,string Path,string[] Aliases,long Size,long Modified,bool Deleted=false);
public sealed record CaptureRegistryData(long LastNumber,CaptureEntry[] Entries);
