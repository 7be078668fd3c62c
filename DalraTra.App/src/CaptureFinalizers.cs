namespace DalraTra.App;

/// <summary>
/// Finishing work of takes retired while recording goes on (a source switched to another window).
/// Each track holds a bounded number of such finishes, so a source switching again and again
/// cannot pile up background work; ending the session waits for all of them.
/// </summary>
internal sealed class CaptureFinalizers
{
    /// <summary>One retiring take per track at a time.</summary>
    private const int PerTrack = 1;
    private readonly Dictionary<Guid, List<Task>> running = [];

    public bool HasCapacity(Guid trackId)
    {
        Prune();
        return !running.TryGetValue(trackId, out var tasks) || tasks.Count < PerTrack;
    }

    public void Add(Guid trackId, Task finishing)
    {
        Prune();
        if (!running.TryGetValue(trackId, out var tasks)) running[trackId] = tasks = [];
        tasks.Add(finishing);
    }

    /// <summary>Waits until every finish added so far, and any added meanwhile, has completed.</summary>
    public async Task DrainAsync()
    {
        while (running.Values.SelectMany(tasks => tasks).ToArray() is { Length: > 0 } pending)
        {
            await Task.WhenAll(pending);
            Prune();
        }
    }

    private void Prune()
    {
        foreach (var (track, tasks) in running.ToArray())
        {
            tasks.RemoveAll(task => task.IsCompleted);
            if (tasks.Count == 0) running.Remove(track);
        }
    }
}
