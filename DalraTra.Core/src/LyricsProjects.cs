/*
 * Reads lyrics documents embedded in ASS subtitle files and decides how audio clips that continue
 * each other across a cut are blended during processing. AssLyricsReader checks a version marker
 * and a SHA-256 signature over the file, then decodes the embedded base64 payload and hands it to
 * LyricsProjectReader. AudioContinuity finds pairs of clips that play one source without a gap and
 * sizes a short blend at the start of the later clip.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalraTra.Core;

public static class AssLyricsReader
{
    public static TextDocument Parse(string value, CancellationToken token = default)
    {
        var lines = value.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var versions = lines.Where(l => l.StartsWith("; AlbeniaLyricsVersion: ", StringComparison.Ordinal)).ToArray();
        var signatures = lines.Where(l => l.StartsWith("; AlbeniaAssSHA256: ", StringComparison.Ordinal)).ToArray();
        // Exactly one version marker with value 1 and exactly one signature line are required;
        // anything else is treated as an ASS file this reader cannot import.
        if (versions.Length != 1 || versions[0] != "; AlbeniaLyricsVersion: 1" || signatures.Length != 1)
            throw new MediaImportException("Bitte eine ASS-Datei aus dem Lyrics Studio oder eine .palkaslyrics-Projektdatei verwenden. Fremde ASS-Effekte können noch nicht als bearbeitbare Text-Cues übernommen werden.", null);
        string unsigned = string.Join('\n', lines.Where(l => !l.StartsWith("; AlbeniaLyricsVersion: ", StringComparison.Ordinal) && !l.StartsWith("; AlbeniaAssSHA256: ", StringComparison.Ordinal) && !l.StartsWith("; AlbeniaLyricsData: ", StringComparison.Ordinal)));
        string data = string.Concat(lines.Where(l => l.StartsWith("; AlbeniaLyricsData: ", StringComparison.Ordinal)).Select(l => l["; AlbeniaLyricsData: ".Length..]));
        string signature = signatures[0]["; AlbeniaAssSHA256: ".Length..];
        // The signature is the lowercase hex SHA-256 of the UTF-8 text of every other line joined
        // by "\n", then "\n", then the joined data payload. The comparison is ordinal, so an
        // uppercase hex signature fails too.
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(unsigned + "\n" + data))), signature, StringComparison.Ordinal))
            throw new MediaImportException("Die ASS-Effekte wurden außerhalb des Lyrics Studios verändert. Die ursprünglichen Bearbeitungsdaten passen nicht mehr dazu. Bitte die ursprüngliche ASS-Datei oder .palkaslyrics-Datei verwenden.", null);
        token.ThrowIfCancellationRequested();
        try
        {
            var bytes = Convert.FromBase64String(data);
            if (bytes.Length > 16_777_216) throw new MediaImportException("Die ASS-Bearbeitungsdaten sind zu groß.", null);
            // The decoder throws on invalid UTF-8, so a damaged payload becomes the "damaged"
            // import error instead of garbled text.
            var document = LyricsProjectReader.Parse(new UTF8Encoding(false, true).GetString(bytes), token);
            return document with
            {
                Original = "ALBENIA LYRICS ASS",
                TimingNote = "ASS aus dem Lyrics Studio als Untertitel übernommen. Für Karaoke im gerenderten Video: Rechtsklick auf Cues oder Spurname → In Text-Cues umwandeln. Animationen, Originalzeiten und Gestaltung bleiben erhalten. Audio/Video separat hinzufügen; verwendete Schriften müssen lokal verfügbar sein. "
                              + document.TimingNote
            };
        }
        catch (Exception error) when (error is FormatException or DecoderFallbackException)
        { throw new MediaImportException("Die ASS-Bearbeitungsdaten sind beschädigt.", error); }
    }
}

public static class AudioContinuity
{
    public const int SampleRate = 48_000;
    /// <summary>
    /// 240 frames at 48 kHz is 5 ms, the longest blend FadedProcessingEntryFrames returns.
    /// </summary>
    public const int ProcessingBlendFrames = 240;
    /// <summary>
    /// Two audio clips count as joined when neither is reversed, both share source and rate, the
    /// left ends where the right starts, the source position continues (offset 10, duration 2, rate
    /// 1.5 needs the right offset 13), and no other audio clip overlaps their span.
    /// </summary>
    public static bool Joined(TimelineClip left, TimelineClip right, IEnumerable<TimelineClip> neighbours)
        => ProjectTimeline.HasAudio(left) && ProjectTimeline.HasAudio(right) && !left.IsReversed && !right.IsReversed &&
           left.Source == right.Source && left.PlaybackRate == right.PlaybackRate && Math.Abs(left.End - right.Start) < .000001 &&
           Math.Abs(left.SourceOffset + left.Duration * left.PlaybackRate - right.SourceOffset) < .000001 &&
           !neighbours.Any(c => !ReferenceEquals(c, left) && !ReferenceEquals(c, right) && ProjectTimeline.HasAudio(c) && c.Start < right.End && c.End > left.Start);

    public static int FadedProcessingEntryFrames(TimelineClip clip, TimelineTrack track)
    {
        var before = track.Clips.FirstOrDefault(c => !ReferenceEquals(c, clip) && Joined(c, clip, track.Clips));
        if (before is null || ClipEnvelope.Out(before, track) <= 0 || (before.Appearance?.Playback ?? PlaybackSettings.Default) == (clip.Appearance?.Playback ?? PlaybackSettings.Default)) return 0;
        // Duration in samples, rounded half up through microseconds: 0.0031 s gives 3100 µs ×
        // 48000 = 148,800,000, plus 500,000, divided by 1,000,000 gives 149 frames, below the 240
        // cap.
        long frames = (((long)(decimal.Parse(clip.Duration.ToString("0.#########", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) * 1_000_000m) * SampleRate) + 500_000L) / 1_000_000L;
        return (int)Math.Min(ProcessingBlendFrames, Math.Max(0, frames));
    }
}
