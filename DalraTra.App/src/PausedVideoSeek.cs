using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// The paused-frame seek of one preview: decodes the exact source frame under a paused playhead
/// through the preview's shared seek readers, which also retain every frame they pass in the
/// paused-frame cache. At most as many seeks decode at once as the preview has decoder slots.
/// </summary>
internal sealed class PausedVideoSeek(
    Func<MediaAsset, PausedFrameCache.Key, double, CancellationToken, Task<PreviewPreload.Frame>> read,
    SemaphoreSlim decoders)
{
    /// <summary>
    /// Returns the decoded frame's own source time and its bitmap. Clips of one source share the
    /// source's reader, so <paramref name="clip"/> only names the request.
    /// </summary>
    internal async Task<(double Time, BitmapSource? Image)> FrameAsync(MediaAsset source, Guid clip, double time, int height, CancellationToken token)
    {
        var key = PausedFrameCache.For(source, time, height);
        await decoders.WaitAsync(token);
        PreviewPreload.Frame frame;
        try { frame = await read(source, key, key.Time, token); }
        finally { decoders.Release(); }
        token.ThrowIfCancellationRequested();
        var image = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels, frame.Width * 4);
        // Frozen so the render thread can use it while the next seek decodes.
        image.Freeze();
        return (frame.Time, image);
    }
}
