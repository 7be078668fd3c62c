/*
 * Freezes a timeline clip into a PNG still and returns it as a new image MediaAsset. CreateAsync
 * maps the timeline time into the source and snaps it to a frame through PausedFrameCache. SDR
 * sources then encode the frame PausedVideoFrame decodes with WPF's PngBitmapEncoder. HDR sources
 * hand the same snapped time to CreateHdrAsync, which runs FFmpeg. Both paths create the target
 * directory, refuse to overwrite an existing file, and hash the written file through
 * ProjectStorage.
 */
namespace DalraTra.App;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using Core;

// A video clip freezes into a PNG at the frame the paused preview shows, snapped
// through the paused frame cache. An HDR source bakes through FFmpeg to Rec.2020
// PQ 16-bit with its color tags, so the still stays an HDR source rather than a
// tone-mapped decode.
static class StillFrameImage
{
    internal static async Task<MediaAsset> CreateAsync(TimelineClip clip, double time, string path, CancellationToken token)
    {
        // A time at or past the clip end steps back one frame in timeline seconds, but never
        // before Start: at 30 fps and rate 2 that is 1/30/2 ≈ 0.0167 s before End. A missing frame
        // rate counts as 30, clamped to 1..240.
        var at = !(time >= clip.End) ? time : Math.Max(clip.Start, clip.End - 1.0 / Math.Clamp(clip.Source.FrameRate ?? 30, 1, 240) / clip.PlaybackRate);
        var seconds = PausedFrameCache.For(clip.Source, PausedVideoFrame.SourceTime(clip, at), 0).Time;
        if (clip.Source.Color?.IsHdr == true) return await CreateHdrAsync(clip.Source, seconds, path, token);
        var bitmap = await PausedVideoFrame.ReadAsync(clip.Source, seconds, 0, token);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws when the file already exists, so an earlier still is never overwritten.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
        var hash = await ProjectStorage.HashAsync(path, token);
        // Dimensions come from the decoded bitmap here, while the HDR path takes them from the
        // source asset.
        return new MediaAsset(path, MediaKind.Image, new FileInfo(path).Length, default, bitmap.PixelWidth, bitmap.PixelHeight, default, "png", default, default, default, default, hash, IsOffline: false);
    }

    // One frame, PQ in 16-bit RGB at full range: the VideoColor returned
    // describes exactly these bytes. Arguments go through
    // ProcessStartInfo.ArgumentList, numbers invariant.
    static async Task<MediaAsset> CreateHdrAsync(MediaAsset source, double time, string path, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var process = new Process())
        {
            process.StartInfo = new ProcessStartInfo(MediaTools.Find("ffmpeg"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            // -ss before -i seeks the input, and -n makes FFmpeg fail rather than overwrite,
            // matching CreateNew on the SDR path.
            foreach (var argument in new[]
            {
                "-hide_banner",
                "-loglevel",
                "error",
                "-nostdin",
                "-n",
                "-threads",
                "2",
                "-ss",
                time.ToString("0.########", CultureInfo.InvariantCulture),
                "-i",
                source.FilePath,
                "-map",
                "0:v:0",
                "-an",
                "-vf",
                ExportColor.ToHdr(source, GeneratedHdr.ReferenceWhite) + "format=rgb48be",
                "-frames:v",
                "1",
                "-c:v",
                "png",
                "-threads",
                "1",
                "-color_primaries",
                "bt2020",
                "-color_trc",
                "smpte2084",
                "-colorspace",
                "rgb",
                "-color_range",
                "pc",
                path,
            }) process.StartInfo.ArgumentList.Add(argument);
            token.ThrowIfCancellationRequested();
            process.Start();
            // Standard error is drained from the start so a full pipe cannot stall FFmpeg before
            // it exits.
            var errors = process.StandardError.ReadToEndAsync();
            MediaAsset media;
            try
            {
                // On cancellation this throws; the finally below still kills the process tree and
                // waits for it.
                await process.WaitForExitAsync(token);
                var error = await errors;
                if (process.ExitCode != 0) throw new IOException("HDR-Standbild konnte nicht erstellt werden / Could not create HDR still. " + error);
                token.ThrowIfCancellationRequested();
                // Bit depth is carried over from the source and may be null.
                var color = new VideoColor("bt2020", "smpte2084", "gbr", "pc", "rgb48be", source.Color?.BitDepth);
                media = new MediaAsset
                (
                    path,
                    MediaKind.Image,
                    new FileInfo(path).Length,
                    default,
                    source.Width,
                    source.Height,
                    default,
                    "png",
                    Color: color,
                    ContentHash: await ProjectStorage.HashAsync(path, token),
                    IsOffline: false
                );
            }
            finally
            {
                // A process still running here means the wait was cancelled or threw, so the whole
                // tree is killed before leaving.
                if (!process.HasExited)
                {
                    process.Kill(true);
                    await process.WaitForExitAsync(CancellationToken.None);
                }

                // Awaiting the reader keeps its task observed on every path, including a failed or
                // cancelled run.
                await errors;
            }

            return media;
        }
    }
}
