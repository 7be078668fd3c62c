/*
 * Lists five capture audio formats: three wave sample types, then Flac and Aac, with WaveFloat as
 * the zero default.
 */
namespace DalraTra.Core;

public enum CaptureAudioFormat
{
    WaveFloat,
    Wave16,
    Wave24,
    Flac,
    Aac
}
