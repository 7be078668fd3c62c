/*
 * Names the capture audio conflict states; None is zero and so the default when unset.
 */
namespace DalraTra.Core;

public enum CaptureAudioConflict
{
    None,
    MixedSystem,
    MultipleRemaining,
    MultipleAppsWithRemaining,
    MismatchedRemaining
}
