/*
 * Defines timed text cues and documents, plus a static helper that checks and reads word- and
 * character-level lyrics timing. Validate checks that a cue's words, and each word's characters,
 * cover the text in order, stay within their parent's time range and split it only at text-element
 * boundaries. The clip predicates decide whether a timeline clip's cue timing still fits its shown
 * text and has character detail. SourceTime, Frame and Parts turn that timing into spans and
 * per-span progress.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

/// <summary>Timed text, aligned to source-time in the underlying media.</summary>
public sealed record TextCue(double Start, double End, string Text,
    string? Markup = null, string? Settings = null, LyricsDetail? DetailTiming = null,
    CueStyle? Style = null);

public sealed record TextDocument(IReadOnlyList<TextCue> Cues, string Original, string? TimingNote = null);

public sealed record LyricsSpan(int Offset, int Length, double Start, double End);

public readonly record struct KaraokeFrame(double Progress, bool Active, bool Sung);

public static class LyricsTiming
{
    public static void Validate(TextCue cue)
    {
        if (cue.DetailTiming is not { } detail) return;
        if (detail.Version != 1 || detail.Words is null
            || detail.Words.Length is 0 or > 20000)
            throw new InvalidDataException("Ungültige Lyrics-Wortzeiten.");
        // Words are passed through as parts so one routine checks both levels; a null word becomes
        // a null entry, which ValidateParts rejects.
        ValidateParts(detail.Words.Select(w => w is null ? null! : new LyricsCharacter(w.Id, w.Text, w.Start, w.End)).ToArray(),
            cue.Text, cue.Start, cue.End);
        foreach (var word in detail.Words)
            if (word.Characters is { } parts) ValidateParts(parts, word.Text, word.Start, word.End);
    }

    private static void ValidateParts(LyricsCharacter[] parts, string text, double start, double end)
    {
        if (parts.Length is 0 or > 20000)
            throw new InvalidDataException("Ungültige Lyrics-Zeichenzeiten.");
        // Allowed cut points are the start of each text element plus the text's end, so a part
        // cannot end inside a surrogate pair or combining sequence.
        var boundaries = StringInfo.ParseCombiningCharacters(text).Append(text.Length).ToHashSet();
        var ids = new HashSet<string>();
        var index = 0;
        // Each part must start no earlier than the previous part's end (the first no earlier than
        // the parent start), so gaps are allowed but overlaps are not.
        var floor = start;
        foreach (var part in parts)
        {
            if (part is null || string.IsNullOrWhiteSpace(part.Id) || !ids.Add(part.Id)
                || string.IsNullOrEmpty(part.Text)
                || !double.IsFinite(part.Start) || !double.IsFinite(part.End)
                || part.Start < floor || part.End <= part.Start || part.End > end
                || index + part.Text.Length > text.Length
                || !text.AsSpan(index, part.Text.Length).SequenceEqual(part.Text))
                throw new InvalidDataException("Lyrics-Zeiten müssen aufsteigend innerhalb ihrer Zeile bzw. ihres Wortes liegen und genau zum Text passen.");
            index += part.Text.Length;
            if (!boundaries.Contains(index))
                throw new InvalidDataException("Eine Lyrics-Zeitgrenze trennt ein Unicode-Zeichen.");
            floor = part.End;
        }
        // Parts must cover the whole text; a word "Hey" with characters "H" and "e" fails here at
        // index 2.
        if (index != text.Length) throw new InvalidDataException("Lyrics-Zeiten decken den Text nicht vollständig ab.");
    }

    public static void Validate(KaraokeStyle? style)
    {
        if (style is null) return;
        // Each colour must be "#" followed by exactly six hex digits, such as "#FFaa00".
        if (!Enum.IsDefined(style.Mode)
            || new[] { style.PendingColor, style.ActiveColor, style.SungColor }
                .Any(c => c is null || !Regex.IsMatch(c, @"\A#[0-9a-fA-F]{6}\z")))
            throw new InvalidDataException("Ungültige Karaoke-Gestaltung.");
    }

    /// <summary>
    /// Timing only applies while the clip shows the cue's own text, unchanged or overridden with
    /// identical text.
    /// </summary>
    public static bool Matches(TimelineClip clip)
        => clip.Cue?.DetailTiming is not null
           && (clip.TextOverride is null || clip.TextOverride == clip.Cue.Text);

    /// <summary>
    /// At least one word needs character timing, and every non-blank word must have it.
    /// </summary>
    public static bool Ready(TimelineClip clip)
        => Matches(clip) && clip.Cue!.DetailTiming!.Words.Any(w => w.Characters?.Length > 0)
           && clip.Cue.DetailTiming.Words.All(w => string.IsNullOrWhiteSpace(w.Text)
               || (w.Characters is not null && w.Characters.Length > 0));

    public static KaraokeStyle? Style(TimelineClip clip) => (clip.StyleOverride ?? clip.Cue?.Style)?.Karaoke;

    public static bool Enabled(TimelineClip clip) => Style(clip) is { Mode: not KaraokeMode.None } style && Ready(clip);
    public static bool Animated(TimelineClip clip) => Matches(clip) || TextAnimation.Enabled(clip) || SubtitleTiming.Parts(clip).Count > 0;

    /// <summary>
    /// Example: cue start 10, source offset 2, clip start 5, rate 2, timeline time 6 gives 10 + 2 +
    /// 1 × 2 = 14.
    /// </summary>
    public static double SourceTime(TimelineClip clip, double timelineTime)
        => (clip.Cue?.Start ?? 0) + clip.SourceOffset + (timelineTime - clip.Start) * clip.PlaybackRate;

    /// <summary>
    /// Example: start 2, end 4, time 3 gives progress 0.5, active and not sung; time 4 gives
    /// progress 1, inactive and sung. A non-finite time or empty range yields all zero/false.
    /// </summary>
    public static KaraokeFrame Frame(double start, double end, double time)
        => double.IsFinite(time) && !(end <= start)
            ? new((time - start) / (end - start) is var f ? Math.Clamp(f, 0, 1) : 0,
                  time >= start && time < end, time >= end)
            : new(0, false, false);

    /// <summary>
    /// Offsets are accumulated from text lengths, which is only correct for timing that Validate
    /// has accepted; a word without characters becomes one span.
    /// </summary>
    public static IReadOnlyList<LyricsSpan> Parts(TextCue cue)
    {
        var result = new List<LyricsSpan>();
        var offset = 0;
        foreach (var word in cue.DetailTiming?.Words ?? [])
            foreach (var part in word.Characters ?? [new LyricsCharacter(word.Id, word.Text, word.Start, word.End)])
            {
                result.Add(new(offset, part.Text.Length, part.Start, part.End));
                offset += part.Text.Length;
            }
        return result;
    }
}
