/*
 * Produces a time-reversed copy of a clip's source interval by running ffmpeg several times. The
 * interval is first extracted to a forward file. That file is 48 kHz stereo float WAV (audio only)
 * when the clip has audio, and FFV1 video at a fixed frame rate otherwise. The forward file is
 * then cut into chunks from its end backwards, each chunk is reversed, and the parts are joined
 * with stream copy in that order. All intermediate files live in a uniquely named folder beside
 * the output, which is deleted afterwards. UsePreparedSource then repoints the clip at the
 * rendered file.
 */
using System.Diagnostics;
using System.Globalization;
namespace DalraTra.Core;
public static class ReverseMedia
{
  /// <summary>
  /// Invariant culture keeps the decimal point for ffmpeg under any locale, e.g. 1.5 never becomes
  /// 1,5.
  /// </summary>
  static string N(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
  public static async Task RenderAsync(TimelineClip clip, string output, int previewHeight, CancellationToken token, IProgress<double>? progress = null, bool preserveHdr = false)
  {
    if (!clip.IsReversed || !ProjectTimeline.HasSourceBounds(clip)) throw new InvalidOperationException("No reversed media selected.");
    // A preview height of 0 means full resolution with FFV1. HDR is kept only when it is
    // requested, the render is lossless and the source is flagged HDR.
    bool hasAudio = ProjectTimeline.HasAudio(clip), lossless = previewHeight == 0, hdr = preserveHdr && lossless && clip.Source.Color?.IsHdr == true;
    string folder = Path.GetFullPath(Path.GetDirectoryName(output)!);
    Directory.CreateDirectory(folder);
    // The temp folder created inside this folder is later deleted recursively, so a directory link
    // is refused.
    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reverse output folder must not be a directory link.");
    string temp = Path.Combine(folder, ".reverse-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);
    try
    {
      // Converts timeline length to source length, e.g. 4 s at playback rate 2 reads 8 s of
      // source.
      double duration = clip.Duration * clip.PlaybackRate;
      if (duration <= 0 || !double.IsFinite(duration)) throw new InvalidDataException("Invalid reverse range.");
      double frameRate = Math.Clamp(clip.Source.FrameRate ?? 30, 1, 240);
      int height = previewHeight <= 0 ? clip.Source.Height ?? 1080 : Math.Min(previewHeight, clip.Source.Height ?? previewHeight);
      int width = (int)Math.Max(2, Math.Round(height * (clip.Source.Width ?? 1920d) / (clip.Source.Height ?? 1080d)));
      // Frames per video chunk are the smaller of two seconds' worth and what fits in 64 MiB at 4
      // or 6 bytes per pixel. For example, 1920×1080 SDR gives 67108864 / 8294400 = 8 frames.
      int limit = Math.Max(1, Math.Min((int)(frameRate * 2), (int)(64L * 1048576 / Math.Max(1, (long)width * height * (hdr ? 6 : 4)))));
      double segmentDuration = hasAudio ? 5 : limit / frameRate;
      string forward = clip.Source.FilePath;
      int forwardFrames = 0;
      if (hasAudio)
      {
        forward = Path.Combine(temp, "forward.wav");
        await Run(["-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-ss", N(clip.SourceOffset), "-t", N(duration), "-i", clip.Source.FilePath, "-map", "0:a:0", "-vn", "-af", "aresample=48000,aformat=channel_layouts=stereo,asetpts=PTS-STARTPTS", "-c:a", "pcm_f32le", "-rf64", "auto", forward], token).ConfigureAwait(false);
        // The actual extracted sample count replaces the requested duration, so chunk boundaries
        // match the WAV.
        long forwardSamples = (long)Math.Round((await new MediaInspector().InspectAsync(forward, token).ConfigureAwait(false)).Duration?.TotalSeconds * 48000 ?? 0);
        if (forwardSamples <= 0) throw new IOException("The selected source interval contains no audio samples.");
        duration = forwardSamples / 48000d;
        progress?.Report(.15);
      }
      if (!hasAudio)
      {
        forward = Path.Combine(temp, "forward.nut");
        string scale = previewHeight > 0 ? CaptureSession.PreviewScale(previewHeight) + "," : "";
        // The fixed fps output makes frame index and time interchangeable for the chunk math. The
        // returned count comes from the frame= lines of -progress.
        forwardFrames = await Run(["-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-ss", N(clip.SourceOffset), "-t", N(duration), "-i", clip.Source.FilePath, "-map", "0:v:0", "-an", "-vf", (hdr ? ExportColor.ToHdr(clip.Source, GeneratedHdr.ReferenceWhite) + "zscale=pin=bt2020:tin=smpte2084:min=gbr:rin=full:p=bt2020:t=smpte2084:m=bt2020nc:r=limited,format=yuv444p16le," : VideoColorConversion.PrefixForSdr(clip.Source)) + scale + $"fps={N(frameRate)},setpts=PTS-STARTPTS", "-threads", "2", "-c:v", "ffv1", "-level", "3", "-pix_fmt", hdr ? "yuv444p16le" : "yuv444p", "-progress", "pipe:1", forward], token).ConfigureAwait(false);
        if (forwardFrames == 0) throw new IOException("The selected source interval contains no video frames.");
        progress?.Report(.15);
      }
      // For example, 100 frames with a limit of 8 gives 13 chunks, and 12 s of audio in 5 s
      // segments gives 3.
      int chunks = hasAudio ? (int)Math.Ceiling(duration / segmentDuration) : (int)Math.Ceiling((double)forwardFrames / limit);
      var list = new List<string>();
      for (int i = 0; i < chunks; i++)
      {
        token.ThrowIfCancellationRequested();
        // Chunk i counts back from the end. For 12 s of audio, chunk 0 is 7–12, chunk 1 is 2–7 and
        // chunk 2 is 0–2. For 100 frames at 30 fps with a limit of 8, chunk 0 covers frames 92–100
        // and chunk 12 covers 0–4.
        double e = duration - i * segmentDuration, s = Math.Max(0, e - segmentDuration);
        if (!hasAudio) { int frames = forwardFrames - i * limit; s = Math.Max(0, frames - limit) / frameRate; e = frames / frameRate; }
        string name = $"part-{i:D7}." + (hasAudio ? "wav" : lossless ? "mkv" : "mp4");
        list.Add("file '" + name + "'");
        // Video seeks start one microsecond early so a frame stamped exactly at s is included.
        List<string> args = ["-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-ss", N(hasAudio ? s : Math.Max(0, s - .000001)), "-t", N(e - s), "-i", forward];
        if (hasAudio) args.AddRange(["-map", "0:a:0", "-vn", "-af", "areverse,asetpts=PTS-STARTPTS", "-c:a", "pcm_f32le", "-rf64", "auto"]);
        else
        {
          args.AddRange(["-map", "0:v:0", "-an", "-vf", "reverse,setpts=PTS-STARTPTS" + (hdr ? ",setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=bt2020nc:range=limited" : ""), "-threads", "2"]);
          if (lossless) args.AddRange(["-c:v", "ffv1", "-level", "3", "-pix_fmt", hdr ? "yuv444p16le" : "yuv444p"]); else args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "22", "-pix_fmt", "yuv420p"]);
          if (hdr) args.AddRange(["-color_primaries", "bt2020", "-color_trc", "smpte2084", "-colorspace", "bt2020nc", "-color_range", "tv"]);
        }
        args.Add(Path.Combine(temp, name));
        await Run(args, token).ConfigureAwait(false);
        // Extraction counts for 15% of progress. The rest is split over the chunks plus the final
        // join, e.g. with 3 chunks the first reports .15 + .85 × 1/4 = .3625.
        progress?.Report(.15 + .85 * (i + 1) / (chunks + 1d));
      }
      string listFile = Path.Combine(temp, "parts.txt");
      await File.WriteAllLinesAsync(listFile, list, token).ConfigureAwait(false);
      string joined = Path.Combine(temp, "joined" + Path.GetExtension(output));
      // Concat resolves the bare part names relative to the list file. The joined file takes the
      // output's extension so the matching muxer is chosen.
      await Run(["-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-f", "concat", "-safe", "1", "-i", listFile, "-c", "copy", joined], token).ConfigureAwait(false);
      token.ThrowIfCancellationRequested();
      // The move runs only after a successful join, and File.Move throws if the output already
      // exists.
      File.Move(joined, output);
      progress?.Report(1);
    }
    finally
    {
      string full = Path.GetFullPath(temp);
      // Deletes only a folder that sits directly under the output folder and carries the .reverse-
      // prefix.
      if (full.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(temp).StartsWith(".reverse-", StringComparison.Ordinal) && Directory.Exists(temp)) Directory.Delete(temp, true);
    }
  }
  static async Task<int> Run(IEnumerable<string> args, CancellationToken token)
  {
    // ArgumentList passes each argument unquoted to ffmpeg, located via MediaTools.
    using var process = new Process { StartInfo = new ProcessStartInfo(MediaTools.Find("ffmpeg")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true } };
    foreach (string arg in args) process.StartInfo.ArgumentList.Add(arg);
    process.Start();
    // Both pipes are read concurrently so a full buffer cannot stall ffmpeg.
    Task<string> error = process.StandardError.ReadToEndAsync(); Task<string> output = process.StandardOutput.ReadToEndAsync();
    try
    {
      await process.WaitForExitAsync(token).ConfigureAwait(false);
      if (process.ExitCode != 0) throw new IOException("Rückwärts-Wiedergabe konnte nicht vorbereitet werden: " + await error.ConfigureAwait(false));
      // Returns the last frame= value, or 0 when no progress was written.
      return (await output.ConfigureAwait(false)).Split('\n').Where(l => l.StartsWith("frame=", StringComparison.Ordinal)).Select(l => int.TryParse(l.Substring(6).Trim(), out int n) ? n : 0).LastOrDefault();
    }
    finally
    {
      // On cancellation or failure the process tree is killed and awaited, and both readers are
      // drained before disposal.
      if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(default).ConfigureAwait(false); }
      await error.ConfigureAwait(false); await output.ConfigureAwait(false);
    }
  }
  public static void UsePreparedSource(TimelineClip clip, string path, bool preserveHdr = false)
  {
    // Computed before the source and offset are replaced, so the local-light clock keeps the
    // original source time at clip start, running backwards at the playback rate.
    if (clip.Appearance?.LocalLight is not null) clip.LocalLightClockOverride = (LocalHdrLight.SourceTime(clip, 0), -clip.PlaybackRate);
    // The new color tag is PQ BT.2020 only when HDR was preserved. The hash is cleared and the
    // duration set to the rendered length.
    clip.Source = clip.Source with { FilePath = path, Color = preserveHdr && clip.Source.Color?.IsHdr == true ? new VideoColor("bt2020", "smpte2084", "bt2020nc", "tv", "yuv444p16le", clip.Source.Color.BitDepth) : null, ContentHash = null, Duration = TimeSpan.FromSeconds(clip.Duration * clip.PlaybackRate) };
    // The rendered file begins at the interval start and is already reversed, so the offset is
    // reset and Reverse is cleared.
    clip.SourceOffset = 0; clip.Appearance = clip.Appearance with { Playback = clip.Appearance.Playback with { Reverse = false } };
  }
}
