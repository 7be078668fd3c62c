using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    // Keep visible progress while reversed source material is made ready.
    private static async Task PrepareReverseExportAsync(IEnumerable<TimelineClip> selection, string staging, CancellationToken token,
        Action<string, double> progress, bool preserveHdr = false)
    {
        // The selection is copied to an array before the awaits, so a change during the loop
        // cannot disturb the enumeration.
        foreach (var clip in selection.Where(c => c.IsReversed).ToArray())
        {
            // Clips with audio are rendered to WAV, others to MKV, and each file is named by clip
            // id.
            var path = Path.Combine(staging, "reverse-" + clip.Id + (ProjectTimeline.HasAudio(clip) ? ".wav" : ".mkv"));
            var output = new Progress<double>(v => progress(UiStrings.T("Rückwärts-Wiedergabe vorbereiten: ", "Preparing reverse playback: ") + clip.Name, v));
            // HDR is kept when requested or when the clip uses local light.
            bool keepHdr = preserveHdr || clip.Appearance?.LocalLight != null;
            await ReverseMedia.RenderAsync(clip, path, 0, token, output, keepHdr);
            ReverseMedia.UsePreparedSource(clip, path, keepHdr);
        }
    }

    /// <summary>
    /// Draws a text or graphic layer at the export canvas, already in place. A layer whose picture
    /// never changes becomes one PNG, which Core loops as a still; every other layer is rendered
    /// frame by frame, cropped to its visible region. The region is null for a PNG.
    /// </summary>
    private static async Task<(string Path, VideoLayerRegion? Region)> PrepareLayerAsync(TimelineClip clip, VideoFrameSize frame, int fps,
        string path, CueAppearance layout, Action<ExportProgress> progress, CancellationToken token, bool preferGpu,
        Action<LayerRenderBackend> backend, bool highPrecision)
    {
        // The same test ShaderTextExport applies: no text shader, no graphic motion, no timed text.
        var root = TextInkVisual.Create(clip, frame.Width, frame.Height, out var ink);
        if (ink is null && !GraphicMotion.Animated(clip.Appearance?.Graphic!) && !LyricsTiming.Animated(clip))
        {
            var bitmap = new RenderTargetBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(TextInkVisual.Position(root, layout, frame));
            // WPF draws premultiplied alpha; PNG stores straight alpha.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0)));
            await using (var file = new FileStream(path + ".png", FileMode.CreateNew)) encoder.Save(file);
            return (path + ".png", null);
        }
        return (path + ".mkv", await ShaderTextExport.RenderAsync(clip, frame, fps, path + ".mkv", progress, token, layout,
            cropTransparent: true, preferGpu: preferGpu, backend: backend, highPrecision: highPrecision));
    }
}
