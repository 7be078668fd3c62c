using DalraTra.Core;

namespace DalraTra.Core.Tests;

public class CapturePreviewTests
{
    /// <summary>
    /// The recorder's MPEG-TS leg is offered in pieces, as CaptureSession reads it from the pipe,
    /// and comes out as JPEG preview frames. Asked for NVIDIA, the CUDA decoder fails here (no
    /// NVIDIA GPU) and the same packets continue on the CPU decoder, as the code intends.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PreviewStreamTurnsRecorderPacketsIntoJpegFramesAndFallsBackWithoutNvidia(bool nvidia)
    {
        ExportMedia.Bundle();
        var folder = ExportMedia.Folder();
        try
        {
            var stream = await File.ReadAllBytesAsync(ExportMedia.Make(Path.Combine(folder, "leg.ts"), "testsrc2=size=320x180:rate=30:duration=4",
                "-c:v", "libx264", "-preset", "ultrafast", "-g", "15", "-pix_fmt", "yuv420p", "-f", "mpegts", "-mpegts_flags", "+resend_headers"));
            var options = new CaptureOptions(null, null, null, folder, Screen: new ScreenCaptureOptions(@"\\.\DISPLAY1", 0, 0, 320, 180),
                Nvidia: nvidia, LivePreview: true, SharedPreview: true);
            await using var preview = new CapturePreviewStream(options);

            for (var offset = 0; preview.Frame is null && offset < stream.Length * 10; offset += 8192)
            {
                var at = offset % stream.Length;
                preview.Offer(stream.AsSpan(at, Math.Min(8192, stream.Length - at)));
                await Task.Delay(15);
            }

            var frame = preview.Frame;
            Assert.NotNull(frame);
            Assert.Equal([0xFF, 0xD8], frame[..2]);
            Assert.Equal([0xFF, 0xD9], frame[^2..]);
            Assert.False(preview.UsesGpu);
            if (nvidia) Assert.StartsWith("GPU-Vorschau fehlgeschlagen", preview.FallbackReason);
            else Assert.Null(preview.FallbackReason);
            preview.Enabled = false;
            Assert.Null(preview.Frame);
        }
        finally { Directory.Delete(folder, true); }
    }
}
