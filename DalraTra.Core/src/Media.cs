/*
 * Validates a local media path, then either hands subtitle and text formats to TextMediaReader or
 * runs ffprobe as a child process that reports the file's format and streams as JSON, and turns
 * that JSON into a MediaAsset. InspectAsync checks the path, extension, existence and size, then
 * starts the process under a linked timeout token. It reads stdout and stderr concurrently through
 * a size-capped reader and maps failures to MediaImportException with user-facing German messages.
 * Parse picks streams, classifies the file as image, video or audio, and derives dimensions,
 * duration, frame rate and color details through small JSON helpers that turn missing or
 * unparsable fields into null.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DalraTra.Core;
/// <summary>Reads media file information through the local FFprobe executable.</summary>
public sealed class MediaInspector
{
    /// <summary>
    /// Each list holds semicolon-separated glob patterns; the extension checks strip the first
    /// character with x[1..], so "*.mp4" becomes ".mp4" and matches what Path.GetExtension returns.
    /// </summary>
    public const string VideoExtensions = "*.mp4;*.mov;*.mkv;*.webm;*.avi;*.m4v;*.mpg;*.mpeg;*.wmv;*.mxf";
    public const string AudioExtensions = "*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.aif;*.aiff;*.wma";
    public const string ImageExtensions = "*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tif;*.tiff";
    public const string TextExtensions = "*.srt;*.vtt;*.lrc;*.sbv;*.txt;*.ttml;*.itt;*.dfxp;*.palkaslyrics;*.ass;*.html;*.htm";
    public const string AllExtensions = VideoExtensions + ";" + AudioExtensions + ";" + ImageExtensions + ";" + TextExtensions;

    /// <summary>
    /// Compared case-insensitively, so "clip.MP4" passes the first format gate in InspectAsync.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(AllExtensions.Split(';').Select(x => x[1..]), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These are ffprobe demuxer names for single images; Parse matches them ordinally against each
    /// comma-separated part of format_name.
    /// </summary>
    private static readonly HashSet<string> StillFormats = new(["image2", "image2pipe", "png_pipe", "jpeg_pipe", "webp_pipe", "bmp_pipe", "tiff_pipe"], StringComparer.Ordinal);

    private readonly string? probePath;
    private readonly TimeSpan timeout;

    /// <param name="executablePath">Resolved FFprobe path; when null it is looked up again on every call.</param>
    public MediaInspector(string? executablePath = null, TimeSpan? timeout = null)
    {
        probePath = executablePath;
        // The timeout covers the whole ffprobe run, from reading its output to its exit.
        this.timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    private static string? FindExecutable()
    {
        return MediaTools.Find("ffprobe", null);
    }

    public async Task<MediaAsset> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Relative paths are rejected before normalization, so the result never depends on the
        // current directory.
        if (!Path.IsPathFullyQualified(path)) throw new MediaImportException("Bitte eine Datei auf deinem Rechner auswählen.");
        path = Path.GetFullPath(path);
        if (!Extensions.Contains(Path.GetExtension(path))) throw new MediaImportException("Dieses Dateiformat wird noch nicht unterstützt.");
        var file = new FileInfo(path);
        if (!file.Exists) throw new MediaImportException("Die Datei wurde nicht gefunden oder ist nicht zugänglich.");
        if (file.Length == 0) throw new MediaImportException("Die Datei ist leer.");
        // Text formats skip ffprobe entirely, but they still pass the existence and empty-file
        // checks above.
        if (TextExtensions.Split(';').Any(x => x[1..].Equals(file.Extension, StringComparison.OrdinalIgnoreCase))) return await TextMediaReader.ReadAsync(path, cancellationToken).ConfigureAwait(false);
        // Linking the tokens means either caller cancellation or the timeout stops the reads and
        // the wait; the catch filter below uses the caller token to tell the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var process = new Process { StartInfo = new ProcessStartInfo(probePath ?? FindExecutable()!)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            }};
        // ArgumentList passes each argument separately, so paths with spaces need no quoting; the
        // file-only protocol whitelist keeps ffprobe reading local files, and -show_entries
        // requests just the fields Parse reads.
        foreach (var a in new[] { "-v", "error", "-protocol_whitelist", "file", "-show_entries", "format=duration,format_name:stream=codec_type,codec_name,width,height,avg_frame_rate,sample_rate,channels,duration,color_primaries,color_transfer,color_space,color_range,pix_fmt,bits_per_raw_sample:stream_disposition=attached_pic:stream_tags=rotate:stream_side_data=rotation", "-of", "json", "-i", path })
            process.StartInfo.ArgumentList.Add(a);
        // Tracks whether Start succeeded, because the finally block must not query HasExited on a
        // process that never started.
        var started = false;
        try
        {
            started = process.Start();
            if (!started) throw new MediaImportException("Die Medienanalyse konnte nicht gestartet werden.");
            // Closing stdin ensures ffprobe cannot wait on interactive input.
            process.StandardInput.Close();
            var output = ReadBoundedAsync(process.StandardOutput, timeoutSource.Token);
            var error = ReadBoundedAsync(process.StandardError, timeoutSource.Token);
            // Both pipes are drained while waiting for exit, so the child cannot block on a full
            // stderr or stdout buffer; stderr text is read but not used.
            await Task.WhenAll(output, error, process.WaitForExitAsync(timeoutSource.Token)).ConfigureAwait(false);
            if (process.ExitCode != 0) throw new MediaImportException("Die Datei konnte nicht gelesen werden. Sie ist möglicherweise beschädigt oder nicht unterstützt.");
            return Parse(path, file.Length, await output.ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new MediaImportException("Das Auslesen hat zu lange gedauert. Die Datei wurde übersprungen."); }
        catch (JsonException ex) { throw new MediaImportException("Die Dateiinformationen konnten nicht gelesen werden.", ex); }
        catch (System.ComponentModel.Win32Exception ex) { throw new MediaImportException("Die Medienanalyse konnte nicht gestartet werden. Prüfe die FFmpeg-Installation.", ex); }
        // ReadBoundedAsync rejects oversized output instead of truncating it.
        catch (InvalidDataException ex) { throw new MediaImportException("Die Datei enthält zu viele oder ungültige Medieninformationen.", ex); }
        finally
        {
            // This kills the process tree if it is still running after a timeout, cancellation or
            // parse error; InvalidOperationException is ignored for a process that exits between
            // the check and the kill.
            if (started && !process.HasExited) { try { process.Kill(true); await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); } catch (InvalidOperationException) { } }
        }
    }

    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken token)
    {
        var text = new StringBuilder(); var buffer = new char[4096]; int n;
        // Output is read in 4096-char chunks; the limit counts characters, not bytes.
        while ((n = await reader.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false)) > 0)
        {
            // Bounds the output of a misbehaving ffprobe.
            if (text.Length + n > 2_000_000) throw new InvalidDataException();
            text.Append(buffer, 0, n);
        }
        return text.ToString();
    }

    private static MediaAsset Parse(string path, long size, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array)
            throw new MediaImportException("Keine lesbaren Video-, Audio- oder Bilddaten gefunden.");
        JsonElement video = default, audio = default; double? fallbackDuration = null;
        var hasVideo = false; var hasAudio = false;
        foreach (var stream in streams.EnumerateArray())
        {
            var type = Text(stream, "codec_type");
            // Streams flagged attached_pic, such as embedded cover art, are skipped so an MP3 with
            // artwork is classified as audio.
            var attachedPicture = stream.TryGetProperty("disposition", out var disposition) && Number(disposition, "attached_pic") == 1;
            // Only the first qualifying video stream and the first audio stream are kept; later
            // ones are ignored.
            if (type == "video" && !attachedPicture && video.ValueKind == JsonValueKind.Undefined) video = stream;
            if (type == "audio" && audio.ValueKind == JsonValueKind.Undefined) audio = stream;
            // This keeps the largest stream duration above -1; for streams of 10.0 and 12.5
            // seconds the fallback is 12.5.
            if (Number(stream, "duration") is { } d && d > (fallbackDuration ?? -1)) fallbackDuration = d;
        }
        hasVideo = video.ValueKind != JsonValueKind.Undefined;
        hasAudio = audio.ValueKind != JsonValueKind.Undefined;
        if (!hasVideo && !hasAudio) throw new MediaImportException("Keine lesbaren Video-, Audio- oder Bilddaten gefunden.");
        root.TryGetProperty("format", out var format);
        var formatName = Text(format, "format_name") ?? "";
        // A video-only result counts as a still only when the container name matches; a video-only
        // MP4 reports "mov,mp4,..." and stays Video.
        var isStill = hasVideo && !hasAudio && formatName.Split(',').Any(StillFormats.Contains);
        var kind = isStill ? MediaKind.Image : hasVideo ? MediaKind.Video : MediaKind.Audio;
        int? w = PositiveInt(video, "width"), h = PositiveInt(video, "height");
        int? sampleRate = PositiveInt(audio, "sample_rate"), channels = PositiveInt(audio, "channels");
        // Video, including stills, requires positive dimensions, while audio-only files require
        // both sample rate and channel count.
        if (hasVideo && (w is not { } || h is not { })) throw new MediaImportException("Das Bildformat der Datei konnte nicht gelesen werden.");
        if (!hasVideo && (sampleRate is not { } || channels is not { })) throw new MediaImportException("Das Audioformat der Datei konnte nicht gelesen werden.");

        var rotation = 0.0;
        if (video.ValueKind == JsonValueKind.Object)
        {
            if (video.TryGetProperty("tags", out var tags) && Number(tags, "rotate") is { } rotate) rotation = rotate;
            if (video.TryGetProperty("side_data_list", out var sideData))
                foreach (var data in sideData.EnumerateArray()) if (Number(data, "rotation") is { } turn) rotation = turn;
        }
        // This swaps width and height for quarter turns: -90 % 180 is -90, whose absolute value is
        // 90, so it swaps; 270 gives 90 and swaps; 180 gives 0 and does not.
        if (Math.Abs(Math.Abs(rotation % 180) - 90) < 0.01) (w, h) = (h, w);
        // A still has no timeline, so its probed container duration is not reported.
        var duration = Number(format, "duration") ?? fallbackDuration;
        // Negative durations become null, and the upper bound keeps TimeSpan.FromSeconds from
        // overflowing.
        var timelineDuration = !isStill && duration is >= 0 && duration < TimeSpan.MaxValue.TotalSeconds ? TimeSpan.FromSeconds(duration.Value) : (TimeSpan?)null;
        // For example, "30000/1001" yields about 29.97, while "0/0" yields null.
        var fps = kind != MediaKind.Video ? null : Rational(Text(video, "avg_frame_rate"));
        var videoCodec = Text(video, "codec_name");
        var audioCodec = Text(audio, "codec_name");
        VideoColor? videoColor = hasVideo ? new VideoColor(
            Text(video, "color_primaries"), Text(video, "color_transfer"), Text(video, "color_space"),
            Text(video, "color_range"), Text(video, "pix_fmt"), PixelDepth(video)) : null;
        return new MediaAsset(path, kind, size, timelineDuration, w, h, fps,
            videoCodec, audioCodec, sampleRate, channels, Color: videoColor);
    }

    /// <summary>Bits per channel of an ffprobe stream, from <c>bits_per_raw_sample</c> or the <c>pix_fmt</c> name.</summary>
    private static int? PixelDepth(JsonElement stream)
    {
        if (PositiveInt(stream, "bits_per_raw_sample") is { } raw) return raw;
        var format = Text(stream, "pix_fmt") ?? "";
        // For example, "yuv420p10le" matches "p10le" and gives 10, and "gbrpf32le" gives 32; names
        // like "p010le" or plain "yuv420p" fall through to the table below.
        var suffix = Regex.Match(format, "(?:p|f)(9|10|12|14|16|32)(?:le|be)?$");
        if (suffix.Success) return int.Parse(suffix.Groups[1].Value, CultureInfo.InvariantCulture);
        return format switch
        {
            "p010le" or "p010be" or "x2bgr10le" or "x2rgb10le" => 10,
            "p012le" or "p012be" => 12,
            "p016le" or "p016be" => 16,
            "yuv420p" or "yuv422p" or "yuv444p" or "nv12" or "bgra" or "rgba" or "rgb24" or "bgr24" => 8,
            _ => null
        };
    }

    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so absent video, audio or format elements
    /// yield null here instead of throwing; numeric JSON values come back as their raw text.
    /// </summary>
    private static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var p) ?
            p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString() : null;

    private static double? Number(JsonElement value, string name) =>
        double.TryParse(Text(value, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    private static int? PositiveInt(JsonElement value, string name) =>
        Number(value, name) is { } number and > 0 and <= int.MaxValue ? (int)number : null;

    private static double? Rational(string? value)
    {
        var parts = (value ?? "").Split('/');
        // Only values with exactly one slash parse, so a bare "25" returns null.
        if (parts.Length != 2 || !double.TryParse(parts[0], CultureInfo.InvariantCulture, out var n)
            || !double.TryParse(parts[1], CultureInfo.InvariantCulture, out var d) || d == 0) return null;
        var result = n / d;
        return double.IsFinite(result) && result > 0 ? result : null;
    }
}

/// <summary>Progress payload while importing files.</summary>
public sealed record ImportProgress(int Current, int Total, string FileName);
