namespace DalraTra.Core;

/// <summary>
/// One progress line of the AI worker. It crosses the process boundary as JSON on stdout, so it
/// must round-trip through System.Text.Json. Stage is one of loading, processing, hdr-measuring,
/// hdr-metadata, checking, complete or error; Detail carries the error text, the completion report
/// or, while measuring HDR light, the expected frame count.
/// </summary>
public sealed record AiUpscaleProgress(string Stage, long Frames = 0, double Seconds = 0, string? Detail = null)
{
    /// <summary>Decoding route of the HDR measurement: "nvdec-cpu" or "cpu".</summary>
    public string? Backend { get; init; }
}
