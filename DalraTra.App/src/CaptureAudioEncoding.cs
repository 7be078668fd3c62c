using System.Diagnostics;
using System.Globalization;
using System.IO;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Turns the lossless WAV an audio source records into the format chosen for it once its segment
/// has ended. Until the converted file is complete the recording stays untouched.
/// </summary>
internal static class CaptureAudioEncoding
{
    /// <summary>
    /// Returns the file that now holds the audio: the recording itself for the device format, or
    /// the converted file, after which the recording is deleted (the storage buffer then forgets
    /// it). A failed conversion removes its partial output and throws, keeping the recording.
    /// </summary>
    internal static async Task<string> ConvertAsync(string path, CaptureAudioSettings? settings)
    {
        var (codec, extension) = settings?.Format switch
        {
            CaptureAudioFormat.Wave16 => ("pcm_s16le", ".pcm16.wav"),
            CaptureAudioFormat.Wave24 => ("pcm_s24le", ".pcm24.wav"),
            CaptureAudioFormat.Flac => ("flac", ".flac"),
            CaptureAudioFormat.Aac => ("aac", ".m4a"),
            // The device format is what was recorded, so there is nothing to convert.
            _ => ((string?)null, "")
        };
        if (codec is null || !File.Exists(path)) return path;
        string target = Path.ChangeExtension(path, extension);
        var start = new ProcessStartInfo(MediaTools.Find("ffmpeg"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
        };
        // -n refuses to overwrite, so an existing file of the same name is never replaced.
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-n", "-i", path, "-map", "0:a:0", "-vn",
                     "-c:a", codec, "-ar", settings!.SampleRate.ToString(CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(argument);
        if (codec == "aac") { start.ArgumentList.Add("-b:a"); start.ArgumentList.Add(settings.Kilobits.ToString(CultureInfo.InvariantCulture) + "k"); }
        // Long recordings pass the 4 GiB RIFF limit, as the recording itself (RF64) does.
        if (extension.EndsWith(".wav", StringComparison.Ordinal)) { start.ArgumentList.Add("-rf64"); start.ArgumentList.Add("auto"); }
        start.ArgumentList.Add(target);
        using var ffmpeg = Process.Start(start) ?? throw new IOException(UiStrings.T("Audiokonvertierung konnte nicht starten.", "Audio conversion could not start."));
        string errors = await ffmpeg.StandardError.ReadToEndAsync();
        await ffmpeg.WaitForExitAsync();
        if (ffmpeg.ExitCode != 0)
        {
            if (File.Exists(target)) File.Delete(target);
            throw new IOException(UiStrings.T("Audiokonvertierung fehlgeschlagen; die verlustfreie Aufnahme bleibt erhalten. ", "Audio conversion failed; the lossless recording is kept. ") + errors.Trim());
        }
        File.Delete(path);
        return target;
    }
}
