/*
 * Turns a 4K AI-upscale export request into a pair of option sets: the final options the user
 * asked for and lighter render options for the intermediate file. CompositionResolution picks the
 * smallest render height, in steps of 18 between 540 and 2160, that still covers every visual
 * source at 4K scale. Create checks the request and builds the record. CompleteAsync then turns
 * the rendered intermediate into the final file. It hands the work to the external worker when the
 * render was smaller than 4K. Otherwise it validates the file, adds HDR metadata if needed, and
 * moves it into place.
 */
namespace DalraTra.Core;

public sealed record AiProjectExport(VideoExportOptions FinalOptions, VideoExportOptions RenderOptions,
    VideoFrameSize Target) {
    public bool RequiresUpscale => RenderOptions.Resolution < FinalOptions.Resolution;
    public long ExpectedFrames { get; init; }

    /// <summary>
    /// Each source's pixel size is scaled against the 4K frame, and the largest result is rounded
    /// up to a multiple of 18. For example, with a 3840x2160 target, a 1000x562 source gives
    /// max(562.5, 562) = 562.5, which rounds up to 576. A 1920x1080 source gives exactly 1080.
    /// </summary>
    public static int CompositionResolution(ProjectTimeline timeline, VideoAspectRatio ratio) {
        var target = VideoExport.FrameSize(timeline, ratio, 2160);
        var sources = timeline.Tracks.Where(t => t.Kind == TrackKind.Video).SelectMany(t => t.Clips)
            .Where(c => c is { AudioOnly: false, Duration: > 0, Source.Kind: MediaKind.Video or MediaKind.Image })
            .Select(c => c.Source).ToArray();
        // With no visual clips, or any source without a known positive width and height, nothing
        // can be sized safely, so full 2160 is used.
        if (sources.Length == 0 || sources.Any(s => s.Width is not > 0 || s.Height is not > 0)) return 2160;
        var exactRequired = sources.Max(s => Math.Max(s.Width!.Value * 2160d / target.Width,
            s.Height!.Value * 2160d / target.Height));
        double required = Math.Ceiling(exactRequired / 18) * 18;
        return (int)Math.Clamp(required, 540, 2160);
    }

    public static AiProjectExport Create(ProjectTimeline timeline, VideoExportOptions options) {
        // Only 2160 output with AiUpscale set, the H265Nvidia or Av1Nvidia encoder, and finite
        // AiStrength in 0..1 qualifies, and not when the canvas format is selected. At a 10-bit
        // HDR depth, AiQuality must also be in 1–3 or 16–18.
        var premium = options is { AiUpscale: true, Resolution: 2160 }
            && !SpotifyCanvas.Selected(timeline, options)
            && options.Encoder is VideoEncoder.H265Nvidia or VideoEncoder.Av1Nvidia
            && (options.HdrBitDepth != 10 || options.AiQuality is >= 1 and <= 3 or >= 16 and <= 18)
            && float.IsFinite(options.AiStrength) && options.AiStrength is >= 0 and <= 1;
        if (!premium) throw new InvalidOperationException(
            "KI-Projektexport: Ziel 4K, NVIDIA HEVC/AV1, 10 Bit; nicht für Spotify Canvas.");
        int composition = CompositionResolution(timeline, options.AspectRatio);
        // A smaller composition is rendered fast with H265Nvidia at quality 1, because it is only
        // an intermediate input to the upscaler.
        var render = composition == 2160
            ? options with { AiUpscale = false }
            : options with {
                AiUpscale = false,
                Resolution = composition,
                Encoder = VideoEncoder.H265Nvidia,
                Quality = 1,
                Speed = EncodingSpeed.Fast
            };
        // Set on both branches, so HDR exports measure light after encoding whether or not an
        // upscale follows.
        render = render with { MeasureHdrLightAfterEncoding = options.ColorMode == ExportColorMode.Hdr };
        return new(options, render, VideoExport.FrameSize(timeline, options.AspectRatio, 2160)) {
            ExpectedFrames = ExportPartition.At(timeline.End, options.FramesPerSecond)
        };
    }

    /// <summary>
    /// The target is always the 4K Target size, and the AI and encoder settings come from
    /// FinalOptions, not from the reduced RenderOptions.
    /// </summary>
    public AiUpscaleRequest Request(string intermediate, string final, string runtime) => new(
        intermediate, final, runtime, Target.Width, Target.Height, 0d, null, FinalOptions.AiQuality,
        FinalOptions.AiStrength, null, false, 203d, FinalOptions.Encoder, FinalOptions.Quality,
        FinalOptions.Speed, true);

    public Task CompleteAsync(string app, string intermediate, string final, string runtime,
        IProgress<AiUpscaleProgress>? progress, CancellationToken token)
        => RequiresUpscale
            ? AiUpscaleClient.RunAsync(app, Request(intermediate, final, runtime), progress, token)
            : Task.Run(() => CompleteNative(intermediate, final, progress, token), token);

    private void CompleteNative(string intermediate, string final, IProgress<AiUpscaleProgress>? progress,
        CancellationToken token) {
        var ffprobe = MediaTools.Find("ffprobe");
        var probe = new MediaInspector(ffprobe, null);
        var inspected = probe.InspectAsync(intermediate, token).GetAwaiter().GetResult();

        // An empty runtime is passed because the plan here is only used to validate the
        // intermediate, with 10 bits for HDR and 8 otherwise.
        var sourcePlan = AiUpscalePlan.Create(Request(intermediate, final, ""), inspected);
        AiUpscaleJob.ValidateOutput(sourcePlan, intermediate, ExpectedFrames, ffprobe, token,
            FinalOptions.ColorMode == ExportColorMode.Hdr ? 10 : 8);
        string? status = null;
        string? remuxed = null;
        try {
            if (FinalOptions.ColorMode == ExportColorMode.Hdr) {
                var ffmpeg = MediaTools.Find("ffmpeg");
                var source = AiHdrMetadata.Read(intermediate, ffprobe, 0, token);
                var measured = AiHdrMetadata.Measure(intermediate, ffmpeg, Target.Width, Target.Height,
                    ExpectedFrames, progress, token);
                var metadata = new HdrStaticMetadata(source.Mastering, measured);
                if (progress != null) progress.Report(new("hdr-metadata", ExpectedFrames, 0, null));
                // The copy is a hidden, uniquely named file in the final file's directory, so the
                // later move stays on the same volume.
                remuxed = Path.Combine(Path.GetDirectoryName(final)!, ".albenia-hdr-" +
                    Guid.NewGuid().ToString("N") + ".mp4");
                using (var process = AiUpscaleJob.NewProcess(ffmpeg, [
                    "-v", "error", "-nostdin", "-n", "-copyts", "-i", intermediate, "-map", "0",
                    "-c", "copy", "-avoid_negative_ts", "disabled", "-movflags", "0", remuxed])) {
                    process.Start();
                    process.StandardInput.Close();
                    // Cancellation kills ffmpeg. The WaitForExitAsync below then throws instead of
                    // waiting.
                    using var abort = token.Register(() => AiUpscaleJob.Kill(process));
                    var errorTask = AiUpscaleJob.TailAsync(process.StandardError);
                    var output = AiUpscaleJob.TailAsync(process.StandardOutput);
                    process.WaitForExitAsync(token).GetAwaiter().GetResult();
                    output.GetAwaiter().GetResult();
                    // On a non-zero exit, ffmpeg's stderr text becomes the exception message.
                    if (process.ExitCode != 0) throw new IOException(errorTask.GetAwaiter().GetResult());
                }
                AiHdrMp4.Write(remuxed, metadata, token);
                // The written metadata is read back and must equal the measured values exactly,
                // and then the remuxed file is validated again as 10-bit.
                if (AiHdrMetadata.Read(remuxed, ffprobe, 0, token) != metadata)
                    throw new IOException("Die HDR-Metadaten stimmen nicht mit der Messung überein.");
                AiUpscaleJob.ValidateOutput(sourcePlan, remuxed, ExpectedFrames, ffprobe, token, 10);
                status = $"MaxCLL: {measured.Maximum} nits · MaxFALL: {measured.Average} nits " +
                    "(Ausgabe gemessen / measured output).";
            }
            token.ThrowIfCancellationRequested();
            // File.Move is called with overwrite false, so an existing final file causes an
            // exception rather than being replaced. The HDR copy is moved when there is one, and
            // the intermediate otherwise.
            File.Move(remuxed ?? intermediate, final, false);
            progress?.Report(new("complete", ExpectedFrames, 0, status));
        } finally {
            // Deletes the remuxed copy if it is still present after a failure or cancellation;
            // after a successful move it no longer exists.
            if (remuxed != null && File.Exists(remuxed)) File.Delete(remuxed);
        }
    }
}
