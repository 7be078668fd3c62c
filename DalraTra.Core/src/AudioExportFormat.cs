/*
 * Lists three audio export formats; Wav is zero and therefore the default value.
 */
namespace DalraTra.Core;

public enum AudioExportFormat
{
    Wav,
    Mp3,
    Flac
}
