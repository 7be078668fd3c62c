/*
 * Runs a device-probe process to list capture devices and a camera's supported modes, then parses
 * the combined text it prints. ListAsync and FormatsAsync each pass their own argument list to
 * Query, which starts the process from CaptureSession.StartInfo, collects both output streams and
 * enforces a 15-second limit. ParseDevices and ParseFormats are pure text parsers, so they can be
 * fed captured output directly.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

public static class CaptureDevices
{
    public static async Task<IReadOnlyList<CaptureDevice>> ListAsync(CancellationToken token = default) =>
        ParseDevices(await Query(["-list_devices", "true", "-f", "dshow", "-i", "dummy"], token));

    // Ask the DShow device probe for the camera's options and read back pixel format or codec, size and fps.
    internal static string[] FormatArguments(string camera)
    {
        // Rejects blank names, names over 2048 characters and any containing CR, LF or a colon
        // before the name is placed into the "video=" input argument.
        if (string.IsNullOrWhiteSpace(camera) || camera.Length > 2048 || camera.IndexOfAny(['\r', '\n', ':']) >= 0)
            throw new InvalidDataException("Invalid camera.");
        return ["-list_options", "true", "-f", "dshow", "-i", "video=" + camera];
    }

    public static async Task<IReadOnlyList<CaptureFormat>> FormatsAsync(string camera, CancellationToken token = default) =>
        ParseFormats(await Query(FormatArguments(camera), token));

    public static IReadOnlyList<CaptureDevice> ParseDevices(string text)
    {
        List<CaptureDevice> devices = [];
        var current = -1;
        // Parsing is stateful: current holds the index of the last audio or video device, so a
        // following "Alternative name" line attaches to that device.
        foreach (var line in text.Split('\n'))
        {
            var match = Regex.Match(line, "\"(?<name>[^\"]+)\" \\((?<type>[^)]+)\\)\\s*$");
            if (match.Success)
            {
                current = -1;
                // Entries of any other type reset current, so their alternative names are dropped.
                if (match.Groups["type"].Value is "video" or "audio")
                {
                    current = devices.Count;
                    // Address starts as the display name and is replaced only if an alternative
                    // name follows.
                    devices.Add(new CaptureDevice(match.Groups["name"].Value, match.Groups["name"].Value, match.Groups["type"].Value == "video"));
                }
                continue;
            }
            var alternative = Regex.Match(line, "Alternative name \"(?<name>[^\"]+)\"");
            if (alternative is null || !alternative.Success || current < 0) continue;
            // For "Cam" (video) followed by Alternative name "x", the device keeps Name Cam and
            // gets Address x; resetting current means only the first alternative counts.
            devices[current] = devices[current] with { Address = alternative.Groups["name"].Value };
            current = -1;
        }
        return devices;
    }

    public static IReadOnlyList<CaptureFormat> ParseFormats(string text)
    {
        List<CaptureFormat> formats = [];
        foreach (var line in text.Split('\n'))
        {
            var kind = Regex.Match(line, "(?<kind>pixel_format|vcodec)=(?<value>\\w+)");
            if (!kind.Success) continue;
            // One line can hold several size/fps pairs (for example min and max), and each becomes
            // its own format with the line's pixel_format or vcodec.
            foreach (Match match in Regex.Matches(line, "s=(?<w>\\d+)x(?<h>\\d+)\\s+fps=(?<fps>[\\d.]+)"))
            {
                if (!double.TryParse(match.Groups["fps"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fps)) continue;
                formats.Add(new CaptureFormat(int.Parse(match.Groups["w"].Value), int.Parse(match.Groups["h"].Value), fps,
                    kind.Groups["kind"].Value == "pixel_format" ? kind.Groups["value"].Value : null,
                    kind.Groups["kind"].Value == "vcodec" ? kind.Groups["value"].Value : null));
            }
        }
        // Keeps rates from 1 to 240 fps and removes duplicates using CaptureFormat's equality. It
        // sorts by pixel count, computed as long so that large sizes cannot overflow int, and then
        // by fps.
        return formats.Where(f => f.Fps is >= 1 and <= 240).Distinct().OrderBy(f => (long)f.Width * f.Height).ThenBy(f => f.Fps).ToArray();
    }

    private static async Task<string> Query(string[] args, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The caller's token and a 15-second timeout both cancel the wait.
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        using var process = new Process { StartInfo = CaptureSession.StartInfo() };
        foreach (var argument in new[] { "-hide_banner", }.Concat(args)) process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        process.StandardInput.Close();
        // Both streams are read at once before waiting, so a full pipe buffer cannot stall the
        // process.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        try { await process.WaitForExitAsync(limit.Token); return await errors + await output; }
        finally
        {
            // Runs on timeout or cancellation: it kills the whole process tree and waits with no
            // token, so the process has exited before it is disposed.
            if (!process.HasExited) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(default); }
        }
    }
}
