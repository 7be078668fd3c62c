/*
 * Groups the output paths of one capture, and Originals lists each recorded source with its
 * preview proxy.
 */
namespace DalraTra.Core;

public sealed record CaptureFiles(CaptureOrigin Origin, string Camera, string Microphone, string Preview, int PreviewHeight,
    string? Screen = null, string? ScreenPreview = null, string? SystemAudio = null)
{
    /// <summary>
    /// Yields screen, camera, microphone, then system audio, skipping null paths; only screen and
    /// camera carry proxies.
    /// </summary>
    public IEnumerable<(string Path, CaptureSource Kind, string? Proxy)> Originals()
    {
        if (Screen is not null) yield return (Screen, CaptureSource.Screen, ScreenPreview);
        if (Camera is not null) yield return (Camera, CaptureSource.Camera, Preview);
        if (Microphone is not null) yield return (Microphone, CaptureSource.Microphone, null);
        if (SystemAudio is not null) yield return (SystemAudio, CaptureSource.SystemAudio, null);
    }
}
