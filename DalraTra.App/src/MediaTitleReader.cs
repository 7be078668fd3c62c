using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DalraTra.Core;
using Windows.Media.Control;

namespace DalraTra.App;

/// <summary>
/// Reads what a media-title source records: the media session of the chosen application through
/// the Windows media controls, or the chosen window's caption when no unambiguous session exists.
/// </summary>
internal sealed class MediaTitleReader
{
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int count);

    /// <summary>Browsers play media of every tab, so their session counts only when it matches the chosen window's caption.</summary>
    private static readonly string[] Browsers = ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi"];

    // The session manager is requested once per reader and reused by every later read.
    private Task<GlobalSystemMediaTransportControlsSessionManager>? manager;

    internal async Task<MediaTitleValue> ReadAsync(CaptureInput input, CancellationToken token)
    {
        string caption = Caption(input);
        string? application = input.SelectedApplicationPath;
        if (!string.IsNullOrEmpty(application))
        {
            manager ??= GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask();
            var sessions = (await manager.WaitAsync(token)).GetSessions();
            string name = Path.GetFileNameWithoutExtension(application);
            bool browser = Browsers.Contains(name, StringComparer.OrdinalIgnoreCase);
            var found = new List<(string Title, string Artist)>();
            foreach (var session in sessions)
            {
                // Desktop applications report their executable name as the model id, packaged ones
                // a package name that contains it.
                if (!session.SourceAppUserModelId.Contains(name, StringComparison.OrdinalIgnoreCase)) continue;
                var properties = await session.TryGetMediaPropertiesAsync().AsTask(token);
                if (string.IsNullOrWhiteSpace(properties?.Title)) continue;
                if (browser && !caption.Contains(properties.Title.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                found.Add((properties.Title.Trim(), properties.Artist?.Trim() ?? ""));
            }
            // Only one distinct title is unambiguous; several sessions of the same application
            // playing different media fall back to the caption.
            if (found.Distinct().Count() == 1)
            {
                var (title, artist) = found[0];
                return new(input.IncludeTitleArtist && artist.Length > 0 ? artist + " – " + title : title, true);
            }
        }
        return new(caption, false);
    }

    /// <summary>
    /// The caption of the tracked window, or of the approved window that replaced it when it was
    /// closed; empty when none is open.
    /// </summary>
    private static string Caption(CaptureInput input)
    {
        nint window = (nint)(input.Screen?.WindowHandle ?? 0);
        if (window == 0 || !IsWindow(window)) return CaptureDesktop.ResolveWindow(input)?.Title ?? "";
        var text = new StringBuilder(512);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }
}
