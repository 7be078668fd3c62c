/*
 * Upscales a video clip or a single image by streaming raw frames from one ffmpeg process through
 * a native upscaler into a second ffmpeg process, then checking the result before publishing it.
 * RunAsync probes the source, builds the plan and reads source HDR metadata when the plan asks for
 * it, then hands the blocking pipeline to Run on a long-running task. Run writes to a temporary
 * file inside a per-run work folder next to the output. That file is moved onto the requested path
 * only after the HDR metadata, codec, size, color tags, frame count and duration checks pass.
 * Worker is a separate-process entry point that reads a JSON request and reports progress as JSON
 * lines on stdout.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DalraTra.Core;

public static class AiUpscaleJob
{
    /// <summary>
    /// Probing and planning run asynchronously, but the frame loop uses blocking pipe I/O.
    /// LongRunning lets the scheduler give it a dedicated thread instead of tying up a pool thread.
    /// A non-HDR source passes metadata with both parts null.
    /// </summary>
    public static async Task RunAsync(
        AiUpscaleRequest request, string ffmpeg, string ffprobe,
        IProgress<AiUpscaleProgress>? progress, CancellationToken token)
    {
        var media = await new MediaInspector(ffprobe).InspectAsync(request.Source, token);
        var plan = AiUpscalePlan.Create(request, media);
        progress?.Report(new AiUpscaleProgress("loading"));
        var sourceHdr = plan.SourceHdr
            ? AiHdrMetadata.Read(request.Source, ffprobe, request.Start, token)
            : new HdrStaticMetadata(null, null);
        await Task.Factory.StartNew(() => Run(plan, sourceHdr, ffmpeg, ffprobe, progress, token),
            token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private static void Run(
        AiUpscalePlan p, HdrStaticMetadata sourceHdr, string ffmpeg, string ffprobe,
        IProgress<AiUpscaleProgress>? progress, CancellationToken token)
    {
        var folder = Path.GetDirectoryName(p.Request.Output)!;
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        // The folder is named by RunId or a fresh GUID in "N" form, which is 32 hex digits with no
        // dashes. It sits beside the output, so the final move stays in the output's directory.
        var work = Path.Combine(folder, ".albenia-ai-" + (p.Request.RunId ?? Guid.NewGuid()).ToString("N"));
        // Refusing an existing folder keeps two runs with the same RunId from sharing, or
        // deleting, each other's files.
        if (Directory.Exists(work)) throw new IOException("Der Arbeitsordner existiert bereits.");
        Directory.CreateDirectory(work);
        // The output command names no container, so ffmpeg chooses one from this extension; that
        // is why the temporary file keeps the output's extension.
        var temp = Path.Combine(work, "result" + Path.GetExtension(p.Request.Output));
        try
        {
            using var native = new AiUpscaleNative(p.Request.RuntimeDirectory,
                p.Media.Width!.Value, p.Media.Height!.Value, p.Request.Width, p.Request.Height,
                p.Request.Quality, p.Request.Strength);
            token.ThrowIfCancellationRequested();
            using var decoder = NewProcess(ffmpeg, DecodeArguments(p));
            using var encoder = NewProcess(ffmpeg, EncodeArguments(p, temp));
            // These flags let the finally block kill only the processes that actually started.
            bool decoderStarted = false, encoderStarted = false;
            try
            {
                decoderStarted = decoder.Start();
                encoderStarted = encoder.Start();
                // Killing both processes on cancellation makes any blocked pipe read or write
                // return instead of hanging.
                using var stop = token.Register(() => { Kill(decoder); Kill(encoder); });
                // Both stderr streams and the encoder's stdout are drained concurrently, because a
                // full, unread pipe would stall the child process and deadlock the loop.
                var decoderLog = TailAsync(decoder.StandardError);
                var encoderLog = TailAsync(encoder.StandardError);
                var encoderStdout = TailAsync(encoder.StandardOutput);
                decoder.StandardInput.Close();
                // gbrp10le stores three planes of 16-bit samples, which is 6 bytes per pixel; a
                // 1920x1080 frame is 12,441,600 bytes. The BGRA buffers use 4 bytes per pixel. All
                // four buffers are reused for every frame.
                var source = new byte[p.Media.Width.Value * p.Media.Height.Value * 6];
                var target = new byte[p.Request.Width * p.Request.Height * 6];
                var sourceBgra = new byte[p.Media.Width.Value * p.Media.Height.Value * 4];
                var targetBgra = new byte[p.Request.Width * p.Request.Height * 4];
                long frames = 0;
                var clock = Stopwatch.StartNew();
                double lastReport = -1;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int read = 0;
                    // A pipe read can return part of a frame, so reads repeat until one whole
                    // frame is filled. If the stream ends exactly at a frame boundary, read stays
                    // 0 and the loop stops cleanly; a partly filled frame is an error.
                    while (read < source.Length)
                    {
                        // The async read is waited on synchronously because this code already runs
                        // on its own thread.
                        int n = decoder.StandardOutput.BaseStream.ReadAsync(
                            source.AsMemory(read), token).AsTask().GetAwaiter().GetResult();
                        if (n == 0) break;
                        read += n;
                    }
                    if (read == 0) break;
                    if (read != source.Length) throw new IOException("Die Quelle endete mit einem unvollständigen Bild.");
                    // Pack converts the decoder's frame into the buffer the native stage takes.
                    // Unpack turns the result back into the gbrp10le layout the encoder's raw
                    // input was declared with.
                    AiUpscalePixels.Pack(source, sourceBgra);
                    native.Process(sourceBgra, targetBgra);
                    AiUpscalePixels.Unpack(targetBgra, target);
                    token.ThrowIfCancellationRequested();
                    encoder.StandardInput.BaseStream.WriteAsync(target, token).AsTask().GetAwaiter().GetResult();
                    frames++;
                    // Progress is reported at most about twice a second. Because lastReport starts
                    // at -1, the first frame always reports: roughly 0.01 minus -1 gives 1.01,
                    // which exceeds 0.5.
                    if (clock.Elapsed.TotalSeconds - lastReport > 0.5)
                    {
                        lastReport = clock.Elapsed.TotalSeconds;
                        progress?.Report(new AiUpscaleProgress("processing", frames, lastReport));
                    }
                }
                // Closing the encoder's input signals end of stream, so ffmpeg finalizes the file
                // and exits; waiting before closing would never finish.
                encoder.StandardInput.Close();
                decoder.WaitForExitAsync(token).GetAwaiter().GetResult();
                encoder.WaitForExitAsync(token).GetAwaiter().GetResult();
                var decoderError = decoderLog.GetAwaiter().GetResult();
                var encoderError = encoderLog.GetAwaiter().GetResult();
                encoderStdout.GetAwaiter().GetResult();
                token.ThrowIfCancellationRequested();
                // A run that produced no frames counts as failed even when both processes exit
                // with 0. The message carries the last 16 KiB of each stderr.
                if (decoder.ExitCode != 0 || encoder.ExitCode != 0 || frames == 0)
                    throw new IOException("KI-Ausgabe konnte nicht abgeschlossen werden.\n" + decoderError + "\n" + encoderError);
                // The native stage is released here, before HDR measurement and validation, rather
                // than at the end of the using scope.
                native.Dispose();
                string? hdrMessage = null;
                // For HDR output, MaxCLL and MaxFALL are measured from the encoded file and
                // combined with the source's mastering data. They are written into the MP4, read
                // back, and compared with the expected record; any difference fails the run.
                if (p.Hdr)
                {
                    var measured = AiHdrMetadata.Measure(temp, ffmpeg, p.Request.Width, p.Request.Height,
                        frames, progress, token, true);
                    var output = new HdrStaticMetadata(sourceHdr.Mastering, measured);
                    progress?.Report(new AiUpscaleProgress("hdr-metadata", frames, clock.Elapsed.TotalSeconds));
                    AiHdrMp4.Write(temp, output, token);
                    if (AiHdrMetadata.Read(temp, ffprobe, 0, token) != output)
                        throw new IOException("Die HDR-Metadaten der Ausgabe stimmen nicht mit Quelle und Messung überein.");
                    hdrMessage = (output.Mastering == null
                        ? "HDR10: Quelle ohne Mastering-Angaben; keine erfunden. / Source has no mastering data; none invented."
                        : "HDR10: Mastering-Angaben übernommen und geprüft. / Mastering data retained and verified.")
                        + $"\nMaxCLL: {measured.Maximum} nits · MaxFALL: {measured.Average} nits (Ausgabe gemessen / measured output).";
                }
                progress?.Report(new AiUpscaleProgress("checking", frames, clock.Elapsed.TotalSeconds));
                ValidateOutput(p, temp, frames, ffprobe, token);
                token.ThrowIfCancellationRequested();
                // With overwrite off, an existing file at the output path makes the move throw.
                // The IOException handler below wraps that error and leaves the existing file
                // untouched.
                File.Move(temp, p.Request.Output, overwrite: false);
                progress?.Report(new AiUpscaleProgress("complete", frames, clock.Elapsed.TotalSeconds, hdrMessage));
            }
            catch (IOException error)
            {
                // An IOException that follows cancellation, such as a broken pipe from a killed
                // process, is reported as cancellation rather than as a failure. Exceptions of
                // other types pass through unwrapped.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                throw new IOException("KI-Verarbeitung fehlgeschlagen; die Originaldatei bleibt erhalten. " + error.Message, error);
            }
            finally
            {
                // This runs on every exit path, including success; Kill does nothing for a process
                // that has already exited.
                if (decoderStarted) Kill(decoder);
                if (encoderStarted) Kill(encoder);
            }
        }
        finally
        {
            // The temporary file remains only if the move did not happen. The work folder is
            // removed only when it is empty, so anything else left in it stays.
            if (File.Exists(temp)) File.Delete(temp);
            if (Directory.Exists(work) && !Directory.EnumerateFileSystemEntries(work).Any())
                Directory.Delete(work);
        }
    }

    /// <summary>
    /// -ss before -i seeks the input, and -t limits the clip to the plan's duration, while an image
    /// yields a single frame. Passthrough keeps frames without duplicating or dropping any, so the
    /// encoder receives exactly what was decoded. Frames go to stdout as raw gbrp10le.
    /// </summary>
    public static string[] DecodeArguments(AiUpscalePlan p)
    {
        var args = new List<string> { "-hide_banner", "-v", "error", "-nostdin", "-threads", "2", "-filter_threads", "2" };
        if (!p.Image) args.AddRange(["-ss", N(p.Request.Start)]);
        args.AddRange(["-i", p.Request.Source]);
        if (!p.Image) args.AddRange(["-t", N(p.Duration)]);
        else args.AddRange(["-frames:v", "1"]);
        args.AddRange([
            "-map", "0:v:0", "-an", "-sn", "-dn", "-vf", p.DecodeFilter,
            "-fps_mode", "passthrough", "-pix_fmt", "gbrp10le", "-f", "rawvideo", "pipe:1"]);
        return args.ToArray();
    }

    /// <summary>
    /// Input 0 is the raw frame pipe, declared with the requested size, rate and full-range RGB
    /// tags; images use the sRGB transfer. For video, input 1 is the source file again, cut to the
    /// same window and used for audio and subtitles. -n refuses to overwrite an existing file, and
    /// source metadata and chapters are dropped.
    /// </summary>
    public static string[] EncodeArguments(AiUpscalePlan p, string output)
    {
        var args = new List<string> {
            "-hide_banner", "-v", "error", "-nostdin", "-n", "-filter_threads", "2",
            "-f", "rawvideo", "-pixel_format", "gbrp10le",
            "-video_size", $"{p.Request.Width}x{p.Request.Height}", "-framerate", p.Rate,
            "-color_primaries", p.Primaries, "-color_trc", p.Image ? "iec61966-2-1" : p.Transfer,
            "-colorspace", "rgb", "-color_range", "pc", "-i", "pipe:0"
        };
        if (!p.Image)
        {
            // The source input is cut to the same window as the video, whether audio is
            // re-encoded or copied.
            args.AddRange(["-ss", N(p.Request.Start), "-t", N(p.Duration)]);
            args.AddRange(["-i", p.Request.Source]);
        }
        args.AddRange(["-map", "0:v:0"]);
        if (!p.Image)
        {
            // The trailing '?' makes these maps optional, so a source without audio or subtitles
            // does not fail.
            args.AddRange(["-map", "1:a?", "-map", "1:s?"]);
            if (p.Request.CopyAudio) args.AddRange(["-c:a", "copy", "-c:s", "copy"]);
            else args.AddRange(["-c:a", "aac", "-b:a", "256k", "-c:s", "mov_text"]);
        }
        args.AddRange(["-map_metadata", "-1", "-map_chapters", "-1", "-vf", p.EncodeFilter]);
        // -update 1 writes one image file rather than a numbered sequence; rgb48le keeps 16 bits
        // per channel in the PNG.
        if (p.Image) args.AddRange([
            "-frames:v", "1", "-c:v", "png", "-pix_fmt", "rgb48le", "-update", "1"]);
        else
        {
            // The selected effort controls the NVENC latency/quality trade-off.
            var preset = p.Request.OutputSpeed switch
            {
                EncodingSpeed.Fast => "p3",
                EncodingSpeed.Thorough => "p7",
                _ => "p5"
            };
            // vbr with -cq and -b:v 0 targets the given quality level without a bitrate limit.
            // p010le feeds the encoder 10-bit 4:2:0 frames.
            args.AddRange([
                "-c:v", ExportEncoding.Name(p.Request.OutputEncoder), "-preset", preset,
                "-tune", "hq", "-rc", "vbr", "-cq", p.Request.OutputQuality.ToString(CultureInfo.InvariantCulture),
                "-b:v", "0", "-pix_fmt", "p010le"
            ]);
            // The hvc1 tag marks HEVC in MP4 with the sample entry some players require.
            if (p.Request.OutputEncoder == VideoEncoder.H265Nvidia)
                args.AddRange(["-tag:v", "hvc1"]);
            args.AddRange(["-color_primaries", p.Primaries, "-color_trc", p.Transfer,
                "-colorspace", p.Matrix, "-color_range", "tv"]);
            if (!p.Hdr) args.AddRange(["-movflags", "+faststart"]);
        }
        args.Add(output);
        return args.ToArray();
    }

    /// <summary>
    /// Images are checked only for size and for audio presence. Video must also match the chosen
    /// codec, the plan's color tags, the bit depth and limited range. It must then have exactly as
    /// many frames as were processed and a duration matching both the frame count and the selected
    /// window.
    /// </summary>
    internal static void ValidateOutput(AiUpscalePlan p, string path, long frames, string ffprobe,
        CancellationToken token, int bitDepth = 10)
    {
        var actual = new MediaInspector(ffprobe).InspectAsync(path, token).GetAwaiter().GetResult();
        if (!p.Image && actual.VideoCodec != (p.Request.OutputEncoder == VideoEncoder.Av1Nvidia ? "av1" : "hevc"))
            throw new IOException("Der Ausgabecodec entspricht nicht der Auswahl.");
        // The dimensions, and for video the color tags, named by ffprobe must be exactly the requested output.
        bool picture = actual.Width == p.Request.Width && actual.Height == p.Request.Height
            && (p.Image || (actual.Color?.Transfer == p.Transfer && actual.Color!.Primaries == p.Primaries
                && actual.Color.Matrix == p.Matrix && actual.Color.BitDepth == bitDepth
                && actual.Color.Range == "tv"));
        if (!picture) throw new IOException("Die Ausgabe hat die Bild-/Farbraumprüfung nicht bestanden.");
        // This fails whenever the probed source had audio and the output has none.
        if (p.Media.AudioCodec != null && actual.AudioCodec == null) throw new IOException("Die Audiospur fehlt in der KI-Ausgabe.");
        if (p.Image) return;
        using var probe = NewProcess(ffprobe,
            ["-v", "error", "-select_streams", "v:0", "-show_entries",
             "stream=nb_frames,duration", "-of", "json", path]);
        probe.Start();
        probe.StandardInput.Close();
        var log = TailAsync(probe.StandardError);
        var json = probe.StandardOutput.ReadToEndAsync(token);
        probe.WaitForExitAsync(token).GetAwaiter().GetResult();
        log.GetAwaiter().GetResult();
        using var document = JsonDocument.Parse(json.GetAwaiter().GetResult());
        var stream = document.RootElement.GetProperty("streams")[0];
        // A missing or unparseable nb_frames counts as a mismatch, just like a wrong count.
        if (probe.ExitCode != 0 || !stream.TryGetProperty("nb_frames", out var actualFrames)
            || !long.TryParse(actualFrames.GetString(), out var exact) || exact != frames)
            throw new IOException("Die Bildanzahl der Ausgabe stimmt nicht mit der KI-Verarbeitung überein.");
        var rate = Rate(p.Rate);
        var duration = double.Parse(stream.GetProperty("duration").GetString()!, CultureInfo.InvariantCulture);
        // At 30000/1001 with 300 frames, the expected duration is about 10.01 s. The tolerance is
        // about 0.043 s against that value and about 0.133 s against the plan's duration.
        if (Math.Abs(duration - frames / rate) > 1 / rate + 0.01 || Math.Abs(duration - p.Duration) > 1 / rate + 0.1)
            throw new IOException("Die Ausgabedauer weicht vom gewählten Ausschnitt ab.");
    }

    // ffprobe reports NTSC rates such as 30000/1001; a rational rate is parsed as its exact quotient.
    public static double Rate(string value)
    {
        var divided = value.Split('/');
        return divided.Length == 2
            ? double.Parse(divided[0], CultureInfo.InvariantCulture) / double.Parse(divided[1], CultureInfo.InvariantCulture)
            : double.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats with up to eight decimals, no grouping and an invariant dot; for example 12.5
    /// becomes "12.5" and 3 becomes "3".
    /// </summary>
    private static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    // One launch policy for every native pipeline: arguments travel as a list, never as a launch string.
    internal static Process NewProcess(string file, IEnumerable<string> args)
    {
        // All three standard streams are redirected, so every caller must close stdin and drain
        // stdout and stderr.
        var process = new Process { StartInfo = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        } };
        foreach (var argument in args) process.StartInfo.ArgumentList.Add(argument);
        return process;
    }

    /// <summary>
    /// Kill(true) ends the whole process tree and then waits up to five seconds. The errors raised
    /// for a process that never started, has already exited or cannot be signalled are ignored.
    /// </summary>
    internal static void Kill(Process process)
    {
        try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// Reads until end of stream, which also keeps the child's pipe drained, and keeps only the
    /// last 16,384 characters. At 20,000 buffered characters, the first 3,616 are removed.
    /// </summary>
    internal static async Task<string> TailAsync(StreamReader reader)
    {
        var result = new StringBuilder();
        var buffer = new char[4096];
        int n;
        while ((n = await reader.ReadAsync(buffer)) > 0)
        {
            result.Append(buffer, 0, n);
            if (result.Length > 16 * 1024) result.Remove(0, result.Length - 16 * 1024);
        }
        return result.ToString();
    }

    /// <summary>
    /// args[1] is the path of the JSON request. This entry point never cancels. Any exception
    /// becomes an "error" progress line and exit code 1.
    /// </summary>
    public static int Worker(string[] args)
    {
        try
        {
            // The process boundary is one JSON file, not a launch string.
            var request = JsonSerializer.Deserialize<AiUpscaleRequest>(File.ReadAllText(args[1])) ??
                throw new InvalidDataException("Missing job.");
            var progress = new InlineProgress(p => Console.WriteLine(JsonSerializer.Serialize(p)));
            RunAsync(request, MediaTools.Find("ffmpeg")!, MediaTools.Find("ffprobe")!,
                progress, CancellationToken.None).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception error)
        {
            Console.WriteLine(JsonSerializer.Serialize(new AiUpscaleProgress("error", Detail: error.Message)));
            return 1;
        }
    }
    /// <summary>
    /// Reports run synchronously on the calling thread, unlike Progress&lt;T&gt;, which posts them
    /// elsewhere, so JSON lines appear in order before the process exits.
    /// </summary>
    private sealed class InlineProgress(Action<AiUpscaleProgress> report) : IProgress<AiUpscaleProgress>
    {
        public void Report(AiUpscaleProgress value) => report(value);
    }
}
