namespace DalraTra.App;

using System;
using System.Threading;
using System.Threading.Tasks;
using DalraTra.Core;

/// 1.2 safety net state for autosave and persisted assets share one write gate.
internal sealed class RecoveryCheckpoint
{
    /// Thirty seconds bounds possible loss while respecting project usability.
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One permit is shared by periodic saves and pauses, so at most one of them writes at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Counts open pauses; raised before a pause waits on the gate so autosaves starting meanwhile
    /// back off.
    /// </summary>
    private int pauses;
    internal bool IsPaused => Volatile.Read(ref pauses) > 0;
    internal string? Signature { get; private set; }

    internal bool HasChanges(StudioProject project, string? manuallySavedSignature)
    {
        string current = ProjectContent.Signature(project);
        // Either match means nothing is pending: the last autosave or the caller's manual save
        // already holds this content.
        return current != Signature && current != manuallySavedSignature;
    }

    /// Skips contended periodic saves and aborts work that entered a pause window.
    internal async Task<bool> SaveAsync(StudioProject project, Func<StudioProject, Task> write)
    {
        // A zero timeout skips this tick rather than queueing behind a pause or another save.
        if (IsPaused || !await gate.WaitAsync(0).ConfigureAwait(true))
        {
            return false;
        }
        try
        {
            // A pause may have begun between the first check and taking the gate; it then waits
            // for this release, so bail out.
            if (IsPaused)
            {
                return false;
            }
            await WriteAsync(project, write).ConfigureAwait(true);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task WriteAsync(StudioProject project, Func<StudioProject, Task> write)
    {
        // The signature is taken before the write, so if the write throws, Signature keeps its old
        // value.
        string signature = ProjectContent.Signature(project);
        await write(project).ConfigureAwait(true);
        Signature = signature;
    }

    /// Prevents autosave from replacing one project between deletion and re-import.
    internal async Task<Pause> PauseAsync()
    {
        // Incremented before waiting so IsPaused turns true even while an autosave still holds the
        // gate.
        Interlocked.Increment(ref pauses);
        await gate.WaitAsync().ConfigureAwait(true);
        return new Pause(this);
    }

    internal sealed class Pause : IDisposable
    {
        private readonly RecoveryCheckpoint owner;
        private bool disposed;

        public Pause(RecoveryCheckpoint owner) => this.owner = owner;

        internal Task SaveAsync(StudioProject project, Func<StudioProject, Task> write)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Writes without taking the gate, because this pause already holds it.
            return owner.WriteAsync(project, write);
        }

        public void Dispose()
        {
            // A second Dispose must not release the gate twice.
            if (disposed)
            {
                return;
            }
            disposed = true;
            Interlocked.Decrement(ref owner.pauses);
            owner.gate.Release();
        }
    }
}
