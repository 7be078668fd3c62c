/*
 * Names four capture sources; Camera is zero and the default for unset values.
 */
namespace DalraTra.Core;

public enum CaptureSource
{
    Camera,
    Microphone,
    Screen,
    SystemAudio
}
