/*
 * Works out how a timeline clip's subtitle cue looks and where it sits. An explicit style override
 * wins first, then the cue's own style. Otherwise it starts from fixed defaults and layers on what
 * the source text gives. For WebVTT that means `::cue` CSS blocks, `<b>`/`<i>`/`<u>` tags and cue
 * settings, with an optional YouTube-style grid placement on top. For XML markup it reads
 * styling-namespace attributes and the region named by the cue settings. `Css` and `Percent` parse
 * the declarations and percentages for both paths.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DalraTra.Core;

// ===== src/DalraTra.Core/SubtitleAppearance.cs =====
public static class SubtitleAppearance
{
    /// <summary>
    /// Strips a leading byte-order mark before testing for the WebVTT header, and a clip without a
    /// text document counts as not WebVTT.
    /// </summary>
    public static bool IsVtt(TimelineClip clip) => clip.Source.TextDocument?.Original.TrimStart('\uFEFF').StartsWith("WEBVTT", StringComparison.Ordinal) ?? false;
    /// <summary>
    /// An explicit YouTube profile always applies. Under Auto, a "youtube" positioning NOTE enables
    /// it; otherwise a "webvtt" NOTE blocks it, and failing both a file name containing "youtube"
    /// in any case enables it.
    /// </summary>
    public static bool UsesYouTube(TimelineClip clip) => IsVtt(clip) && (clip.VttProfile == VttPreviewProfile.YouTube ||
        (clip.VttProfile == VttPreviewProfile.Auto && (clip.Source.TextDocument!.Original.Contains("NOTE DalraTra positioning: youtube", StringComparison.Ordinal) ||
        !clip.Source.TextDocument!.Original.Contains("NOTE DalraTra positioning: webvtt", StringComparison.Ordinal) && Path.GetFileName(clip.Source.FilePath).Contains("youtube", StringComparison.OrdinalIgnoreCase))));
    /// <summary>
    /// Passing false for applyPreviewProfile keeps the plain WebVTT placement without the YouTube
    /// grid remap.
    /// </summary>
    public static CueStyle Read(TimelineClip clip, bool applyPreviewProfile = true)
    {
        if ((object?)clip.StyleOverride is not null) return clip.StyleOverride;
        if (clip.Cue?.Style is { } own) return own;
        // Defaults place the cue centred at X 50, Y 90 with a box width of 94; any value not set
        // from the source keeps these.
        CueStyle style = new CueStyle("Segoe UI", 48, "#FFFFFF", "#B0000000", false, false, false, 50, 90, "center", "auto", "center", 94);
        string markup = clip.Cue?.Markup ?? "";
        string text = clip.Source.TextDocument?.Original ?? "";
        string settings = clip.Cue?.Settings ?? "";
        if (text.TrimStart('\uFEFF').StartsWith("WEBVTT", StringComparison.Ordinal))
        {
            // Group 1 captures an optional `::cue(.class)` selector and group 2 the declaration
            // body; each regex call is limited to one second.
            MatchCollection defaults = Regex.Matches(text, @"::cue(?:\(\.([\w-]+)\))?\s*\{([^}]*)\}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            string overrides = "";
            foreach (Match definition in defaults)
                if (!definition.Groups[1].Success || Regex.IsMatch(markup, @"<c\.[^>]*\b" + Regex.Escape(definition.Groups[1].Value) + @"\b", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))) overrides += ";" + definition.Groups[2].Value;
            style = Css(style, overrides);
            // Tags can only switch these flags on, never clear a flag set by CSS.
            style = style with { Bold = style.Bold || markup.Contains("<b>"), Italic = style.Italic || markup.Contains("<i>"), Underline = style.Underline || markup.Contains("<u>") };
            foreach (string setting in settings.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = setting.Split(':', 2);
                if (parts.Length != 2) continue;
                // Only the text before a comma is the value. For example, "position:30%,line-left"
                // gives X 30, and `anchor` below gives XAnchor "line-left".
                string value = parts[1].Split(',')[0];
                if (parts[0] == "position" && Percent(value) is double x) style = style with { X = x };
                if (parts[0] == "line" && Percent(value) is double y) style = style with { Y = y, YAnchor = "start" };
                if (parts[0] == "align") style = style with { Align = value };
                if (parts[0] == "size" && Percent(value) is double width) style = style with { BoxWidth = Math.Clamp(width, 1, 100) };
                string? anchor = parts[1].Split(',').ElementAtOrDefault(1);
                if (parts[0] == "position" && anchor is not null) style = style with { XAnchor = anchor };
                if (parts[0] == "line" && anchor is not null) style = style with { YAnchor = anchor };
            }
            // The text override, when present, feeds the row estimate in place of the cue text.
            if (applyPreviewProfile && UsesYouTube(clip)) style = YouTubePlacement(style, settings, clip.TextOverride ?? clip.Cue?.Text ?? "");
        }
        else if (markup.StartsWith("<", StringComparison.Ordinal) && !markup.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) && !text.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
        {
            // If either parse throws XmlException, the style keeps whatever was applied before the
            // failure.
            try
            {
                XElement element = XElement.Parse(markup);
                // Reads attributes from the element and all its descendants whose namespace
                // contains "styling". Unmapped names pass through as name:value, so a styling
                // `color` attribute still reaches `Css` as "color".
                string inline = string.Join(";", element.DescendantsAndSelf().Attributes().Where(a => a.Name.NamespaceName.Contains("styling")).Select(a => a.Name.LocalName switch { "fontFamily" => "font-family:" + a.Value, "fontSize" => "font-size:" + a.Value, "fontWeight" => "font-weight:" + a.Value, "fontStyle" => "font-style:" + a.Value, "textDecoration" => "text-decoration:" + a.Value, "backgroundColor" => "background-color:" + a.Value, _ => a.Name.LocalName + ":" + a.Value }));
                style = Css(style, inline);
                if (!text.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    // Looks for the region whose id equals the cue's settings string.
                    XElement? region = XDocument.Parse(text).Descendants().FirstOrDefault(e => e.Name.LocalName == "region" && e.Attributes().Any(a => a.Name.LocalName == "id" && a.Value == settings));
                    string? origin = region?.Attributes().FirstOrDefault(a => a.Name.LocalName == "origin")?.Value;
                    string? extent = region?.Attributes().FirstOrDefault(a => a.Name.LocalName == "extent")?.Value;
                    string[]? point = origin?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string[]? size = extent?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Both origin and extent need two percentage values, so pixel values skip
                    // region placement.
                    if (point is { Length: 2 } && size is { Length: 2 } && Percent(point[0]) is double left && Percent(point[1]) is double top && Percent(size[0]) is double width && Percent(size[1]) is double height)
                    {
                        string horizontal = region?.Attributes().FirstOrDefault(a => a.Name.LocalName == "textAlign")?.Value ?? "center";
                        string vertical = region?.Attributes().FirstOrDefault(a => a.Name.LocalName == "displayAlign")?.Value ?? "center";
                        // For example, origin "10% 80%", extent "80% 10%", textAlign center and
                        // displayAlign after give X 50, Y 90, YAnchor "end" and BoxWidth 80.
                        style = style with { X = horizontal == "start" ? left : horizontal == "end" ? left + width : left + width / 2, Y = vertical == "before" ? top : vertical == "after" ? top + height : top + height / 2, Align = horizontal, YAnchor = vertical == "before" ? "start" : vertical == "after" ? "end" : "center", BoxWidth = Math.Clamp(width, 1, 100) };
                    }
                }
            }
            catch (XmlException) { }
        }
        // Clamps X and Y to 0–100 and maps generic sans-serif names to Segoe UI. The styles
        // returned early above skip this step.
        return style with { X = Math.Clamp(style.X, 0, 100), Y = Math.Clamp(style.Y, 0, 100), Font = style.Font is "sansSerif" or "sans-serif" ? "Segoe UI" : style.Font };
    }
    /// <summary>
    /// Maps the cue onto a 32-column by 15-row grid, then scales the result into the area from 2%
    /// to 98%. Without both line and position settings, it pins the cue to the bottom centre at X
    /// 50, Y 98.
    /// </summary>
    private static CueStyle YouTubePlacement(CueStyle style, string settings, string text)
    {
        style = style with { Size = style.Size * 0.96, YouTubeBox = true, Align = "start", BoxWidth = 90 };
        if (!settings.Contains("line:", StringComparison.Ordinal) || !settings.Contains("position:", StringComparison.Ordinal)) return style with { X = 50, Y = 98, XAnchor = "center", YAnchor = "end" };
        // Width defaults to 60% when no size setting exists.
        double requested = 60;
        foreach (string part in settings.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            if (part.StartsWith("size:") && Percent(part[5..]) is double width) requested = width;
        // Worked example: X 10 and size 60 give column 4 and 19 columns, so the centre is 13.5.
        // Column 4 or less picks the start side, x becomes floor(400/32) = 12, and the final X is
        // 13.52.
        int requestedColumn = (int)Math.Floor(style.X * .32 + .5) + 1;
        int requestedColumns = Math.Max(1, (int)Math.Floor(requested * .32 + .5));
        double requestedCenter = requestedColumn + requestedColumns / 2.0;
        int side = requestedCenter is > 14 and < 18 ? 1 : requestedColumn <= 4 ? 0 : requestedColumn + requestedColumns >= 28 ? 2 : 1;
        double x = requestedCenter is > 14 and < 18 ? 50 : side switch { 0 => Math.Floor(100 * requestedColumn / 32.0), 2 => Math.Min(100, Math.Floor(100 * (requestedColumn + requestedColumns) / 32.0)), _ => Math.Floor(100 * requestedCenter / 32.0) };
        // Worked example: Y 90 gives row 13. Thirty characters over 19 columns need 2 rows, capped
        // at 15 − 13. Since 13 + 2 ≥ 13 the cue anchors at the end, y becomes 100, and the final Y
        // is 98.
        int requestedRow = Math.Clamp((int)Math.Ceiling(style.Y * .15 - .5), 0, 14);
        int rows = Math.Min(Math.Max(1, (int)Math.Ceiling(text.Length / (double)requestedColumns)), 15 - requestedRow);
        int line = requestedRow <= 2 ? 0 : requestedRow + rows >= 13 ? 2 : 1;
        double y = Math.Floor(100 * (requestedRow + line * rows / 2.0) / 15.0);
        return style with { X = 2 + .96 * x, Y = 2 + .96 * y, XAnchor = side switch { 0 => "start", 2 => "end", _ => "center" }, YAnchor = line switch { 0 => "start", 2 => "end", _ => "center" } };
    }
    /// <summary>
    /// Accepts only finite invariant-culture numbers followed by %. For example, "50%" gives 50,
    /// while "50" and "NaN%" give null.
    /// </summary>
    private static double? Percent(string value)
    {
        if (value.EndsWith('%') && double.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number)) return number;
        return null;
    }
    private static CueStyle Css(CueStyle style, string declarations)
    {
        // Declarations are applied in order, so later ones overwrite earlier ones and unknown
        // names are ignored. Font size is a percentage of 48 clamped to 8–300, so 150% gives 72.
        // Any weight other than bold or 700–900 clears Bold.
        foreach (string declaration in declarations.Split(';'))
        {
            string[] parts = declaration.Split(':', 2);
            if (parts.Length != 2) continue;
            string name = parts[0].Trim(), value = parts[1].Trim();
            style = name switch
            {
                "color" => style with { Color = value },
                "background-color" => style with { Background = value },
                "font-family" => style with { Font = value.Split(',')[0].Trim([' ', '"', '\'']) },
                "font-size" when Percent(value) is double p => style with { Size = Math.Clamp(48.0 * p / 100, 8, 300) },
                "font-weight" => style with { Bold = value is "bold" or "700" or "800" or "900" },
                "font-style" => style with { Italic = value == "italic" },
                "text-decoration" => style with { Underline = value.Contains("underline", StringComparison.Ordinal) },
                _ => style
            };
        }
        return style;
    }
}
