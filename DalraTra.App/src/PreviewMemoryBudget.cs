namespace DalraTra.App;

/// <summary>
/// The RAM the paused-frame cache may hold: at most 1 GiB, and never so much that less than 20 % of
/// the machine's memory stays free. Frames the cache already holds count as free memory, since
/// evicting them gives it back.
/// </summary>
internal static class PreviewMemoryBudget
{
    private const long Ceiling = 1L << 30;

    /// <summary>
    /// Ordinary navigation keeps half of the ceiling; an explicit preload may use all of it, so
    /// preloaded frames do not crowd out the frames navigation reads ahead.
    /// </summary>
    internal static long Current(long cachedBytes = 0, bool preloaded = false)
    {
        var memory = GC.GetGCMemoryInfo();
        long total = memory.TotalAvailableMemoryBytes;
        // MemoryLoadBytes is what the whole machine uses; what is left plus our own frames is what
        // the cache could occupy without touching the reserve.
        long free = Math.Max(0, total - memory.MemoryLoadBytes) + Math.Max(0, cachedBytes);
        long room = free - total / 5;
        return Math.Clamp(room, 0, preloaded ? Ceiling : Ceiling / 2);
    }
}
