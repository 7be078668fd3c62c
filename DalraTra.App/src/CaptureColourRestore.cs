using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Matches a restored picture source's colour mode to the monitor's HDR state now: an HDR mode
/// records wrong colours on an SDR desktop and SDR records wrong colours on an HDR desktop.
/// </summary>
internal static class CaptureColourRestore
{
    /// <summary>
    /// An unknown state keeps the stored mode. With HDR on, the last HDR mode the source used
    /// comes back (tone mapping to SDR when it never had one); with HDR off it records SDR and
    /// keeps that last HDR mode for later.
    /// </summary>
    internal static CaptureInput Apply(CaptureInput input, bool supported, bool? enabled)
    {
        if (enabled is not { } on || input.VideoSettings is not { } video) return input;
        CaptureColorMode mode = supported && on
            ? video.ColorMode != CaptureColorMode.Sdr ? video.ColorMode : input.LastHdrColorMode ?? CaptureColorMode.HdrToSdr
            : CaptureColorMode.Sdr;
        return mode == video.ColorMode ? input : input with { VideoSettings = video with { ColorMode = mode } };
    }
}
