/*
 * ExportColor decides whether a timeline needs HDR output, which bit depths and encoders fit it,
 * and builds FFmpeg filter text that converts a source into PQ BT.2020 or widens 8-bit pixel
 * expressions to 16 bits. ExportDelivery records the state of each target file when it is
 * constructed, before rendering. Publish then runs after the completed folder is filled: it
 * rejects targets that changed, moves existing files into a recovery folder and moves finished
 * renders into place. If a move fails, it undoes the moves in reverse order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

/// <summary>Color modes, HDR capabilities, and delivery packaging.</summary>
public static class ExportColor
{
    public const double MinimumReferenceWhite = 80;
    public const double MaximumReferenceWhite = 1000;
    public const string HdrTags =
        "setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=bt2020nc:range=limited";

    /// <summary>
    /// NaN and infinities fail, and both bounds are inclusive, so 80 and 1000 pass while 79.9
    /// fails.
    /// </summary>
    public static bool ValidReferenceWhite(double value) =>
        double.IsFinite(value) && value is >= MinimumReferenceWhite and <= MaximumReferenceWhite;

    /// <summary>
    /// Audio-only clips never count; a generated clip counts only when it also sets an HDR white
    /// level or HDR light.
    /// </summary>
    public static bool HasHdr(ProjectTimeline timeline) =>
        timeline.ColorMode == ExportColorMode.Hdr ||
        timeline.AllClips.Any(c => !c.AudioOnly &&
            (c.Source.Color?.IsHdr == true ||
             c.Appearance?.LocalLight is not null ||
             (GeneratedHdr.IsGenerated(c) && (c.Appearance?.HdrWhiteNits != null || c.Appearance?.HdrLight is not null))));

    public static bool SupportsHdr(VideoEncoder encoder) =>
        encoder is VideoEncoder.H265 or VideoEncoder.H265Nvidia or VideoEncoder.Av1Nvidia;

    /// <summary>
    /// 12-bit is offered only for a visual clip with an HDR source of at least 12 bits, local
    /// light, or generated HDR; a 10-bit HDR source alone yields [10].
    /// </summary>
    public static int[] Depths(ProjectTimeline timeline) =>
        timeline.AllClips.Any(c => !c.AudioOnly &&
            ((c.Source.Color is { IsHdr: true, BitDepth: >= 12 }) || c.Appearance?.LocalLight is not null ||
             GeneratedHdr.Enabled(timeline, c))) ? [10, 12] : [10];
    /// <summary>
    /// Any depth other than 10 or 12 is unsupported, and 12 needs the software H265 encoder, so
    /// (H265Nvidia, 12) is false.
    /// </summary>
    public static bool SupportsDepth(VideoEncoder encoder, int depth) =>
        depth == 10 ? SupportsHdr(encoder) : depth == 12 && encoder == VideoEncoder.H265;

    /// <summary>
    /// When light is measured after encoding, the content light level side data is deleted here.
    /// </summary>
    internal static string FinalHdrTags(VideoExportOptions options) =>
        HdrTags + (options.MeasureHdrLightAfterEncoding
            ? ",sidedata=mode=delete:type=CONTENT_LIGHT_LEVEL" : "");

    /// <summary>
    /// Unknown or missing primaries fall back to bt2020 for HDR sources and bt709 otherwise.
    /// </summary>
    internal static string SourcePrimaries(VideoColor? color) => color?.Primaries switch
    {
        "bt709" => "bt709", "bt2020" => "bt2020", "smpte170m" => "smpte170m",
        "smpte240m" => "smpte240m", "bt470m" => "bt470m", "bt470bg" => "bt470bg",
        "smpte431" => "smpte431", "smpte432" => "smpte432", _ => color?.IsHdr == true ? "bt2020" : "bt709",
    };

    public static string ToHdr(MediaAsset source, double referenceWhiteNits = GeneratedHdr.ReferenceWhite)
    {
        // 10,000 nits is the PQ ceiling, so larger or non-finite values are rejected before any
        // filter text is built.
        if (!double.IsFinite(referenceWhiteNits) || referenceWhiteNits is < 1 or > 10_000)
            throw new ArgumentOutOfRangeException(nameof(referenceWhiteNits));
        var color = source.Color;
        // Stills, titles, graphics and GBR/RGB sources take the RGB path, which forces the gbr
        // matrix, full range and an sRGB transfer fallback.
        bool rgb = source.Kind is MediaKind.Image or MediaKind.Title or MediaKind.Graphic ||
                    color?.Matrix is "gbr" or "rgb" || color?.PixelFormat?.StartsWith("gbr", StringComparison.Ordinal) == true;
        string primaries = ExportColor.SourcePrimaries(color);
        string transfer = color?.Transfer switch
        {
            "smpte2084" => "smpte2084", "arib-std-b67" => "arib-std-b67",
            "iec61966-2-1" => "iec61966-2-1", _ => rgb ? "iec61966-2-1" : "bt709",
        };
        string matrix = rgb ? "gbr" : color?.Matrix switch
        {
            "bt2020nc" => "bt2020nc", "bt2020c" => "bt2020c", "smpte170m" => "smpte170m",
            "bt470bg" => "bt470bg", "bt709" => "bt709", _ => color?.IsHdr == true ? "bt2020nc" : "bt709",
        };
        // The `is` pattern binds before `||`, so only a pc or jpeg range makes a non-RGB source
        // full range.
        string range = rgb || color?.Range is "pc" or "jpeg" ? "full" : "limited";
        // Invariant formatting keeps a dot decimal separator and drops trailing zeros, e.g. 203.5
        // gives npl=203.5, never 203,5.
        string tonemap = $"zscale=pin={primaries}:tin={transfer}:min={matrix}:rin={range}" +
            $":p=bt2020:t=smpte2084:m=gbr:r=full:npl={referenceWhiteNits.ToString("0.#########", CultureInfo.InvariantCulture)}";
        // Ends with a comma, so the caller must append the next filter after the returned text.
        string tags = "setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=gbr:range=full:alpha_mode=straight,";
        if (!rgb) return $"{tonemap},format=gbrap16le,{tags}";
        // Tonemap colour and alpha independently so alpha is not treated as colour.
        string prefix = "hdr" + Guid.NewGuid().ToString("N");
        // Alpha is split off first and colour alpha is forced to its maximum, so the tonemap never
        // alters alpha. mergeplanes then takes planes 0–2 from the colour stream and plane 3 from
        // plane 0 of the alpha stream.
        return $"format=gbrap16le,split[{prefix}rgb][{prefix}a];[{prefix}a]alphaextract[{prefix}alpha];" +
            $"[{prefix}rgb]format=rgba64le,lutrgb=a=maxval,{tonemap},format=gbrap16le[{prefix}colour];" +
            $"[{prefix}colour][{prefix}alpha]mergeplanes=map0s=0:map0p=0:map1s=0:map1p=1:map2s=0:map2p=2:map3s=1:map3p=0:format=gbrap16le,{tags}";
    }

    /// <summary>
    /// Rescales an 8-bit expression to 16 bits. Each r(), g(), b() or alpha() call is divided by
    /// 257 and the whole result is multiplied by 257 (255×257 = 65535). For example, "r(X,Y)+1"
    /// becomes "257*((r(X,Y)/257)+1)".
    /// </summary>
    internal static string WideExpression(string expression)
    {
        string Normalize(string value)
        {
            var output = new StringBuilder();
            int copied = 0;
            foreach (Match match in Regex.Matches(value, @"\b(?:r|g|b|alpha)\(")) {
                // Calls nested inside an already copied call are skipped here because the
                // recursive Normalize of its arguments handles them.
                if (match.Index < copied) continue;
                int depth = 1, index = match.Index + match.Length;
                for (; index < value.Length && depth > 0; index++)
                    if (value[index] == '(') depth++; else if (value[index] == ')') depth--;
                // A call without its closing parenthesis makes the scan run off the end, leaving
                // depth above zero.
                if (depth != 0) throw new InvalidDataException("Unbalanced effect expression.");
                output.Append(value[copied..match.Index]).Append('(').Append(match.Value)
                    .Append(Normalize(value[(match.Index + match.Length)..(index - 1)])).Append(")/257)");
                copied = index;
            }
            return output.Append(value[copied..]).ToString();
        }
        return "257*(" + Normalize(expression) + ")";
    }
}

/// <summary>Publication holds previously observed targets so a long render cannot overwrite
/// files that appeared after the precheck.</summary>
public sealed class ExportDelivery
{
    private readonly string root;
    /// <summary>
    /// Maps each target name to its length and UTC write time, or to null when the file did not
    /// exist at construction.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Modified)?> targets;
    public bool RecoveryRequired { get; private set; }
    public string[] Existing => targets.Where(t => t.Value is not null).Select(t => Path.Combine(root, t.Key)).ToArray();

    public ExportDelivery(string folder, IEnumerable<string> names, IEnumerable<string> sources)
    {
        root = Path.GetFullPath(folder);
        var inputs = sources.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        targets = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names)
        {
            // Only bare file names are accepted, so "sub/out.mp4" or a blank name is rejected.
            if (name != Path.GetFileName(name) || string.IsNullOrWhiteSpace(name))
                throw new IOException("Invalid export filename.");
            string path = Path.Combine(root, name);
            // Sources are compared as full paths ignoring case, so a target that resolves to an
            // input file is refused.
            if (inputs.Contains(path))
                throw new IOException("Eine Quelldatei darf nicht mit dem Export überschrieben werden: " + path);
            // Dictionary.Add throws on a duplicate name, compared ignoring case.
            targets.Add(name, Stamp(path));
        }
    }
    private static (long Length, DateTime Modified)? Stamp(string path)
    {
        // A directory or link at the target path is refused outright; a missing file yields null.
        if (Directory.Exists(path)) throw new IOException("Export target is a directory: " + path);
        var info = new FileInfo(path);
        if (!info.Exists) return null;
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Export target is a link: " + path);
        return (info.Length, info.LastWriteTimeUtc);
    }

    public void Publish(string completedFolder, string recoveryFolder)
    {
        // Every target is checked before anything moves, so a single failed check leaves all files
        // untouched.
        foreach (var (name, stamp) in targets)
        {
            if (!File.Exists(Path.Combine(completedFolder, name)))
                throw new IOException("Missing completed export: " + name);
            var current = Stamp(Path.Combine(root, name));
            // Nullable tuple equality fails if a file appeared, vanished, or changed length or
            // write time since construction.
            if (current != stamp)
                throw new IOException("Das Exportziel wurde während des Renderns verändert: " + name);
        }
        Directory.CreateDirectory(recoveryFolder);
        var backedUp = new List<string>();
        var promoted = new List<string>();
        try
        {
            foreach (var (name, stamp) in targets)
            {
                string final = Path.Combine(root, name);
                if (stamp is not null)
                {
                    // The two-argument File.Move does not overwrite, so a same-named file already
                    // in the recovery folder aborts publishing.
                    File.Move(final, Path.Combine(recoveryFolder, name));
                    backedUp.Add(name);
                }
                File.Move(Path.Combine(completedFolder, name), final);
                promoted.Add(name);
            }
        }
        catch
        {
            // Rollback runs in reverse. Failed moves set RecoveryRequired instead of throwing, so
            // the remaining files are still restored.
            foreach (string name in promoted.AsEnumerable().Reverse())
            {
                try { File.Move(Path.Combine(root, name), Path.Combine(completedFolder, name)); }
                catch (IOException) { RecoveryRequired = true; }
                catch (UnauthorizedAccessException) { RecoveryRequired = true; }
            }
            foreach (string name in backedUp.AsEnumerable().Reverse())
            {
                try { File.Move(Path.Combine(recoveryFolder, name), Path.Combine(root, name)); }
                catch (IOException) { RecoveryRequired = true; }
                catch (UnauthorizedAccessException) { RecoveryRequired = true; }
            }
            // If anything could not be restored, a new error names the recovery folder; otherwise
            // the original exception is rethrown.
            if (RecoveryRequired)
                throw new IOException("Exportdateien konnten nicht vollständig zurückgesetzt werden. Sicherungen bleiben hier erhalten: " + recoveryFolder);
            throw;
        }
    }
}

/// <summary>
/// Detail holds the text that goes with the availability result for that encoder.
/// </summary>
public sealed record EncoderAvailability(VideoEncoder Encoder, bool Available, string Detail);
