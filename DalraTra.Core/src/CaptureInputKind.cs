/*
 * Declares capture input kinds and input states; numbering follows declaration order, so Monitor
 * and Ready are zero and the defaults.
 */
namespace DalraTra.Core;

public enum CaptureInputKind
{
    Monitor, Region, Window, Camera, Microphone,
    SystemAudio, ApplicationAudio, OtherAudio, MediaTitle
}

public enum CaptureInputState
{
    Ready, Starting, Live, Paused, Finishing, Unavailable, Stopped, Waiting
}
