/*
 * Chooses how a preview proxy video is produced and builds the encoder arguments for each choice.
 * The GPU encoder probe runs once and is shared. RenderAsync tries the full GPU pipeline when the
 * source qualifies, then GPU encoding alone, then the CPU encoder. Each attempt is reported as a
 * PreviewPreparationBackend so the UI can show the mode and the reason for any fallback.
 */
using System.ComponentModel;
using System.IO;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed record PreviewPreparationBackend(PreviewVideoMode Mode, string? Reason = null)
{
    /// <summary>
    /// A non-blank Reason is appended on its own line; modes not listed here, including Cpu, get
    /// the generic CPU-fallback label.
    /// </summary>
    internal string Text => (Mode switch
    {
        PreviewVideoMode.NvidiaPipeline => UiStrings.T(
            "GPU · NVIDIA: Decodieren, Verkleinern und Videocodieren",
            "GPU · NVIDIA: decoding, scaling and video encoding"),
        PreviewVideoMode.NvidiaEncoding => UiStrings.T(
            "GPU · NVIDIA-Videocodierung; Decodierung und Farbaufbereitung auf der CPU",
            "GPU · NVIDIA video encoding; decoding and colour preparation on the CPU"),
        PreviewVideoMode.Cached => UiStrings.T(
            "Vorhandene Vorschau wird wiederverwendet",
            "Reusing existing preview"),
        PreviewVideoMode.Audio => UiStrings.T(
            "Audiovorschau · CPU",
            "Audio preview · CPU"),
        PreviewVideoMode.NvidiaDecoding => UiStrings.T(
            "GPU-Vorschau · NVIDIA-Decodierung und Skalierung; Farbaufbereitung und Bildübergabe auf der CPU",
            "GPU preview · NVIDIA decoding and scaling; colour conversion and frame transfer on the CPU"),
        PreviewVideoMode.CpuDecoding => UiStrings.T(
            "CPU-Vorschau wird verwendet · NVIDIA-Decodierung für mindestens eine Quelle nicht verfügbar",
            "CPU preview in use · NVIDIA decoding unavailable for at least one source"),
        _ => UiStrings.T(
            "CPU-Vorschauaufbereitung · GPU-Rückfall",
            "CPU preview preparation · GPU fallback")
    }) + (string.IsNullOrWhiteSpace(Reason) ? "" : "\n" + Reason);

    /// <summary>
    /// Green marks GPU modes and salmon marks CPU modes; other modes, such as Cached and Audio, get
    /// steel blue.
    /// </summary>
    internal System.Windows.Media.Brush Color => Mode is PreviewVideoMode.NvidiaPipeline or PreviewVideoMode.NvidiaEncoding
        or PreviewVideoMode.NvidiaDecoding
        ? System.Windows.Media.Brushes.LightGreen
        : Mode is PreviewVideoMode.Cpu or PreviewVideoMode.CpuDecoding ? System.Windows.Media.Brushes.Salmon
            : System.Windows.Media.Brushes.LightSteelBlue;
}

/// <summary>
/// Input carries options that must precede the source, such as hardware-decoding flags; Output
/// carries the mapping, filter and codec options.
/// </summary>
internal sealed record PreviewVideoPlan(PreviewVideoMode Mode, string[] Input, string[] Output);

internal static class PreviewVideoEncoding
{
    /// <summary>
    /// Lazy starts the probe on first use and runs it only once, so later callers share the same
    /// task.
    /// </summary>
    private static readonly Lazy<Task<EncoderAvailability>> hardware = new(
        () => Task.Run(() => ExportEncoding.ProbeAsync(
            MediaTools.Find("ffmpeg", null), VideoEncoder.H264Nvidia,
            CancellationToken.None, false, 10)));

    internal static Task<EncoderAvailability> Availability(CancellationToken token)
    {
        // Cancelling the token abandons only this wait, and the shared probe keeps running.
        return hardware.Value.WaitAsync(token);
    }

    /// <summary>
    /// The full-GPU path is offered only for SDR BT.709 limited-range 4:2:0 sources in one of four
    /// codecs and at least 144 pixels each way.
    /// </summary>
    internal static bool CanUsePipeline(MediaAsset source)
    {
        VideoColor? color = source.Color;
        return color is { IsHdr: false, Matrix: "bt709", Range: "tv" or "mpeg" or "limited", PixelFormat: "yuv420p" or "nv12" }
            && source.VideoCodec is "h264" or "hevc" or "av1" or "vp9"
            && source.Width >= 144 && source.Height >= 144;
    }

    internal static PreviewVideoPlan Plan(MediaAsset source, int height, PreviewVideoMode mode)
    {
        if (height is not (540 or 720 or 1080)) throw new ArgumentOutOfRangeException(nameof(height));
        bool useNvidia = mode is PreviewVideoMode.NvidiaPipeline or PreviewVideoMode.NvidiaEncoding;
        string scale = CaptureSession.PreviewScale(height);
        // The pipeline switches to the CUDA scale filter with nv12 output, so no pix_fmt is added
        // later; other modes prepend the SDR colour conversion and scale on the CPU.
        string filter = mode == PreviewVideoMode.NvidiaPipeline
            ? scale.Replace("scale=", "scale_cuda=") + ":format=nv12:interp_algo=bicubic"
            : VideoColorConversion.PrefixForSdr(source) + scale + ":out_color_matrix=bt709:out_range=tv";
        var output = new List<string>
        {
            "-map", "0:v:0", "-vf",
            filter + ",setparams=color_primaries=bt709:color_trc=bt709:colorspace=bt709:range=limited"
        };
        if (useNvidia)
            output.AddRange(["-c:v", "h264_nvenc", "-preset", "p2",
                "-rc", "vbr", "-cq", "24", "-b:v", "0", "-bf", "0"]);
        else output.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "24"]);
        if (mode != PreviewVideoMode.NvidiaPipeline)
            output.AddRange(["-pix_fmt", "yuv420p"]);
        // Keyframes at most 30 frames apart bound the decoding work when seeking, audio is
        // dropped, and faststart puts the index at the start of the file.
        output.AddRange(["-g", "30", "-color_primaries", "bt709", "-color_trc",
            "bt709", "-colorspace", "bt709", "-color_range", "tv", "-an", "-movflags", "+faststart"]);
        return new(mode, mode == PreviewVideoMode.NvidiaPipeline
            ? ["-hwaccel", "cuda", "-hwaccel_output_format", "cuda"] : [], output.ToArray());
    }

    internal static async Task RenderAsync(MediaAsset source, int height, EncoderAvailability available,
        Func<PreviewVideoPlan, Task> render, CancellationToken token,
        Action<PreviewPreparationBackend>? report)
    {
        string? reason = null;
        if (available.Available)
        {
            // The pipeline is tried first only for qualifying sources, and each failed attempt's
            // message becomes the reason shown with the next attempt.
            var modes = CanUsePipeline(source) ? new[] { PreviewVideoMode.NvidiaPipeline, PreviewVideoMode.NvidiaEncoding }
                : [PreviewVideoMode.NvidiaEncoding];
            foreach (PreviewVideoMode mode in modes)
            {
                token.ThrowIfCancellationRequested();
                report?.Invoke(new(mode, reason));
                // Only IOException and Win32Exception lead to a fallback; if cancellation was
                // requested after the failure, it throws instead.
                try { await render(Plan(source, height, mode)); return; }
                catch (Exception exception) when (exception is IOException or Win32Exception)
                {
                    token.ThrowIfCancellationRequested();
                    reason = UiStrings.T(
                        mode == PreviewVideoMode.NvidiaPipeline
                            ? "GPU-Decodierung/Skalierung nicht verfügbar: "
                            : "NVIDIA-Codierung nicht verfügbar: ",
                        mode == PreviewVideoMode.NvidiaPipeline
                            ? "GPU decoding/scaling unavailable: "
                            : "NVIDIA encoding unavailable: ") + Short(exception.Message);
                }
            }
        }
        else reason = UiStrings.T(
            "NVIDIA-Encoderprüfung nicht erfolgreich. ",
            "NVIDIA encoder check did not pass. ") + Short(available.Detail);
        // Reached when the probe failed or every GPU attempt failed; a CPU failure is not caught
        // and propagates to the caller.
        token.ThrowIfCancellationRequested();
        report?.Invoke(new(PreviewVideoMode.Cpu, reason));
        await render(Plan(source, height, PreviewVideoMode.Cpu));
    }

    private static string Short(string value)
    {
        // Flattens line breaks into spaces, then caps the text at 400 characters and adds an
        // ellipsis.
        value = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return value.Length <= 400 ? value : value[..400] + " …";
    }
}
