/*
 * Turns a subtitle or lyrics file into a TextDocument of timed cues. ReadAsync reads the file as
 * strict UTF-8 under a size cap and hands the text to Parse on the thread pool. Parse passes
 * .palkaslyrics, .ass and .html/.htm to their own readers and handles TXT, LRC, SRT/SBV/VTT and
 * TTML-family XML here, then checks every cue and sorts by start. Number and Timestamp turn
 * timestamp text into seconds for all these local parsers.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DalraTra.Core;

public static class TextMediaReader
{
    private const RegexOptions Rx = RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
    private static Match Match(string value, string pattern) => Regex.Match(value, pattern, Rx);
    private static string Replace(string value, string pattern, string replacement) => Regex.Replace(value, pattern, replacement, Rx);
    private const int MaxCharacters = 16 * 1024 * 1024;

    public static async Task<MediaAsset> ReadAsync(string path, CancellationToken token = default)
    {
        var file = new FileInfo(path);
        // The limit is compared with the file size in bytes and, during reading, with the decoded
        // character count; .palkaslyrics files get the larger bound.
        int limit = Path.GetExtension(path).Equals(".palkaslyrics", StringComparison.OrdinalIgnoreCase) ? 256 * 1024 * 1024 : MaxCharacters;
        if (file.Length > limit) throw new MediaImportException($"Die Textdatei ist größer als {limit / 1048576} MiB.");
        string value;
        try
        {
            // The decoder throws on invalid UTF-8 instead of substituting characters, and
            // byte-order-mark detection stays on, so a BOM selects its own encoding.
            using var reader = new StreamReader(path, new UTF8Encoding(false, true), true);
            var content = new StringBuilder();
            var buffer = new char[8192];
            int n;
            while ((n = await reader.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                content.Append(buffer, 0, n);
                // Checking after each chunk stops reading as soon as the decoded text passes the
                // limit, at most one 8192-character buffer late.
                if (content.Length > limit) throw new MediaImportException("Die Textdatei ist zu groß.");
            }
            value = content.ToString();
        }
        catch (DecoderFallbackException ex) { throw new MediaImportException("Die Zeichenkodierung ist ungültig. Bitte die Datei als UTF-8 speichern.", ex); }
        string extension = file.Extension.ToLowerInvariant();
        var document = await Task.Run(() => Parse(value, extension, token), token).ConfigureAwait(false);
        // Duration is the latest cue end in seconds, and the format label is the extension without
        // its dot, upper-cased, so .srt becomes SRT.
        return new MediaAsset(path, MediaKind.Text, file.Length, TimeSpan.FromSeconds(document.Cues.Max(c => c.End)),
            null, null, null, extension[1..].ToUpperInvariant(), null, null, null, document);
    }

    public static TextDocument Parse(string value, string extension, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (value.Length > MaxCharacters) throw new MediaImportException("Die Textdatei ist zu groß.");
        if (extension.Equals(".palkaslyrics", StringComparison.OrdinalIgnoreCase)) return LyricsProjectReader.Parse(value.TrimStart('\uFEFF'), token);
        if (extension.Equals(".ass", StringComparison.OrdinalIgnoreCase)) return AssLyricsReader.Parse(value, token);
        if (extension.Equals(".html", StringComparison.OrdinalIgnoreCase) || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)) return KaraokeHtmlReader.Parse(value, token);
        string text = value.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (text.Length == 0 || text.Contains('\0')) throw new MediaImportException("Die Datei enthält keinen lesbaren Text.");
        string? notice = extension.ToLowerInvariant() switch
        {
            ".txt" => "TXT hat keine Zeitmarken: jede nichtleere Zeile wurde vorläufig auf 5 Sekunden gesetzt.",
            ".lrc" => "LRC-Endzeiten sind geschätzt: bis zur nächsten Zeile; die letzte Dauer folgt dem Lyrics Studio.",
            _ => null
        };
        // TXT lines get back-to-back 5-second slots by their position among non-empty lines, so
        // the third such line runs from 10 to 15 s.
        var cues = extension.ToLowerInvariant() switch
        {
            ".txt" => text.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Select((s, i) => new TextCue(i * 5, (i + 1) * 5, s)).ToList(),
            ".lrc" => ParseLrc(text, token),
            ".srt" or ".sbv" or ".vtt" => ParseBlocks(text, extension.ToLowerInvariant(), token),
            ".itt" or ".ttml" or ".dfxp" => ParseXml(text, token),
            _ => throw new MediaImportException("Dieses Textformat wird nicht unterstützt.")
        };
        if (cues.Count == 0) throw new MediaImportException("Keine gültigen Textzeilen mit Zeitmarken gefunden.");
        if (cues.Count > 20000) throw new MediaImportException("Die Datei enthält mehr als 20.000 Textzeilen.");
        foreach (var cue in cues)
        {
            token.ThrowIfCancellationRequested();
            if (!double.IsFinite(cue.Start) || !double.IsFinite(cue.End) || cue.Start < 0 ||
                cue.End <= cue.Start || cue.End > 604800)
                throw new MediaImportException("Ungültige Zeitmarken: das Ende muss nach dem Start liegen (maximal 7 Tage).");
            if (string.IsNullOrWhiteSpace(cue.Text)) throw new MediaImportException("Eine Textzeile enthält keinen sichtbaren Text.");
        }
        return new TextDocument(cues.OrderBy(c => c.Start).ToArray(), value, notice);
    }

    private static List<TextCue> ParseBlocks(string value, string extension, CancellationToken token)
    {
        var cues = new List<TextCue>();
        string[] blocks = Regex.Split(value, @"\n[ \t]*\n", Rx).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        if (extension == ".vtt" && !Match(blocks[0], @"^WEBVTT(?:[ \t\n]|$)").Success)
            throw new MediaImportException("Die WebVTT-Kopfzeile fehlt.");
        for (int n = 0; n < blocks.Length; n++)
        {
            token.ThrowIfCancellationRequested();
            string block = blocks[n].Trim();
            if (extension == ".vtt" && (n == 0 || Match(block, @"^(?:NOTE(?:[ \t\n]|$)|STYLE(?:\n|$)|REGION(?:\n|$))").Success)) continue;
            string[] lines = block.Split('\n');
            // SBV puts the time line first; other formats may have one line before it (an SRT
            // counter or a VTT cue identifier) and need at least one text line after it.
            int timeLine = extension == ".sbv" ? 0 : Array.FindIndex(lines, s => s.Contains("-->"));
            if (timeLine < 0 || timeLine > 1 || timeLine == lines.Length - 1)
                throw new MediaImportException($"Block {n + 1}: Zeitmarken oder Text fehlen.");
            // SBV times look like 0:00:01.000,0:00:03.500; SRT and VTT use start --> end with
            // optional cue settings after it.
            var match = extension == ".sbv" ? Match(lines[timeLine].Trim(), @"^(\d+:\d{2}:\d{2}(?:\.\d+)?)\s*,\s*(\d+:\d{2}:\d{2}(?:\.\d+)?)$") :
                Match(lines[timeLine].Trim(), @"^(\S+)\s+-->\s+(\S+)(?:\s+(.*))?$");
            if (!match.Success) throw new MediaImportException($"Block {n + 1}: ungültige Zeitzeile.");
            double start = Timestamp(match.Groups[1].Value), end = Timestamp(match.Groups[2].Value);
            string raw = string.Join("\n", lines.Skip(timeLine + 1));
            // The arrow pattern has a third group, so SRT and VTT cues receive the settings text,
            // empty when absent, while SBV cues receive null. The displayed text has its tags
            // removed, and the raw text is kept.
            var cue = new TextCue(start, end, PlainMarkup(raw), raw, match.Groups.Count > 3 ? match.Groups[3].Value : null);
            if (extension == ".vtt") SubtitleTiming.Validate(cue);
            cues.Add(cue);
        }
        return cues;
    }

    private static List<TextCue> ParseLrc(string value, CancellationToken token)
    {
        // LRC offset is in milliseconds and is subtracted from every stamp; as the format defines
        // it, a positive value makes lines appear sooner.
        double offset = 0; var offsetMatch = Match(value, @"(?:^|\n)\s*\[offset:([+-]?\d+)\]");
        // The sign flips while converting to seconds, so [offset:500] becomes -0.5 s added to
        // every stamp.
        if (offsetMatch.Success) offset = -Number(offsetMatch.Groups[1].Value) / 1000;
        var stamps = new List<(double Time, string Text, string Raw)>();
        foreach (string rawLine in value.Split('\n'))
        {
            token.ThrowIfCancellationRequested();
            string line = rawLine.Trim();
            // Lines that are only a letter tag such as [ar:...] are metadata and are skipped; any
            // other line must carry a time stamp.
            if (line.Length == 0 || Match(line, @"^\[[a-zA-Z]+:[^\]]*\]$").Success) continue;
            var matches = Regex.Matches(line, @"\[(\d{1,4}):([0-5]\d)(?:[.:](\d{1,3}))?\]", Rx);
            if (matches.Count == 0) throw new MediaImportException("Eine LRC-Zeile enthält keine gültige Zeitmarke.");
            string text = Replace(line, @"\[(\d{1,4}):([0-5]\d)(?:[.:](\d{1,3}))?\]", "").Trim();
            // A line with stamps but no text produces no cue, so it does not end the previous
            // line.
            if (text.Length == 0) continue;
            string plain = PlainMarkup(text);
            foreach (Match m in matches)
            {
                // The fraction digits are read as a decimal, so [01:02.5] is 62.5 s and [01:02.05]
                // is 62.05 s before the offset is added.
                double time = Number(m.Groups[1].Value) * 60 + Number(m.Groups[2].Value) + Number("0." + (m.Groups[3].Success ? m.Groups[3].Value : "0")) + offset;
                stamps.Add((Math.Max(0, Math.Round(time, 3)), plain, text));
            }
        }
        stamps = [.. stamps.OrderBy(r => r.Time)];
        double[] deltas = [.. stamps.Zip(stamps.Skip(1), (a, b) => b.Time - a.Time).Where(g => g > 0)];
        // The fallback length is the positive gap at the middle position in time order, not a
        // sorted median, clamped to 1–8 s. Gaps 4, 10, 2 pick 10 and give 8 s; with no positive
        // gap it is 3 s.
        double fixedDuration = deltas.Length == 0 ? 3 : Math.Clamp(deltas[deltas.Length / 2], 1, 8);
        var cues = new List<TextCue>();
        double nextGroupEnd = 0, previousGroup = double.NaN, groupEnd = 0;
        // Walking backwards, stamps that share a time form a group, and each cue ends where the
        // next later group starts. For times 0, 5, 5, 9 the cues are 0–5, 5–9, 5–9 and 9 to 9 plus
        // the fallback, because the last group's groupEnd is still 0.
        for (int n = stamps.Count - 1; n >= 0; n--)
        {
            if (stamps[n].Time != previousGroup) { groupEnd = nextGroupEnd; nextGroupEnd = stamps[n].Time; previousGroup = stamps[n].Time; }
            cues.Add(new TextCue(stamps[n].Time, groupEnd > stamps[n].Time ? groupEnd : stamps[n].Time + fixedDuration, stamps[n].Text, stamps[n].Raw));
        }
        cues.Reverse(); return cues;
    }

    /// <summary>
    /// Attributes match by local name alone, so a frameRate attribute is found whatever namespace
    /// prefix it carries.
    /// </summary>
    internal static string? AttributeValue(XElement e, string name) =>
        e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    private static List<TextCue> ParseXml(string value, CancellationToken token)
    {
        try
        {
            // Prohibiting DTDs and leaving no resolver stops entity expansion and external
            // fetches; a DTD in the file raises XmlException, which is reported below.
            using var reader = XmlReader.Create(new StringReader(value), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxCharacters
            });
            var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
            if (root?.Name.LocalName != "tt") throw new MediaImportException("Die Datei enthält kein TTML-Dokument.");
            string? rateAttribute = AttributeValue(root, "frameRate");
            // nominalFps keeps the declared rate for frame counting, while fps becomes the
            // effective rate; 30 with multiplier 1000 1001 gives about 29.97.
            double fps = rateAttribute is null ? 30d : Number(rateAttribute), nominalFps = fps;
            string? multiplier = AttributeValue(root, "frameRateMultiplier");
            if (multiplier is not null)
            {
                string[] parts = multiplier.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || Number(parts[1]) <= 0) throw new MediaImportException("Ungültiger TTML-Bildratenfaktor.");
                fps *= Number(parts[0]) / Number(parts[1]);
            }
            string? subFrameRateAttribute = AttributeValue(root, "subFrameRate");
            double subframes = subFrameRateAttribute is null ? 1d : Number(subFrameRateAttribute);
            string? tickRateAttribute = AttributeValue(root, "tickRate");
            // Without tickRate, one tick is one subframe when frameRate is given, else one second.
            double ticks = tickRateAttribute is null ? (rateAttribute is null ? 1d : fps * subframes) : Number(tickRateAttribute);
            if (fps <= 0 || ticks <= 0 || subframes <= 0) throw new MediaImportException("Ungültige TTML-Bildrate.");
            string? dropMode = AttributeValue(root, "dropMode");
            if (dropMode is not null && dropMode != "nonDrop") throw new MediaImportException("TTML mit Drop-Frame-Zeitcode wird noch nicht unterstützt.");
            var result = new List<TextCue>();
            // A frame time is scaled by nominal over effective rate: at 30 × 1000/1001,
            // 00:00:01:15 becomes (30 + 15) / 29.97 ≈ 1.5015 s. Offset times multiply by their
            // unit, so 90f at 30 fps is 3 s, and t divides by the tick rate; anything else goes to
            // Timestamp.
            double Time(string s)
            {
                var frame = Match(s, @"^(\d+):([0-5]\d):([0-5]\d):(\d+)(?:\.(\d+))?$");
                if (frame.Success)
                {
                    double fraction = Number(frame.Groups[4].Value);
                    if (fraction >= nominalFps) throw new MediaImportException("Ungültige Frame-Zeitmarke.");
                    double sub = frame.Groups[5].Success ? Number(frame.Groups[5].Value) / subframes : 0;
                    return (Number(frame.Groups[1].Value) * 3600 + Number(frame.Groups[2].Value) * 60 + Number(frame.Groups[3].Value)) * nominalFps / fps + (fraction + sub) / fps;
                }
                var offset = Match(s, @"^(\d+(?:\.\d+)?)(ms|h|m|s|f|t)$");
                if (offset.Success) return Number(offset.Groups[1].Value) * offset.Groups[2].Value switch
                { "h" => 3600, "m" => 60, "ms" => .001, "f" => 1 / fps, "t" => 1 / ticks, _ => 1 };
                return Timestamp(s);
            }
            void Visit(XElement element, double parentStart, double parentEnd)
            {
                token.ThrowIfCancellationRequested();
                if (AttributeValue(element, "timeContainer") == "seq") throw new MediaImportException("Sequentielle TTML-Zeitcontainer werden noch nicht unterstützt.");
                // Begin and end both count from the parent's start, and dur and the parent's end
                // can only shorten the span, so a div beginning at 10s holding a p at 1s–3s gives
                // 11–13 s. A p with no end or dur in its chain keeps an infinite end, which Parse
                // rejects.
                double start = parentStart + (AttributeValue(element, "begin") is { } b ? Time(b) : 0);
                double end = AttributeValue(element, "end") is { } e ? parentStart + Time(e) : parentEnd;
                if (AttributeValue(element, "dur") is { } dur) end = Math.Min(end, start + Time(dur));
                end = Math.Min(end, parentEnd);
                if (element.Name.LocalName == "p")
                {
                    // The nearest xml:space on the p or an ancestor decides. Without preserve,
                    // runs of spaces and tabs collapse and each line is trimmed, while source line
                    // breaks and br stay as cue line breaks.
                    bool preserve = element.AncestorsAndSelf().Select(e => e.Attribute(XNamespace.Xml + "space")?.Value).FirstOrDefault(s => s is not null) == "preserve";
                    string inner = string.Concat(element.Nodes().Select(GetText));
                    if (!preserve) inner = string.Join("\n", inner.Split('\n').Select(s => Replace(s, @"[ \t]+", " ").Trim()));
                    result.Add(new TextCue(start, end, inner.Trim(), element.ToString(SaveOptions.DisableFormatting), AttributeValue(element, "region")));
                    return;
                }
                foreach (var child in element.Elements()) Visit(child, start, end);
            }
            var body = root.Elements().FirstOrDefault(e => e.Name.LocalName == "body") ?? throw new MediaImportException("TTML enthält keinen body-Bereich.");
            Visit(body, 0, double.PositiveInfinity);
            return result;
        }
        catch (XmlException ex) { throw new MediaImportException("Die XML-Untertitel sind beschädigt oder enthalten unzulässige Verweise.", ex); }
        static string GetText(XNode node) => node switch {
            XText text => text.Value,
            XElement element when element.Name.LocalName == "br" => "\n",
            XElement element => string.Concat(element.Nodes().Select(GetText)),
            _ => "" };
    }

    /// <summary>
    /// br tags become newlines, all other tags are dropped, and then HTML entities are decoded, so
    /// &lt;i&gt;A &amp;amp; B&lt;/i&gt; gives A &amp; B.
    /// </summary>
    internal static string PlainMarkup(string value) => WebUtility.HtmlDecode(Replace(Replace(value, @"<br\s*/?>", "\n"), @"<[^>]*>", "")).Trim();

    private static double Number(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) || !double.IsFinite(result))
            throw new MediaImportException("Eine Zeitmarke enthält eine ungültige Zahl.");
        return result;
    }
    private static double Timestamp(string value)
    {
        // Accepts [hours:]minutes:seconds with an optional 1–3 digit fraction after . or ,, so
        // 01:02:03,450 is 3723.45 s and 1:05.5 is 65.5 s.
        var m = Match(value, @"^(?:(\d+):)?([0-5]?\d):([0-5]\d)(?:[.,](\d{1,3}))?$");
        if (!m.Success) throw new MediaImportException("Ungültige Zeitmarke: " + value);
        return (m.Groups[1].Success ? Number(m.Groups[1].Value) * 3600 : 0) + Number(m.Groups[2].Value) * 60 + Number(m.Groups[3].Value) +
            (m.Groups[4].Success ? Number("0." + m.Groups[4].Value) : 0);
    }
}
