/*
 * Renders a timeline clip's text or graphic layer frame by frame and streams the raw pixels into
 * an ffmpeg process, which encodes them with the FFV1 codec to the given path. A drawing visual is
 * built for the clip, an output region is chosen, and a GPU session is opened if requested. Each
 * frame comes from the GPU session when it succeeds and otherwise from WPF's RenderTargetBitmap.
 * ffmpeg's error output is read alongside the writes and becomes the exception message on failure;
 * a process still running when the method leaves is killed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalraTra.Core;

namespace DalraTra.App;

internal static class ShaderTextExport
{
  internal static async Task<VideoLayerRegion> RenderAsync
    (TimelineClip clip, VideoFrameSize frame, int fps, string path,
      Action<ExportProgress>? progress, CancellationToken token,
      CueAppearance? layout = null,
      bool cropTransparent = false, bool preferGpu = false,
      Action<LayerRenderBackend>? backend = null,
      uint? requiredGpuVendor = null, bool highPrecision = false)
  {
    token.ThrowIfCancellationRequested();
    var clock = Stopwatch.StartNew();
    DrawingVisual root = TextInkVisual.Create(clip, frame.Width, frame.Height, out var ink);
    DrawingVisual visual = layout == null ? root : TextInkVisual.Position(root, layout, frame);
    DrawingVisual render = visual;
    GraphicSettings? graphic = clip.Appearance?.Graphic;
    bool animated = GraphicMotion.Animated(graphic);
    bool timed = LyricsTiming.Animated(clip);
    // Without ink, graphic motion or timed lyrics there is nothing that changes over time to
    // render.
    if (ink == null && !animated && !timed)
      throw new InvalidOperationException("Animated layer missing.");

    // With cropTransparent only the prepared layer bounds are encoded, and the returned region
    // tells the caller where they sit in the frame.
    VideoLayerRegion region = cropTransparent
      ? PreparedLayerBounds.For(clip, frame, layout)
      : VideoLayerRegion.Full(frame);
    region.Validate(frame);
    GpuFrameSession? gpu = null;
    if (preferGpu)
    {
      try
      {
        // The GPU path is chosen in order: animated graphic, then timed text, then plain text; a
        // failed TryCreate is taken to leave gpu null, which sends every frame to the CPU path.
        gpu = animated
          ? GpuPreparedGraphic.TryCreate(clip, frame, region, root, ink, layout,
              backend, requiredGpuVendor, cancellation: token, highPrecision)
          : timed ? GpuPreparedTimedText.TryCreate(clip, frame, region, layout,
              backend, requiredGpuVendor, cancellation: token, highPrecision)
          : GpuPreparedText.TryCreate(clip, frame, region, root, ink,
              layout, backend, requiredGpuVendor,
              highPrecision: highPrecision);
      }
      catch (Exception error) when (error is DllNotFoundException
                                           or FileNotFoundException or BadImageFormatException)
      {
        // Only a missing or unloadable native GPU component is caught: it is reported through the
        // backend callback and rendering falls back to the CPU, while other exceptions propagate.
        backend?.Invoke(new LayerRenderBackend(false,
          UiStrings.T("GPU-Komponente fehlt oder kann nicht geladen werden: ",
              "A GPU component is missing or cannot be loaded: ")
          + error.Message, true));
      }
    }

    using GpuFrameSession? owner = gpu;
    Action<double>? prepared = GraphicOverlay.PrepareDrawingAnimation
      (root, clip, frame.Width, frame.Height);
    var start = new ProcessStartInfo
      (MediaTools.Find("ffmpeg"))
    {
      UseShellExecute = false, CreateNoWindow = true,
      RedirectStandardInput = true, RedirectStandardError = true
    };
    // "-n" makes ffmpeg refuse to overwrite an existing file, and the input pixel format must
    // match the buffer layout: 4 bytes per pixel for bgra, 8 for rgba64le.
    foreach (var arg in new[]
    {
      "-hide_banner", "-loglevel", "error",
      "-n", "-f", "rawvideo", "-pixel_format",
      highPrecision ? "rgba64le" : "bgra", "-video_size",
      $"{region.Width}x{region.Height}", "-framerate",
      fps.ToString(CultureInfo.InvariantCulture),
      "-i", "pipe:0", "-an", "-c:v", "ffv1", "-level", "3", "-threads", "2",
      "-pix_fmt", highPrecision ? "gbrap16le" : "bgra", path
    }) start.ArgumentList.Add(arg);
    using var ffmpeg = Process.Start(start) ??
                       throw new IOException("Shader renderer could not start.");

    // Error output is drained from the start so a full error pipe cannot stall ffmpeg while frames
    // are still being written.
    var errors = ffmpeg.StandardError.ReadToEndAsync();
    try
    {
      // For example, 2.51 s at 30 fps gives 75.3, rounded up to 76 frames; checked throws if the
      // count overflows an int.
      int frames = checked((int)Math.Ceiling(clip.Duration * fps));
      int stride = region.Width * 4;
      progress?.Invoke(ExportMetrics.Progress(0, frames, clock.Elapsed.TotalSeconds));
      // For a 100x50 region the stride is 400, giving 20,000 bytes per frame, or 40,000 in high
      // precision.
      int bytes = stride * region.Height * (highPrecision ? 2 : 1);
      var pixels = new byte[bytes];
      // In high precision the CPU renders into a separate 8-bit buffer that is then widened into
      // pixels; otherwise both names share one array.
      var source = highPrecision
        ? new byte[stride * region.Height] : pixels;
      RenderTargetBitmap? target = null;
      GraphicMotionState? renderedMotion = null;
      for (int index = 0; index < frames; index++)
      {
        token.ThrowIfCancellationRequested();
        double at = clip.Start + index / (double)fps;
        GraphicMotionState? motion = animated
          ? GraphicMotion.At(clip.Appearance!.Graphic,
            clip.SourceOffset + index / (double)fps) : null;
        // After the first frame, a non-kinetic, non-light-trail graphic with no ink or timing
        // reuses the previous pixels while its motion state is unchanged.
        bool unchangedStatic = !KineticSettings.IsKinetic(clip.Appearance?.Graphic)
          && clip.Appearance?.Graphic?.Kind != GraphicKind.LightTrail
          && index > 0 && ink == null && !timed;
        if (!(unchangedStatic && animated && motion == renderedMotion))
        {
          // The GPU session writes straight into pixels; a missing session or a false result means
          // the frame is drawn on the CPU.
          bool droppedToCpu = !(gpu?.TryRender(clip.SourceOffset + index / (double)fps,
            clip.Duration, pixels, token) ?? false);
          if (droppedToCpu)
          {
            // The bitmap spans the full frame at 96 DPI and is created once, on the first CPU
            // frame.
            target ??= new RenderTargetBitmap(frame.Width, frame.Height, 96, 96,
              PixelFormats.Pbgra32);
            if (root is KaraokeTextVisual karaoke) karaoke.Frame(at);
            else if (timed)
            {
              // Timed text is rebuilt each frame showing the text visible at this time, replacing
              // root, visual, render and ink.
              root = TextInkVisual.Create(clip, frame.Width, frame.Height, out ink,
                SubtitleTiming.VisibleLength(clip, at));
              visual = layout == null ? root : TextInkVisual.Position(root, layout, frame);
              render = visual;
            }
            ink?.Frame(clip.SourceOffset + index / (double)fps,
              clip.Duration, frame.Width, frame.Height);
            if (prepared != null) prepared(clip.SourceOffset + index / (double)fps);
            else if (animated) GraphicOverlay.Animate(root, clip,
              frame.Width, frame.Height, clip.SourceOffset + index / (double)fps);
            target.Clear();
            target.Render(render);
            target.CopyPixels(new Int32Rect(region.X, region.Y,
              region.Width, region.Height), source, stride, 0);
          }

          if (droppedToCpu)
          {
            // Pbgra32 output is premultiplied, so StraightAlpha is applied to source before
            // encoding.
            ExportPixels.StraightAlpha(source);
            if (highPrecision) ExportPixels.ToRgba64(source, pixels);
          }
          renderedMotion = motion;
        }
        // The buffer is written every frame, including when the previous frame's pixels are
        // reused.
        await ffmpeg.StandardInput.BaseStream.WriteAsync(pixels, token);
        // Progress is reported every fps/10 frames, for example every third frame at 30 fps and
        // every frame below 20 fps; yielding keeps the dispatcher responsive.
        if (index % Math.Max(1, fps / 10) == 0)
        {
          progress?.Invoke(ExportMetrics.Progress(index + 1, frames, clock.Elapsed.TotalSeconds));
          await Dispatcher.Yield(DispatcherPriority.Background);
        }
      }
      // Closing input signals end of stream so ffmpeg can finish the file and exit.
      ffmpeg.StandardInput.Close();
      await ffmpeg.WaitForExitAsync(token);
      string output = await errors;
      if (ffmpeg.ExitCode != 0) throw new IOException(output);
      progress?.Invoke(ExportMetrics.Progress(frames, frames, clock.Elapsed.TotalSeconds));
      return region;
    }
    catch (IOException error)
    {
      // When ffmpeg has already exited, the write failure is replaced by one carrying its error
      // output.
      if (!ffmpeg.HasExited) throw;
      throw new IOException(await errors, error);
    }
    finally
    {
      // On cancellation or any failure the whole process tree is killed, and the error-read task
      // is still awaited.
      if (!ffmpeg.HasExited)
      {
        ffmpeg.Kill(entireProcessTree: true);
        await ffmpeg.WaitForExitAsync();
      }
      await errors;
    }
  }
}
