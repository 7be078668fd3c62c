using System.Text.Json;
using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class AiUpscaleJobTests : IDisposable
{
    private readonly string folder = ExportMedia.Folder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// An image runs through the job's own decoder and encoder; only the NVIDIA effect between
    /// them is replaced by doubling each pixel. The result is a 16-bit PNG at the target size with
    /// the source's brightness, and passes the job's output check.
    /// </summary>
    [Fact]
    public async Task ImageIsDecodedAndEncodedAroundTheNativeEffect()
    {
        var source = ExportMedia.Make(Path.Combine(folder, "bild.png"), "testsrc=s=64x48", "-frames:v", "1");
        var output = Path.Combine(folder, "bild-4k.png");
        var plan = AiUpscalePlan.Create(new AiUpscaleRequest(source, output, folder, 128, 96),
            await new MediaInspector("ffprobe").InspectAsync(source));

        Assert.Equal(1, Upscale(plan, AiUpscaleJob.EncodeArguments(plan, output)));
        AiUpscaleJob.ValidateOutput(plan, output, 1, "ffprobe", default);
        var image = Assert.Single(ExportMedia.Probe(output).GetProperty("streams").EnumerateArray());
        Assert.Equal(("png", "rgb48be", 128, 96), (image.GetProperty("codec_name").GetString(), image.GetProperty("pix_fmt").GetString(),
            image.GetProperty("width").GetInt32(), image.GetProperty("height").GetInt32()));
        Assert.Equal(ExportMedia.Luma(source, 0, "64:48:0:0"), ExportMedia.Luma(output, 0, "128:96:0:0"), 1.0);
    }

    /// <summary>
    /// A video clip with sound takes the same way. The job encodes with NVENC, which needs an
    /// NVIDIA GPU; here libx265 takes its place in the encoder arguments, and everything else (the
    /// 10-bit filter, the colour tags and the audio) stays as the job builds it.
    /// </summary>
    [Fact]
    public async Task VideoIsDecodedAndEncodedAroundTheNativeEffectWithX265InPlaceOfNvenc()
    {
        var source = ExportMedia.Make(Path.Combine(folder, "clip.mp4"), "testsrc=s=160x120:r=30:d=1",
            "-f", "lavfi", "-i", "sine=d=1", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac");
        var output = Path.Combine(folder, "clip-4k.mp4");
        var plan = AiUpscalePlan.Create(new AiUpscaleRequest(source, output, folder, 320, 240),
            await new MediaInspector("ffprobe").InspectAsync(source));
        string[] encode = AiUpscaleJob.EncodeArguments(plan, output);
        var nvenc = Array.IndexOf(encode, "-c:v");
        encode = [.. encode[..nvenc], "-c:v", "libx265", "-preset", "ultrafast", "-x265-params", "log-level=error", .. encode[Array.IndexOf(encode, "-pix_fmt")..]];

        Assert.Equal(30, Upscale(plan, encode));
        AiUpscaleJob.ValidateOutput(plan, output, 30, "ffprobe", default);
        var probe = ExportMedia.Probe(output);
        var video = ExportMedia.Stream(probe, "video");
        Assert.Equal(("hevc", 320, 240, "bt709"), (video.GetProperty("codec_name").GetString(), video.GetProperty("width").GetInt32(),
            video.GetProperty("height").GetInt32(), video.GetProperty("color_primaries").GetString()));
        Assert.Equal("aac", ExportMedia.Stream(probe, "audio").GetProperty("codec_name").GetString());
        Assert.Equal(1, ExportMedia.Duration(probe), 1);
    }

    /// <summary>
    /// The worker the window starts with --ai-upscale-worker reads its job file and writes JSON
    /// lines; off Windows x64 the native effect refuses to load, which ends the job with an error
    /// line and exit code 1, and leaves no work folder behind.
    /// </summary>
    [Fact]
    public async Task WorkerReportsJsonLinesAndFailsWithoutWindowsX64()
    {
        ExportMedia.Bundle();
        var source = ExportMedia.Make(Path.Combine(folder, "clip.mp4"), "testsrc=s=160x120:r=30:d=1", "-pix_fmt", "yuv420p");
        var job = Path.Combine(folder, "job.json");
        await File.WriteAllTextAsync(job, JsonSerializer.Serialize(new AiUpscaleRequest(source, Path.Combine(folder, "out.mp4"), folder, 320, 240,
            RunId: Guid.NewGuid())));
        var console = Console.Out;
        var lines = new StringWriter();
        Console.SetOut(lines);
        int exit;
        try { exit = AiUpscaleJob.Worker(["--ai-upscale-worker", job]); }
        finally { Console.SetOut(console); }

        var reports = lines.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonSerializer.Deserialize<AiUpscaleProgress>(l)!).ToArray();
        Assert.Equal(1, exit);
        Assert.Equal(["loading", "error"], reports.Select(r => r.Stage));
        Assert.Equal("KI-Upscaling benötigt Windows x64.", reports[1].Detail);
        Assert.Empty(Directory.GetDirectories(folder));
    }

    /// <summary>
    /// Pipes the job's decoder into its encoder, doubling each gbrp10le frame (three planes of
    /// 16-bit samples) where the NVIDIA effect would upscale it; returns the frame count.
    /// </summary>
    private static long Upscale(AiUpscalePlan plan, string[] encode)
    {
        using var decoder = AiUpscaleJob.NewProcess("ffmpeg", AiUpscaleJob.DecodeArguments(plan));
        using var encoder = AiUpscaleJob.NewProcess("ffmpeg", encode);
        decoder.Start();
        encoder.Start();
        decoder.StandardInput.Close();
        var logs = Task.WhenAll(decoder.StandardError.ReadToEndAsync(), encoder.StandardError.ReadToEndAsync(), encoder.StandardOutput.ReadToEndAsync());
        int w = plan.Media.Width!.Value, h = plan.Media.Height!.Value;
        var frame = new byte[w * h * 6];
        var target = new byte[frame.Length * 4];
        long frames = 0;
        while (decoder.StandardOutput.BaseStream.ReadAtLeast(frame, frame.Length, false) == frame.Length)
        {
            for (int y = 0; y < 6 * h; y++)
                for (int x = 0; x < 2 * w; x++)
                    Buffer.BlockCopy(frame, (y / 2 * w + x / 2) * 2, target, (y * 2 * w + x) * 2, 2);
            encoder.StandardInput.BaseStream.Write(target);
            frames++;
        }
        encoder.StandardInput.Close();
        decoder.WaitForExit();
        encoder.WaitForExit();
        Assert.True(decoder.ExitCode == 0 && encoder.ExitCode == 0, string.Join("\n", logs.Result));
        return frames;
    }
}
