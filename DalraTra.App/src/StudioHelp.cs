/*
 * Builds language-specific handbook addresses for help sections and opens them with the shell,
 * falling back to an info dialog that shows the address if launching fails. ForTitle turns a
 * window title into a section key, which Open resolves through Url using the current UI language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace DalraTra.App;

/// <summary>
///     Maps the help sections of the app to handbook pages in the UI language.
/// </summary>
internal static class StudioHelp
{
    /// <summary>
    /// Each section key maps to a German and an English page slug; the overview entry's empty slugs
    /// make it point at the functions root itself.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> Sections = new()
    {
        ["overview"] = ("", ""),
        ["timeline"] = ("timeline", "timeline"),
        ["media"] = ("medien", "media"),
        ["properties"] = ("eigenschaften", "properties"),
        ["animations"] = ("animationen", "animations"),
        ["capture"] = ("live-capture", "live-capture"),
        ["export"] = ("export", "export"),
        ["shortcuts"] = ("tastaturbefehle", "shortcuts"),
        ["karaoke"] = ("lyrics-karaoke", "lyrics-karaoke"),
        ["video-effects"] = ("videoeffekte", "video-effects"),
        ["audio-effects"] = ("audioeffekte", "audio-effects"),
        ["text"] = ("text", "text"),
        ["graphics"] = ("grafiken", "graphics"),
        ["performance"] = ("performance", "performance"),
        ["project"] = ("projekt-dateien", "project-files"),
        ["history"] = ("historie-backup", "history-backup")
    };

    internal static string Url(string section, bool english)
    {
        //   The HDR section lives on the performance page.
        if (section == "hdr") return Url("performance", english) + "#hdr-display";
        // Unknown section keys fall back to the overview entry instead of failing.
        var part = Sections.GetValueOrDefault(section, Sections["overview"]);
        // TrimEnd followed by appending "/" leaves exactly one trailing slash, so the overview's
        // empty slug yields ".../functions/" rather than ".../functions//"; for example, ("media",
        // english) ends in "/functions/media/".
        return $"https://{(english ? "en" : "de")}.video-studio.example/{(english ? "functions" : "funktionen")}/{(english ? part.En : part.De)}"
            .TrimEnd('/') + "/";
    }

    /// <summary>
    ///     Picks the help section from a window title by keywords. Unknown windows
    ///     stay without help.
    /// </summary>
    internal static string? ForTitle(string title)
    {
        // Lowercasing makes the keyword checks case-insensitive.
        var key = title.ToLowerInvariant();
        // The first matching keyword wins, so a title like "Text Animation" yields "animations",
        // not "text".
        if (key.Contains("animation")) return "animations";
        if (key.Contains("capture") || key.Contains("aufnahmequelle")) return "capture";
        if (key.Contains("export")) return "export";
        if (key.Contains("tastatur") || key.Contains("shortcut")) return "shortcuts";
        if (key.Contains("eigenschaft") || key.Contains("propert")) return "properties";
        if (key.Contains("text")) return "text";
        if (key.Contains("sicher") || key.Contains("back up") || key.Contains("histor")) return "history";
        return null;
    }

    internal static void Open(Window? owner, string section)
    {
        try
        {
            // UseShellExecute lets the shell open the address with its default handler instead of
            // treating it as an executable path.
            var psi = new ProcessStartInfo(Url(section, UiStrings.English)) { UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two launch failures are caught; the dialog appends the address so the
            // user can open it by hand.
            StudioDialog.Info(
                owner,
                "Video Studio",
                UiStrings.T("Die Hilfe konnte nicht geöffnet werden. ", "Could not open help. ") +
                Url(section, UiStrings.English));
        }
    }
}
