/*
 * Lists four capture video quality values; High is zero and therefore the default.
 */
namespace DalraTra.Core;

public enum CaptureVideoQuality
{
    High,
    Balanced,
    Compact,
    Bitrate
}
