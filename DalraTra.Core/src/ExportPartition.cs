namespace DalraTra.Core;

/// <summary>Cuts the export timeline into whole frames, sections and windows.</summary>
internal static class ExportPartition
{
    /// <summary>
    /// The frame a time falls on: the nearest frame, halves away from zero as FFmpeg's fps filter
    /// rounds. A clip from Start to End covers the frames At(Start) up to, not including, At(End).
    /// </summary>
    internal static long At(double seconds, int fps) => (long)Math.Round(seconds * fps, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Splits sections where they cross a multiple of MaximumSectionSeconds, so no piece spans two
    /// of those windows; e.g. at 30 fps a section from frame 53,000 to 55,000 becomes 53,000-54,000
    /// and 54,000-55,000.
    /// </summary>
    internal static IEnumerable<HybridHdrPipeline.Section> Split(IEnumerable<HybridHdrPipeline.Section> sections, int fps)
    {
        long limit = (long)fps * BoundedHdrExport.MaximumSectionSeconds;
        foreach (var section in sections)
            for (long start = section.Start, next; start < section.End; start = next)
            {
                next = Math.Min(section.End, (start / limit + 1) * limit);
                yield return section with { Start = start, End = next };
            }
    }

    /// <summary>
    /// Windows from frame 0 to the end frame, cut at every given time inside the timeline; a span
    /// longer than maximumSeconds is cut again into pieces of at most that length.
    /// </summary>
    internal static ExportWindow[] Windows(double end, int fps, IEnumerable<double> cuts, int maximumSeconds)
    {
        long total = At(end, fps), limit = (long)fps * maximumSeconds;
        long[] edges = [.. cuts.Select(c => At(c, fps)).Where(f => f > 0 && f < total).Append(0).Append(total).Distinct().Order()];
        var windows = new List<ExportWindow>();
        for (int i = 0; i + 1 < edges.Length; i++)
            for (long start = edges[i]; start < edges[i + 1]; start += limit)
                windows.Add(new(start, Math.Min(limit, edges[i + 1] - start)));
        return [.. windows];
    }
}
