using System.Globalization;

namespace DalraTra.Core;

internal static class ExportFrameVerification
{
    /// <summary>
    /// Throws unless the first video stream of the file holds exactly the expected number of frames,
    /// as the MP4 sample table records them (nb_frames), so a short part is never joined or
    /// delivered. Without a given ffprobe the bundled one is used.
    /// </summary>
    internal static async Task CheckAsync(string? ffprobe, string file, long expectedFrames, CancellationToken token)
    {
        using var probe = AiUpscaleJob.NewProcess(ffprobe ?? MediaTools.Find("ffprobe"),
            ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=nb_frames", "-of", "csv=p=0", file]);
        probe.Start();
        probe.StandardInput.Close();
        using var abort = token.Register(() => AiUpscaleJob.Kill(probe));
        var errors = AiUpscaleJob.TailAsync(probe.StandardError);
        var output = AiUpscaleJob.TailAsync(probe.StandardOutput);
        await probe.WaitForExitAsync(token).ConfigureAwait(false);
        var text = (await output.ConfigureAwait(false)).Trim();
        var diagnostic = await errors.ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (probe.ExitCode != 0 || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var frames))
            throw new IOException("Die Bildanzahl des Exports konnte nicht geprüft werden: " + file + "\n" + diagnostic);
        if (frames != expectedFrames)
            throw new IOException($"Der Export enthält {frames} statt {expectedFrames} Bilder: {file}");
    }
}
