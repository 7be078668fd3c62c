/*
 * Turns a MediaAsset into display strings for the media list, computing each value from Source on
 * every read. Labels go through UiStrings.T with German and English text. A text asset with no
 * file on disk counts as custom text stored in the project.
 */
using System.IO;
using System.Linq;
using DalraTra.Core;

namespace DalraTra.App;

public sealed class MediaItem(MediaAsset source)
{
    public MediaAsset Source { get; } = source;
    /// <summary>
    /// Text assets take their name from the first cue, or "Text" when there is no cue.
    /// </summary>
    public string Name => (Source.IsOffline ? "[Offline] " : "") + (Source.Kind == MediaKind.Text ? Source.TextDocument?.Cues.FirstOrDefault()?.Text ?? "Text" : Path.GetFileName(Source.FilePath));
    public string FilePath => Source.FilePath;
    public string Location => Source.Kind == MediaKind.Text && !File.Exists(FilePath)
        ? UiStrings.T("Im Projekt gespeichert", "Stored in the project") : FilePath;
    public string KindLabel => Source.Kind switch {
        MediaKind.Video => "Video",
        MediaKind.Audio => "Audio",
        MediaKind.Text when !File.Exists(FilePath) => UiStrings.T("Eigener Text", "Custom text"),
        MediaKind.Text => UiStrings.T("Lyrics / Untertitel", "Lyrics / subtitles"),
        _ => UiStrings.T("Bild", "Image") };
    public string Accent => Source.Kind switch { MediaKind.Video => "#79DDFF", MediaKind.Audio => "#A28AFF", _ => "#F87ABE" };
    public string Glyph => Source.Kind switch { MediaKind.Video => "\uE714", MediaKind.Audio => "\uE189", MediaKind.Text => "\uE8A5", _ => "\uEB9F" };
    /// <summary>
    /// Images have no duration of their own, so a fixed note about the initial 5 seconds is shown.
    /// </summary>
    public string Duration => Source.Kind == MediaKind.Image ? UiStrings.T("Standbild · zunächst 5 s", "Still image · initially 5 s") : FormatTime(Source.Duration);
    public string Summary => Source.Kind is MediaKind.Text ? UiStrings.T($"{Source.TextDocument?.Cues.Count} Textzeilen · {Codec}", $"{Source.TextDocument?.Cues.Count} text cues · {Codec}") : Source.Kind == MediaKind.Image ? $"{Source.Width} × {Source.Height} · {KindLabel}" : FormatTime(Source.Duration) + " · " + KindLabel;
    public string TimingNote => UiStrings.Error(Source.TextDocument?.TimingNote ?? "");
    public bool HasTimingNote => TimingNote.Length > 0;
    public bool IsText => Source.Kind is MediaKind.Text;
    public string TextPreview => string.Join("\n\n", Source.TextDocument?.Cues.Take(6).Select(c => c.Text) ?? Array.Empty<string>());
    /// <summary>
    /// Below 1048576 bytes the size is shown in KiB, for example 524288 gives "512 KiB"; from there
    /// on it is shown in MiB.
    /// </summary>
    public string Size => Source.FileSize < 1048576 ? $"{Source.FileSize / 1024.0:0.#} KiB" : $"{Source.FileSize / 1048576.0:0.##} MiB";
    public string Dimensions => Source.Width == null ? "—" : $"{Source.Width} × {Source.Height} px";
    public string FrameRate => Source.FrameRate is { } rate ? rate.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + UiStrings.T(" Bilder/s", " fps") : "—";
    /// <summary>
    /// Empty codecs are skipped, so "h264" and "aac" give "H264 / AAC" and a lone "aac" gives
    /// "AAC".
    /// </summary>
    public string Codec => string.Join(" / ", new[] { Source.VideoCodec, Source.AudioCodec }.Where(x => !string.IsNullOrWhiteSpace(x))).ToUpperInvariant();
    public string Audio => Source.SampleRate is { } rate ? UiStrings.T($"{rate / 1000.0:0.#} kHz · {Source.Channels} Kanal/Kanäle", $"{rate / 1000.0:0.#} kHz · {Source.Channels} channel(s)") : UiStrings.T("Kein Audio", "No audio");
    /// <summary>
    /// Hours come from TotalHours, so they pass 24: 1 day, 2 h, 3 min and 4.005 s gives
    /// "26:03:04.005".
    /// </summary>
    public static string FormatTime(TimeSpan? duration) => duration is not { } d ? UiStrings.T("Dauer unbekannt", "Unknown duration") : $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}.{d.Milliseconds:000}";
}
