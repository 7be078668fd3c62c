using System.Globalization;

namespace DalraTra.Core;

/// <summary>
/// What an AI job derives from its request and the probed source before any process starts: the
/// span to read, the output colour tags and the pixel conversions around the native effect, which
/// works on full-range 10-bit RGB (gbrp10le) at the source size in and the target size out.
/// </summary>
public sealed record AiUpscalePlan(AiUpscaleRequest Request, MediaAsset Media)
{
    public bool Image => Media.Kind == MediaKind.Image;
    public bool SourceHdr => Media.Color?.IsHdr == true;
    /// <summary>Video leaves as HDR10 when the source is PQ/HLG or conversion was asked for; images stay SDR PNG.</summary>
    public bool Hdr => !Image && (SourceHdr || Request.ConvertSdrToHdr);
    /// <summary>The requested length, or the rest of the source after Start; zero for an image.</summary>
    public double Duration => Image ? 0 : Request.Duration ?? Media.Duration!.Value.TotalSeconds - Request.Start;
    /// <summary>The source's average frame rate, written out as the constant output rate.</summary>
    public string Rate => Image ? "1" : Media.FrameRate!.Value.ToString("0.########", CultureInfo.InvariantCulture);
    // FFmpeg's names, compared verbatim with what ffprobe reports for the result.
    public string Primaries => Hdr ? "bt2020" : "bt709";
    public string Transfer => Hdr ? "smpte2084" : "bt709";
    public string Matrix => Hdr ? "bt2020nc" : "bt709";

    /// <summary>
    /// Source to gbrp10le at the source size. HDR output goes through the project's PQ/BT.2020
    /// conversion, which lifts SDR to the requested reference white; SDR video keeps BT.709.
    /// </summary>
    public string DecodeFilter
    {
        get
        {
            if (Image) return "format=gbrp10le";
            if (Hdr) return ExportColor.ToHdr(Media, Request.ReferenceWhiteNits) + "format=gbrp10le";
            var color = Media.Color;
            // Unknown tags are read as limited-range BT.709, as everywhere else in the export.
            var matrix = color?.Matrix is "bt709" or "smpte170m" or "bt470bg" or "bt2020nc" ? color.Matrix : "bt709";
            var transfer = color?.Transfer == "iec61966-2-1" ? "iec61966-2-1" : "bt709";
            var range = color?.Range is "pc" or "jpeg" ? "full" : "limited";
            return $"zscale=pin={ExportColor.SourcePrimaries(color)}:tin={transfer}:min={matrix}:rin={range}:p=bt709:t=bt709:m=gbr:r=full,format=gbrp10le";
        }
    }

    /// <summary>
    /// Target-size gbrp10le to what the encoder takes: 16-bit RGB for PNG, otherwise limited-range
    /// 10-bit 4:2:0 in the output matrix; primaries and transfer are already those of the output.
    /// zscale must hand over planar YUV itself: asked for p010le directly, it would pass RGB on and
    /// leave the matrix to a BT.601 conversion.
    /// </summary>
    public string EncodeFilter => Image ? "format=rgb48le" : $"zscale=min=gbr:rin=full:m={Matrix}:r=limited,format=yuv420p10le,format=p010le";

    public static AiUpscalePlan Create(AiUpscaleRequest request, MediaAsset media)
    {
        if (media.Kind is not (MediaKind.Video or MediaKind.Image) || media.Width is not > 0 || media.Height is not > 0)
            throw new InvalidDataException("KI-Upscaling benötigt ein Video oder Bild mit bekannter Bildgröße.");
        if (media.Kind == MediaKind.Video && (media.FrameRate is not > 0 || (request.Duration is null && media.Duration is null)))
            throw new InvalidDataException("Bildrate oder Dauer der Quelle ist unbekannt.");
        ValidateDimensions(media.Width.Value, media.Height.Value, request.Width, request.Height);
        return new(request, media);
    }

    /// <summary>
    /// Every frame is held as six bytes per pixel in one array, so each size must be positive and
    /// small enough for that buffer.
    /// </summary>
    public static void ValidateDimensions(int width, int height, int outWidth, int outHeight)
    {
        if (width <= 0 || height <= 0 || outWidth <= 0 || outHeight <= 0 ||
            (long)width * height * 6 > Array.MaxLength || (long)outWidth * outHeight * 6 > Array.MaxLength)
            throw new ArgumentOutOfRangeException(nameof(outWidth), "Ungültige Bildgröße für KI-Upscaling.");
    }
}
