/*
 * Scans lyric cues in start order and, for each silence longer than three seconds, emits a bar of
 * 40 blocks that fills from the gap's start to the next cue's start. Each overlay is validated
 * before it is added.
 */
namespace DalraTra.Core;

/// <summary>Adds a neutral progress overlay for every gap between lyrics longer than three seconds.</summary>
public static class KaraokeProgress
{
    public static IReadOnlyList<TextCue> Create(IReadOnlyList<TextCue> lyrics)
    {
        List<TextCue> cues = [];
        double last = 0;
        foreach (TextCue cue in lyrics.OrderBy(c => c.Start))
        {
            // Compared in rounded milliseconds, so a gap of exactly 3 s gets no bar. Example: an
            // end at 10.0 and a start at 13.2 give 3200, so a bar covers 10.0–13.2.
            if (Math.Round(cue.Start * 1000) - Math.Round(last * 1000) > 3000)
            {
                string text = new('█', 40);
                string character = "instrumental-" + cues.Count;
                var fill = new LyricsCharacter(character + "-fill", text, last, cue.Start);
                var detail = new LyricsDetail(1,
                    [new LyricsWord(character, text, last, cue.Start, [fill], false)], false);
                var style = new CueStyle("Consolas", 24, "#79DDFF", "#00000000", false, false, false,
                    50, 90, "center", "auto", "center", 94, null, false, "#000000", 0, 0, null,
                    new KaraokeStyle(KaraokeMode.Fill, "#24334C", "#79DDFF", "#79DDFF"), null);
                TextCue overlay = new(last, cue.Start, text, null, null, detail, style);
                LyricsTiming.Validate(overlay);
                cues.Add(overlay);
            }
            // Keeping the furthest end seen stops a short cue nested inside a longer one from
            // opening a false gap.
            last = Math.Max(last, cue.End);
        }
        return cues;
    }
}
