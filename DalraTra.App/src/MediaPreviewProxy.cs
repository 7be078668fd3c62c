/*
 * Builds cached, converted copies of media files for preview playback by running ffmpeg, with each
 * public entry point choosing a variant name and ffmpeg arguments. Every preparation path goes
 * through Prepare, which derives a cache file name from the source path, its size, its write time
 * and the variant. It renders into a uniquely named temporary file and renames it only after
 * success. A single semaphore serialises preparation, reverse rendering, capture registration,
 * per-source removal and clearing, so these never touch the cache folder at the same time.
 * RunAsync runs ffmpeg itself, reports progress from its progress pipe and kills the process tree
 * when the work is cancelled.
 */
using DalraTra.Core;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalraTra.App;

internal static class MediaPreviewProxy
{
    /// <summary>
    /// One-slot gate shared by every method that writes or deletes cache files; Prepare holds it
    /// for the whole ffmpeg run, so previews are produced one at a time.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);
    internal static string Folder
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalraTra", "PreviewMedia");
        }
    }

    internal static long CacheSize() => new PreviewCacheFiles(Folder).Size();

    // Only a genuine cinema/PQ/HLG lane is converted to SDR; ordinary web SDR videos stay untouched.
    internal static Task<string> PrepareOriginalVideoAsync(MediaAsset source, CancellationToken token, IProgress<double>? progress = null,
        string? cacheFolder = null, bool transcode = false)
    {
        // A source with no colour information also sets this flag, because a null Color makes the
        // Matrix test match null, so such files are rewritten too.
        bool tag = source.Color?.Transfer == "iec61966-2-1" || source.Color?.Matrix is null or "unknown" or "unspecified";
        if (!transcode && source.Color?.IsHdr != true && !tag) return Task.FromResult(source.FilePath);
        // Non-HDR H.264 or HEVC sources that only need retagging are remuxed with stream copy
        // instead of being re-encoded; `is "h264" or "hevc"` is a pattern on VideoCodec alone.
        bool copyable = !transcode && source.Color?.IsHdr != true && source.VideoCodec is "h264" or "hevc";
        string[] arguments;
        if (copyable)
        {
            // Numeric codes are the values written into the bitstream: bt709 maps to 1, bt2020nc
            // to 9, and anything else falls back to 6; the container colorspace flag below is
            // mapped from the same code, so the two always agree.
            string code = source.Color?.Matrix switch { "bt709" => "1", "bt2020nc" => "9", _ => "6" },
                filter = source.VideoCodec == "h264" ? "h264_metadata" : "hevc_metadata";
            arguments = ["-map", "0:v:0", "-an", "-c:v", "copy",
                "-bsf:v", filter + "=transfer_characteristics=1:matrix_coefficients=" + code,
                "-color_trc", "bt709", "-colorspace", code switch { "1" => "bt709", "9" => "bt2020nc", _ => "smpte170m" },
                "-movflags", "+faststart"];
        }
        else arguments = ["-map", "0:v:0", "-an",
            "-vf",
            VideoColorConversion.PrefixForSdr(source)
            + "scale=iw:ih:out_color_matrix=bt709:out_range=tv,setsar=1",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p",
            // Tag BT.709 SDR explicitly so Windows
            // can never treat the ordinary video as HDR even if the driver samples the signal differently.
            "-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709", "-movflags", "+faststart"];
        // The bool prints as True or False, so transcoded and plain results are cached under
        // separate names such as "original-v6-True".
        return Prepare(source, "original-v6-" + transcode, ".mp4", arguments, token, progress, cacheFolder: cacheFolder);
    }

    internal static async Task<MediaAsset> PrepareReverseAsync(TimelineClip clip, int height, CancellationToken token, IProgress<double>? progress = null,
        string? cacheFolder = null)
    {
        bool audio = ProjectTimeline.HasAudio(clip);
        // The key records the source range and the output kind, e.g. offset 2.5, duration 4 and
        // rate 2 at height 720 give "reverse-v2-2.5-8-720"; "R" keeps the doubles round-trippable,
        // so tiny offset changes still produce distinct files.
        string variant = "reverse-v2-" + clip.SourceOffset.ToString("R", CultureInfo.InvariantCulture) + "-"
            + (clip.Duration * clip.PlaybackRate).ToString("R", CultureInfo.InvariantCulture) + "-"
            + (audio ? "audio" : height.ToString(CultureInfo.InvariantCulture)),
            output = CachePath(clip.Source, variant, audio ? "-audio.wav" : height == 0 ? ".mkv" : ".mp4",
                cacheFolder);
        // Use the shared preview gate: at most one FFV1 proxy consumes mixed CPU/NVDEC/copy queues at a time.
        await gate.WaitAsync(token);
        // An existing file counts as finished, and only progress 1 is reported; the renderer
        // writes straight to the final path rather than to a temporary name.
        try { if (!File.Exists(output)) await ReverseMedia.RenderAsync(clip, output, audio ? 0 : height, token, progress); else progress?.Report(1); }
        finally { gate.Release(); }
        // The returned asset describes the rendered file: its duration is the source time covered,
        // colour data is cleared, and the codec follows the output chosen above (float PCM for
        // audio, FFV1 for height 0, otherwise H.264).
        return clip.Source with { FilePath = output, ContentHash = null,
            Duration = TimeSpan.FromSeconds(clip.Duration * clip.PlaybackRate), Color = null,
            AudioCodec = audio ? "pcm_f32le" : null, VideoCodec = audio ? null : height == 0 ? "ffv1" : "h264" };
    }

    /// <summary>
    /// Clearing waits for the gate without a cancellation token, so it starts only after any
    /// running preparation has finished.
    /// </summary>
    internal static async Task<(long Deleted, int Skipped)> ClearAsync()
    { await gate.WaitAsync(); try { return await new PreviewCacheFiles(Folder).ClearAsync(); } finally { gate.Release(); } }

    public static Task<string> PrepareVideoAsync(MediaAsset source, int height, CancellationToken token, IProgress<double>? progress = null, string? cacheFolder = null, Action<PreviewPreparationBackend>? backend = null)
    {
        // Only these three heights have cache variants; ExistingVideo returns null for other
        // heights instead of throwing.
        if (height is not 540 and not 720 and not 1080) throw new ArgumentOutOfRangeException(nameof(height));
        // The argument list is empty because the render callback replaces the default ffmpeg call;
        // PreviewVideoEncoding supplies an input/output argument plan and RunAsync writes it to
        // the temporary path Prepare hands in.
        return Prepare(source, VideoVariant(source, height), ".mp4", [],
            token, progress, cacheFolder: cacheFolder,
            render: async partial =>
            {
                var availability = await PreviewVideoEncoding.Availability(token);
                await PreviewVideoEncoding.RenderAsync(source, height, availability, plan => RunAsync(source, partial, plan.Input, plan.Output, token, progress), token, backend);
            },
            cached: () => backend?.Invoke(new(PreviewVideoMode.Cached, null)));
    }

    /// <summary>
    /// HDR sources get their own prefix, so their tone-mapped proxies never share a file name with
    /// plain-video proxies of the same height.
    /// </summary>
    private static string VideoVariant(MediaAsset source, int height) => (source.Color?.IsHdr == true ? "video-sdr-v4-" : "video-v3-")
                + height.ToString(CultureInfo.InvariantCulture);

    internal static MediaAsset? ExistingVideo(MediaAsset source, int height, string? cacheFolder = null)
    {
        if (height is not 540 and not 720 and not 1080) return null;
        string output = CachePath(source, VideoVariant(source, height), ".mp4", cacheFolder);
        // Only an existing file is returned, labelled as 8-bit limited-range BT.709 yuv420p; this
        // lookup does not take the gate.
        return !File.Exists(output) ? null : source with { FilePath = output, Color = new("bt709", "bt709", "bt709", "tv", "yuv420p", 8), ContentHash = null };
    }

    // SHA-256 partitions are fixed at 64 hex characters, so long paths never exceed project-folder limits.
    private static string SourceKey(string path) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));

    // File identity belongs in the path, not in a
    // second timestamp sidecar an interrupted transaction could leave inconsistent.
    private static string CachePath(MediaAsset source, string variant, string suffix, string? cacheFolder = null)
    {
        // Reading Length and LastWriteTimeUtc requires the source file to exist; editing the file
        // changes both and therefore the file name.
        var info = new FileInfo(source.FilePath);
        // The name is the path key, a dash, then a second hash over path, size, write ticks and
        // variant; the shared key prefix is what lets RemoveSourceAsync match every variant with
        // one "key-*" pattern.
        string key = SourceKey(source.FilePath), version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            source.FilePath + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + variant)));
        return Path.Combine(cacheFolder ?? Folder, key + "-" + version + suffix);
    }

    internal static async Task RegisterCaptureAsync(MediaAsset source, int height, string partial)
    {
        // Held while the capture is inspected and moved, so the move cannot race a Prepare writing
        // the same variant name.
        await gate.WaitAsync();
        try
        {
            // Accept only a capture preview that lives directly in the preview folder.
            string full = Path.GetFullPath(partial);
            // The comparison ignores case, and the file name must begin with "capture-"; any other
            // path is rejected before anything is moved or deleted.
            if (!Path.GetDirectoryName(full)!.Equals(Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(full).StartsWith("capture-", StringComparison.Ordinal))
                throw new IOException("Unexpected capture preview path.");
            // Only a preview tagged as BT.709 SDR may be moved into the
            // final variant location; anything else is removed.
            if (!File.Exists(full)) return;
            // Inspection runs without a cancellation token while the gate is held.
            var color = (await new MediaInspector().InspectAsync(full, default)).Color;
            // All four properties must match exactly; the move overwrites an existing proxy of the
            // same variant in the default folder.
            if (color is { Matrix: "bt709", Transfer: "bt709", Primaries: "bt709", Range: "tv" })
                File.Move(full, CachePath(source, VideoVariant(source, height), ".mp4"), true);
            else File.Delete(full);
        }
        finally { gate.Release(); }
    }

    // Removes every proxy variant of the source; uses the same single cache gate as preview preparation.
    internal static async Task RemoveSourceAsync(string path)
    {
        await gate.WaitAsync();
        try
        {
            if (!Directory.Exists(Folder)) return;
            // If the cache folder is a directory link, nothing is deleted.
            if (File.GetAttributes(Folder).HasFlag(FileAttributes.ReparsePoint)) return;
            string key = SourceKey(path);
            // The key is recomputed from the given path, so the caller must pass the same path the
            // proxies were made from.
            foreach (string file in Directory.EnumerateFiles(Folder, key + "-*"))
                if (!File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)) File.Delete(file);
        }
        finally { gate.Release(); }
    }

    public static Task<string> PrepareAudioAsync(MediaAsset source, CancellationToken token, IProgress<double>? progress = null,
        double gainDb = 0, PlaybackSettings? settings = null, string? cacheFolder = null)
    {
        // Gain must be a finite value from 0 to 12 dB; IsFinite also rejects NaN.
        if (!double.IsFinite(gainDb) || gainDb is < 0 or > 12) throw new ArgumentOutOfRangeException(nameof(gainDb));
        // Output is 16-bit stereo PCM at 48 kHz; "-rf64 auto" lets the WAV header switch to RF64
        // when the file grows too large for plain WAV.
        List<string> args = ["-map", "0:a:0", "-vn", "-c:a", "pcm_s16le", "-ar", "48000", "-ac", "2", "-rf64", "auto"];
        string filter = AudioProcessing.Filter(settings);
        // Boosted audio is limited afterwards so the added gain does not push samples past the
        // limiter ceiling.
        if (gainDb > 0) filter += ",volume=" + gainDb.ToString(CultureInfo.InvariantCulture) + "dB,alimiter=limit=0.98:level=0:latency=1";
        args.AddRange(["-af", filter]);
        // The full filter text is part of the variant, so every change in the playback settings or
        // the gain produces a separate cached file; the playback rate scales the progress reports.
        return Prepare(source, "audio-v3-" + gainDb.ToString(CultureInfo.InvariantCulture) + "-" + filter,
            "-audio.wav", args, token, progress, settings?.Rate ?? 1, cacheFolder: cacheFolder);
    }

    public static Task<string> PrepareAsync(MediaAsset source, CancellationToken token, IProgress<double>? progress = null)
    {
        bool visual = source.Kind == MediaKind.Video;
        string[] args = visual
            ? ["-map", "0:v:0", "-map", "0:a:0?", "-vf", VideoColorConversion.PrefixForSdr(source) + CaptureSession.PreviewScale(1080),
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-movflags", "+faststart"]
            : ["-vn", "-c:a", "aac"];
        return Prepare(source, source.Color?.IsHdr == true ? "fallback-sdr-v3" : "fallback-v2",
            visual ? ".mp4" : ".m4a", args, token, progress);
    }

    private static async Task<string> Prepare(MediaAsset source, string variant, string suffix,
        IEnumerable<string> arguments, CancellationToken token, IProgress<double>? progress, double speed = 1,
        string? cacheFolder = null, Func<string, Task>? render = null, Action? cached = null)
    {
        // The token only cancels the wait; once the gate is held it is released in the outer
        // finally on every path.
        await gate.WaitAsync(token);
        try
        {
            string folder = cacheFolder ?? Folder;
            Directory.CreateDirectory(folder);
            // Refuses to write into a cache folder that is a directory link.
            if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("The preview cache must not be a directory link.");
            string output = CachePath(source, variant, suffix, folder),
                baseName = Path.GetFileNameWithoutExtension(output);
            if (File.Exists(output))
            {
                // Even a cache hit honours cancellation before reporting completion.
                token.ThrowIfCancellationRequested();
                cached?.Invoke();
                progress?.Report(1);
                return output;
            }
            // Prevent concurrent cache tasks from clobbering a shared .partial file between ffmpeg exit and rename.
            string partial = Path.Combine(folder, baseName + "-" + Guid.NewGuid().ToString("N") + suffix);
            try
            {
                if (render is not null) await render(partial);
                else await RunAsync(source, partial, [], arguments, token, progress, speed);
                token.ThrowIfCancellationRequested();
                // Without the overwrite flag this throws if the final name already exists; the
                // temporary file is then removed by the finally block.
                File.Move(partial, output);
                progress?.Report(1);
                return output;
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        finally { gate.Release(); }
    }

    internal static async Task RunAsync(MediaAsset source, string partial, IEnumerable<string> input, IEnumerable<string> arguments, CancellationToken token, IProgress<double>? progress, double speed = 1)
    {
        using var process = new Process();
        process.StartInfo = new(MediaTools.Find("ffmpeg")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Order matters to ffmpeg: global flags, then input options, then "-i" with the source,
        // then output options and finally the temporary path; "-n" makes ffmpeg fail rather than
        // overwrite.
        foreach (string argument in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-n" }.Concat(input)
            .Concat(["-i", source.FilePath]).Concat(arguments).Concat(["-progress", "pipe:1", "-nostats", partial])) process.StartInfo.ArgumentList.Add(argument);
        bool started = false, completed = false;
        Task<string>? errors = null;
        try
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(0);
            started = process.Start();
            // Standard error is drained in the background while standard output is read, so a full
            // error pipe cannot stall the process.
            errors = process.StandardError.ReadToEndAsync();
            // Progress is media time over duration, scaled by speed: out_time_us=30000000 on a 60
            // s source gives 0.5, or 1.0 at speed 2, clamped to 0.99 so only the caller reports 1;
            // without a positive duration only 0 is reported.
            while (await process.StandardOutput.ReadLineAsync(token) is string line)
                if (line.StartsWith("out_time_us=") && double.TryParse(line[12..], NumberStyles.Float, CultureInfo.InvariantCulture, out double us)
                    && source.Duration?.TotalSeconds is double duration and > 0)
                    progress?.Report(Math.Clamp(us / 1_000_000 / duration * speed, 0, .99));
            await process.WaitForExitAsync(token);
            string message = await errors;
            // A non-zero exit code raises an IOException with a German message plus ffmpeg's error
            // text.
            if (process.ExitCode != 0) throw new IOException("Vorschau konnte nicht vorbereitet werden: " + message);
            token.ThrowIfCancellationRequested();
            completed = true;
        }
        finally
        {
            // Kill ffmpeg.exe and every child (also decoder helpers) when cancellation interrupts the read loop.
            if (started && !process.HasExited) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(CancellationToken.None); }
            if (errors is not null) await errors;
            // Any output left by a failed or cancelled run is removed so it can never be renamed
            // into the cache.
            if (!completed && File.Exists(partial)) File.Delete(partial);
        }
    }
}
