/*
 * Turns inline VTT word timestamps in cue markup into timed text parts and maps them onto timeline
 * clips. Parse runs once per cue through a weak cache that Validate and Parts share.
 * VisibleLength, Intervals and VttMarkup convert between cue time and clip time using the clip's
 * start, source offset and playback rate.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System;

namespace DalraTra.Core;

public static class SubtitleTiming
    {
        /// <summary>
        /// Hours are optional with two or more digits, minutes and seconds run 00–59, and
        /// milliseconds have exactly three digits.
        /// </summary>
        static readonly Regex Stamps = new(
            @"<(?:(\d{2,}):)?([0-5]\d):([0-5]\d)\.(\d{3})>",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

        /// <summary>
        /// Keyed by cue reference, so each cue object is parsed once and later edits to that cue
        /// are not re-parsed.
        /// </summary>
        static readonly ConditionalWeakTable<TextCue, Timing> Cache = new();

        private sealed record Timing(TextRelease[] Parts);

        private static Timing Parse(TextCue cue)
        {
            if (cue.DetailTiming != null)
                return new Timing(LyricsTiming.Parts(cue)
                    .Select(p => new TextRelease(p.Start, p.Offset, p.Length)).ToArray());
            var markup = cue.Markup ?? "";
            var matches = Stamps.Matches(markup);
            if (matches.Count == 0) return new Timing([]);
            var text = new StringBuilder();
            var parts = new List<TextRelease>();
            var time = cue.Start;
            var cursor = 0;
            void Add(string fragment)
            {
                // Converts the fragment between two sentinel characters that are sliced off
                // afterwards; empty results add no part, and each part's offset is the plain-text
                // length built so far.
                var plain = TextMediaReader.PlainMarkup("X" + fragment + "X");
                var ruby = plain[1..^1];
                if (ruby.Length == 0) return;
                parts.Add(new TextRelease(time, text.Length, ruby.Length));
                text.Append(ruby);
            }
            foreach (Match match in matches)
            {
                // Seconds from the stamp, e.g. <01:02:03.450> gives 3600 + 120 + 3 + 0.45 =
                // 3723.45.
                var value = (match.Groups[1].Success ? double.Parse(match.Groups[1].Value,
                    CultureInfo.InvariantCulture) * 3600.0 : 0) +
                    int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60 +
                    int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) +
                    int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) / 1000.0;
                // Stamps may not go backwards, start before cue.Start or reach cue.End; one bad
                // stamp discards all timing for the cue.
                if (!double.IsFinite(value) || value < time || value >= cue.End)
                    return new Timing([]);
                // Text before a stamp takes the preceding time, which is cue.Start for the first
                // stamp.
                Add(markup[cursor..match.Index]);
                time = value;
                cursor = match.Index + match.Length;
            }
            Add(markup[cursor..]);
            var plainText = text.ToString();
            var leading = plainText.Length - plainText.TrimStart().Length;
            // Ignoring outer whitespace, the plain text must equal the cue text, or the offsets
            // could not index cue.Text.
            if (plainText.Trim() != cue.Text)
                return new Timing([]);
            var last = leading + cue.Text.Length;
            // Shifts offsets past leading whitespace and clips parts to the cue text: plain " ab"
            // with parts (0,1) and (1,2) gives leading 1 and last 3, so the space part gets length
            // 0 and is dropped, while the other becomes (0,2).
            return new Timing([.. parts.Select(p => p with
            {
                Offset = Math.Max(leading, p.Offset) - leading,
                Length = Math.Max(0, Math.Min(last, p.Offset + p.Length) -
                    Math.Max(leading, p.Offset)),
            }).Where(p => p.Length > 0)]);
        }

        public static void Validate(TextCue cue)
        {
            // Only markup that contains stamps is checked; a failed parse is cached as an empty
            // result and reported here.
            if (Stamps.IsMatch(cue.Markup ?? "") &&
                Cache.GetValue(cue, Parse).Parts.Length == 0)
                throw new MediaImportException(
                    "Ungültige Wort-Zeitmarken in der VTT: Sie müssen aufsteigend innerhalb des Cues liegen.", null);
        }

        public static IReadOnlyList<TextRelease> Parts(TimelineClip clip)
        {
            // Without matching lyrics timing, parts are used only for VTT clips whose override, if
            // any, equals the cue text.
            if (!LyricsTiming.Matches(clip)) return clip.Cue is { } c && SubtitleAppearance.IsVtt(clip) &&
                (clip.TextOverride == null || clip.TextOverride == c.Text) ?
                Cache.GetValue(c, Parse).Parts : [];
            return Cache.GetValue(clip.Cue, Parse).Parts;
        }

        public static int VisibleLength(TimelineClip clip, double time)
        {
            var text = clip.TextOverride ?? clip.Cue?.Text ?? "";
            if (time < clip.Start || time >= clip.End) return 0;
            if (LyricsTiming.Enabled(clip) || TextAnimation.Enabled(clip)) return text.Length;
            var parts = Parts(clip);
            if (parts.Count == 0) return text.Length;
            // Clip time to cue time, e.g. clip.Start 10, cue.Start 2, SourceOffset 1, rate 2 and
            // time 11 give 2 + 1 + 1 × 2 = 5.
            var source = clip.Cue!.Start + clip.SourceOffset + (time - clip.Start) *
                clip.PlaybackRate;
            var length = 0;
            foreach (var part in parts)
            {
                // Stops at the first part that starts later, relying on start order; the result is
                // the end offset of the last started part, a prefix length.
                if (part.Start > source + 1e-9) break;
                length = part.Offset + part.Length;
            }
            return length;
        }

        /// <summary>
        /// Inverse of the mapping in VisibleLength: with the same numbers, a part starting at 5
        /// lands at 10 + (5 − 2 − 1) / 2 = 11.
        /// </summary>
        static double At(TimelineClip clip, TextRelease part) => clip.Start +
            (part.Start - clip.Cue!.Start - clip.SourceOffset) / clip.PlaybackRate;

        public static IReadOnlyList<TextInterval> Intervals(TimelineClip clip)
        {
            var edges = Parts(clip).Select(p => At(clip, p))
                .Where(t => t > clip.Start && t < clip.End).Append(clip.Start).Append(clip.End)
                .Distinct().Order().ToArray();
            var text = clip.TextOverride ?? clip.Cue?.Text ?? "";
            var result = new List<TextInterval>();
            for (var index = 0; index + 1 < edges.Length; index++)
            {
                // Edges are the clip bounds plus the part times inside the clip; each interval
                // shows the prefix visible at its start, and whitespace-only intervals are
                // skipped.
                var shown = text[..VisibleLength(clip, edges[index])];
                if (!string.IsNullOrWhiteSpace(shown))
                    result.Add(new TextInterval(edges[index], edges[index + 1], shown));
            }
            return result;
        }

        public static string? VttMarkup(TimelineClip clip)
        {
            var parts = Parts(clip);
            if (parts.Count == 0) return null;
            var line = new StringBuilder();
            var text = clip.Cue!.Text;
            var previous = -1.0;
            foreach (var part in parts)
            {
                var time = At(clip, part);
                if (time >= clip.End) break;
                // A stamp is written only strictly inside the clip, also at millisecond precision,
                // and after the previous part; any other part merges into the preceding text.
                if (time > clip.Start &&
                    Math.Round(time * 1000) > Math.Round(clip.Start * 1000) &&
                    Math.Round(time * 1000) < Math.Round(clip.End * 1000) && time > previous)
                    line.Append('<').Append(VideoExport.Time(time, '.')).Append('>');
                line.Append(WebUtility.HtmlEncode(text.Substring(part.Offset, part.Length)));
                previous = time;
            }
            var appearance = SubtitleAppearance.Read(clip, true);
            var markup = line.ToString();
            // With all three flags set, the result nests as <u><i><b>…</b></i></u>.
            if (appearance.Bold) markup = $"<b>{markup}</b>";
            if (appearance.Italic) markup = $"<i>{markup}</i>";
            if (appearance.Underline) markup = $"<u>{markup}</u>";
            return markup;
        }
    }
