/*
 * Keeps a JSON journal of recordings held in a fallback buffer folder and copies them onto the
 * primary recording folder. A background loop from Start, or direct CopyPassAsync calls, copies
 * live files in bounded slices into a hidden partial file. It re-verifies closed files byte by
 * byte, renames the partial into place and marks the entry copied. Release then deletes the
 * buffered original once the target still matches. The immutable journal record is replaced under
 * gate and saved after each change, while per-file byte progress stays only in memory. The
 * expected order is Create or Open, then Track and CompleteFile as recording proceeds, Start,
 * Finish, Release on Completed entries, and DisposeAsync.
 */
using System.Text;
using System.Text.Json;

namespace DalraTra.Core;

/// <summary>
/// Copies recordings from a protected fallback buffer onto the recording drive.
/// It never replaces an unconfirmed destination and releases the buffered original
/// only after the journal records the verified copy.
/// </summary>
public sealed class CaptureStorageBuffer : IAsyncDisposable
{
    /// <summary>
    /// Guards journal, progress, available and error; the journal record is never mutated in place
    /// but swapped for a new copy, so readers holding the old reference keep a consistent snapshot.
    /// </summary>
    private readonly object gate = new();
    private readonly SemaphoreSlim work = new(1, 1);
    /// <summary>
    /// Keyed by source path. Position is the byte count appended to the partial for a live file,
    /// Closed is the byte count verified for a closed file, and Copied is the source length seen on
    /// the latest pass. It is not persisted, so after Open every count starts at zero and
    /// verification begins from byte 0.
    /// </summary>
    private readonly Dictionary<string, (long Position, long Closed, long Copied)> progress =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Held open with FileShare.None until DisposeAsync, so another attempt to open the same
    /// .running file fails while this instance lives.
    /// </summary>
    private readonly FileStream lease;
    private readonly string journalPath;
    private CaptureStorageJournal journal;
    private bool available = true;
    private Task? worker;
    private string? error;
    /// <summary>
    /// Set only by Open; like Finished it limits copying to closed files, because a recording left
    /// unclosed by an earlier run is not expected to be completed.
    /// </summary>
    private bool recovered;

    public string BufferFolder => journal.Buffer;
    public string PrimaryFolder => journal.Primary;
    public string JournalPath => journalPath;
    public CaptureStorageFile[] Completed
    {
        // Copied but not yet released entries are exactly the ones Release will act on.
        get { lock (gate) return journal.Files.Where(f => f.Copied && !f.Released).ToArray(); }
    }
    public CaptureStorageStatus Status
    {
        get
        {
            lock (gate)
            {
                // After finishing or recovery, unclosed files are excluded from the counts because
                // CopyAllowed no longer copies them; they are reported separately as the abandoned
                // count.
                var finished = journal.Finished || recovered;
                var open = journal.Files.Where(f => !f.Released && (!finished || f.Closed)).ToArray();
                return new CaptureStorageStatus(available, journal.Failovers, journal.Returns,
                    open.Count(f => !f.Copied),
                    open.Sum(f => progress.TryGetValue(f.Source, out var p) ? f.Copied ? p.Copied : f.Closed ? p.Closed : p.Position : 0),
                    open.Sum(f => progress.TryGetValue(f.Source, out var p) ? p.Copied : 0),
                    error, finished, finished ? journal.Files.Count(f => !f.Closed && !f.Released) : 0,
                    // Live streams still being copied come first, then closed originals under
                    // verification, then copied files waiting for their release.
                    open.Length == 0 ? CaptureStorageTransferPhase.None
                    : !available && error is not null ? CaptureStorageTransferPhase.Failed
                    : open.Any(f => !f.Copied && !f.Closed) ? CaptureStorageTransferPhase.Moving
                    : open.Any(f => !f.Copied) ? CaptureStorageTransferPhase.Confirming
                    : CaptureStorageTransferPhase.Finalizing);
            }
        }
    }

    /// <summary>
    /// The path is made absolute so JournalPath and the .running lease name do not depend on the
    /// current directory.
    /// </summary>
    private CaptureStorageBuffer(string path, CaptureStorageJournal data)
    {
        journalPath = Path.GetFullPath(path);
        journal = data;
        // Restoring availability from the journal keeps SetAvailable from counting an extra
        // failover or return after a reopen.
        available = data.PrimaryAvailable;
        Directory.CreateDirectory(Path.GetDirectoryName(journalPath)!);
        lease = new FileStream(journalPath + ".running", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Before Finish in a fresh session both live and closed files are copied; afterwards, or after
    /// Open, only closed ones are.
    /// </summary>
    private bool CopyAllowed(CaptureStorageFile f) =>
        !f.Copied && !f.Released && (!journal.Finished && !recovered || f.Closed);

    /// <summary>
    /// Rejects relative paths, identical folders and folders nested inside each other, and
    /// optionally folders on the same volume.
    /// </summary>
    public static void ValidateFolders(string primary, string buffer, bool checkDifferentVolume = true)
    {
        if (!Path.IsPathFullyQualified(primary) || !Path.IsPathFullyQualified(buffer))
            throw new IOException("Bitte vollständige Aufnahme- und Ersatzordner wählen. / Choose absolute recording and fallback folders.");
        primary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(primary));
        buffer = Path.TrimEndingDirectorySeparator(Path.GetFullPath(buffer));
        // Appending the separator before StartsWith prevents false matches such as D:\Rec against
        // D:\Recordings.
        if (primary.Equals(buffer, StringComparison.OrdinalIgnoreCase) ||
            primary.StartsWith(buffer + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            buffer.StartsWith(primary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Aufnahme- und Ersatzordner müssen voneinander getrennt sein. / Recording and fallback folders must be separate.");
        if (checkDifferentVolume)
        {
            // A null volume is treated as unreachable, and volumes are compared by their Path.
            var p = StorageVolume.Read(primary);
            var b = StorageVolume.Read(buffer);
            if (p is null || b is null)
                throw new IOException("Beide Laufwerke müssen beim Einrichten erreichbar sein. / Both drives must be available during setup.");
            if (p.Path.Equals(b.Path, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Der Ersatzordner muss auf einem anderen Laufwerk liegen. / Choose a fallback folder on a different drive.");
        }
    }

    public static CaptureStorageBuffer Create(string primary, string fallbackRoot, string journalDirectory,
        bool checkDifferentVolume = true)
    {
        ValidateFolders(primary, fallbackRoot, checkDifferentVolume);
        string id = Guid.NewGuid().ToString("N");
        // The buffer folder name combines the primary folder's last segment with the first 8 hex
        // digits of the new id, so every Create gets its own buffer.
        string buffer = Path.Combine(Path.GetFullPath(fallbackRoot), Path.GetFileName(primary) + " · Schutzpuffer-" + id[..8]);
        Directory.CreateDirectory(buffer);
        // The marker file is written into the primary folder with its own name as content; each
        // copy pass reads it back to confirm that this same drive is mounted. CreateNew makes
        // creation fail if the file already exists.
        string marker = ".albenia-storage-" + id;
        using (var s = new FileStream(Path.Combine(primary, marker), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            s.Write(Encoding.UTF8.GetBytes(marker));
            s.Flush(flushToDisk: true);
        }
        var data = new CaptureStorageJournal(Path.GetFullPath(primary), buffer, [], marker, 0, 0, false, true);
        var created = new CaptureStorageBuffer(Path.Combine(journalDirectory, id + ".json"), data);
        // If the first save fails, the lease handle is closed before rethrowing so the .running
        // file is not held.
        try { created.Save(); return created; }
        catch { created.lease.Dispose(); throw; }
    }

    /// <summary>
    /// Loads a journal written earlier and checks its size, entry count, folders, marker name and
    /// every stored path before trusting it.
    /// </summary>
    public static CaptureStorageBuffer Open(string path)
    {
        // A storage journal indexes open recordings. Refuse an oversized local
        // sidecar instead of asking the parser to allocate for it.
        if (new FileInfo(path).Length > 16_000_000)
            throw new InvalidDataException("Capture storage journal is too large.");
        var data = JsonSerializer.Deserialize<CaptureStorageJournal>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Invalid capture storage journal.");
        if (data.Files is null || data.Files.Length > 20000)
            throw new InvalidDataException("Invalid capture storage entries.");
        // The volume check is skipped because the primary drive may be missing at recovery time;
        // the copy loop handles that case.
        ValidateFolders(data.Primary, data.Buffer, checkDifferentVolume: false);
        if (string.IsNullOrEmpty(data.Marker) || Path.GetFileName(data.Marker) != data.Marker ||
            !data.Marker.StartsWith(".albenia-storage-", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid capture volume marker.");
        // Each source must sit directly in the buffer folder, and each target and partial directly
        // in the primary folder, with partial names carrying the transfer prefix.
        foreach (var f in data.Files)
            if (!SameFolder(f.Source, data.Buffer) || !SameFolder(f.Target, data.Primary) ||
                !SameFolder(f.Partial, data.Primary) ||
                !Path.GetFileName(f.Partial).StartsWith(".albenia-transfer-", StringComparison.Ordinal))
                throw new InvalidDataException("Capture storage journal contains an unexpected path.");
        return new CaptureStorageBuffer(path, data) { recovered = true };
    }

    /// <summary>
    /// Compares the immediate parent only: for folder D:\Buf, D:\Buf\a.ts matches but
    /// D:\Buf\sub\a.ts does not; case is ignored.
    /// </summary>
    private static bool SameFolder(string path, string folder) =>
        Path.GetDirectoryName(Path.GetFullPath(path))!.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The journal is written to a .tmp file, flushed to disk and then moved over the journal, so a
    /// crash leaves either the old or the new journal whole.
    /// </summary>
    private void Save()
    {
        var temp = journalPath + ".tmp";
        using (var s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(s, journal);
            s.Flush(flushToDisk: true);
        }
        File.Move(temp, journalPath, overwrite: true);
    }

    public void Track(CaptureFiles files)
    {
        lock (gate)
        {
            // Only the path of each original is used; paths already in the journal are skipped,
            // compared without case, and one Save covers the whole batch.
            foreach (var (path, _, _) in files.Originals())
            {
                if (!SameFolder(path, journal.Buffer))
                    throw new IOException("Recording is outside its protected buffer.");
                if (journal.Files.Any(f => f.Source.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    continue;
                journal = journal with
                {
                    Files =
                    [
                        .. journal.Files,
                        new CaptureStorageFile(path, Path.Combine(journal.Primary, Path.GetFileName(path)),
                            Path.Combine(journal.Primary, ".albenia-transfer-" + Guid.NewGuid().ToString("N") + ".partial"),
                            false, false, false, 0, 0, 0)
                    ]
                };
            }
            Save();
        }
    }
    /// <summary>
    /// Registers the path if it is unknown, then records Closed with the file's length and
    /// last-write ticks. CopyFilePass and Release later use that snapshot to detect a changed
    /// original.
    /// </summary>
    public void CompleteFile(string path)
    {
        lock (gate)
        {
            var file = journal.Files.FirstOrDefault(f => f.Source.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (file is null)
            {
                if (!SameFolder(path, journal.Buffer)) throw new IOException("Recording is outside its protected buffer.");
                file = new CaptureStorageFile(path, Path.Combine(journal.Primary, Path.GetFileName(path)),
                    Path.Combine(journal.Primary, ".albenia-transfer-" + Guid.NewGuid().ToString("N") + ".partial"),
                    false, false, false, 0, 0, 0);
                journal = journal with { Files = [.. journal.Files, file] };
            }
            var info = new FileInfo(path);
            if (!info.Exists) throw new IOException("Completed recording is missing.");
            // Record value equality finds the entry that was just looked up or added.
            journal = journal with { Files = journal.Files.Select(f => f == file
                ? f with { Closed = true, Length = info.Length, Modified = info.LastWriteTimeUtc.Ticks } : f).ToArray() };
            Save();
        }
    }
    /// <summary>
    /// After Finish only closed files are copied further, and Status reports unclosed, unreleased
    /// files as abandoned.
    /// </summary>
    public void Finish()
    {
        lock (gate) { journal = journal with { Finished = true }; Save(); }
    }

    /// <summary>
    /// Forgets an unclosed recording whose file no longer exists.
    /// Closed recordings are never removed here.
    /// </summary>
    public async Task ForgetConvertedFileAsync(string path)
    {
        // The work semaphore serialises calls to this method; the path is matched exactly, with
        // case, and only against unclosed entries.
        await work.WaitAsync();
        try
        {
            CaptureStorageFile? file;
            lock (gate)
                file = journal.Files.FirstOrDefault(f => f.Source == path && !f.Closed);
            // An existing file is kept in the journal so it is still copied.
            if (file is null || File.Exists(path)) return;
            lock (gate)
            {
                journal = journal with { Files = journal.Files.Where(f => f != file).ToArray() };
                progress.Remove(path);
                Save();
            }
            try { File.Delete(file.Partial); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A leftover partial file is harmless once its journal record is gone.
            }
        }
        finally { work.Release(); }
    }

    /// <summary>
    /// Releases only a copied, unreleased entry. If the target no longer matches the recorded
    /// length and TargetModified, it returns quietly and keeps the original. A changed original
    /// throws. A missing original is still marked released, which also completes a release
    /// interrupted after the delete.
    /// </summary>
    public void Release(CaptureStorageFile file)
    {
        lock (gate)
            if (!journal.Files.Any(f => f.Source == file.Source && f.Copied && !f.Released)) return;
        var target = new FileInfo(file.Target);
        if (!target.Exists || target.Length != file.Length || target.LastWriteTimeUtc.Ticks != file.TargetModified)
            return;
        var source = new FileInfo(file.Source);
        if (source.Exists && (source.Length != file.Length || source.LastWriteTimeUtc.Ticks != file.Modified))
            throw new IOException("Protected original changed; retained.");
        if (File.Exists(file.Source)) File.Delete(file.Source);
        lock (gate)
        {
            journal = journal with { Files = journal.Files.Select(f => f.Source == file.Source
                ? f with { Released = true } : f).ToArray() };
            Save();
        }
    }

    public void Start()
    {
        // The ??= keeps repeated Start calls from launching a second worker. Each loop runs one
        // pass, stores I/O error text for Status and waits 500 ms, and cancellation ends the loop.
        worker ??= Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try { await CopyPassAsync(stop.Token); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { lock (gate) error = e.Message; }
                try { await Task.Delay(500, stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// Iterates the files array captured when the loop starts, so entries added meanwhile wait for
    /// the next pass. An I/O failure on one file marks the primary unavailable and moves on to the
    /// next file.
    /// </summary>
    public async Task CopyPassAsync(CancellationToken token = default)
    {
        foreach (var file in journal.Files)
        {
            // A live recording that the recorder has not created yet waits for a later pass.
            if (!CopyAllowed(file) || !file.Closed && !File.Exists(file.Source)) continue;
            try { await CopyFilePass(file, token); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                SetAvailable(false, e.Message);
            }
        }
    }

    /// <summary>
    /// The error text is updated on every call, but the counters change only on a transition. A
    /// true to false change adds one failover, and a false to true change adds one return.
    /// </summary>
    private void SetAvailable(bool next, string detail)
    {
        lock (gate)
        {
            error = detail;
            if (available == next) return;
            available = next;
            journal = journal with { Failovers = journal.Failovers + (!next ? 1 : 0), Returns = journal.Returns + (next ? 1 : 0),
                PrimaryAvailable = next };
            Save();
        }
    }

    /// <summary>
    /// Each call advances one file by at most 32 MiB. A live file is appended to its partial, a
    /// closed file is verified against the partial and repaired where needed, and an existing
    /// target is only compared, never overwritten.
    /// </summary>
    private async Task CopyFilePass(CaptureStorageFile file, CancellationToken token)
    {
        // A closed stream cannot be unexpectedly replaced by cleanup while we are
        // reading it. Live recordings stay shared with the recorder.
        await using var input = new FileStream(file.Source, FileMode.Open, FileAccess.Read,
            file.Closed ? FileShare.Read : FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The length is read once here, and every bound in this pass uses it even if a live
        // recording keeps growing.
        long length = input.Length;
        if (file.Closed && (length != file.Length ||
            File.GetLastWriteTimeUtc(file.Source).Ticks != file.Modified))
            throw new IOException("Completed original changed; retained without replacing destination.");
        (long Position, long Closed, long Copied) p;
        lock (gate)
        {
            p = progress.GetValueOrDefault(file.Source);
            p.Copied = length;
            progress[file.Source] = p;
        }
        // A missing folder or marker file, or different marker content, counts as the drive being
        // unavailable; a missing marker file surfaces as an IOException.
        if (!Directory.Exists(journal.Primary) ||
            await File.ReadAllTextAsync(Path.Combine(journal.Primary, journal.Marker), token) != journal.Marker)
            throw new IOException("Aufnahmelaufwerk nicht erreichbar; Aufnahme läuft im Schutzpuffer weiter. / Recording drive unavailable; recording continues in fallback buffer.");
        if (!available) SetAvailable(true, "Aufnahmelaufwerk wieder erreichbar. / Recording drive available again.");
        // A closed file's target may already hold the full copy, for example after a rename whose
        // MarkCopied never ran. It is accepted only if its length matches and every byte verifies
        // without repair.
        if (File.Exists(file.Target))
        {
            if (!file.Closed) throw new IOException("Target file already exists: " + file.Target);
            await using var existing = new FileStream(file.Target, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            if (existing.Length != length) throw new IOException("Target collision; protected original retained: " + file.Target);
            p.Closed = await VerifyRange(input, existing, p.Closed, length, repair: false, token);
            lock (gate) progress[file.Source] = p;
            if (p.Closed == length) MarkCopied(file);
            return;
        }
        // A hard kill can leave a real partial file. Never assume its byte count
        // proves the source bytes are intact; prove a bounded prefix before resume.
        await using var output = new FileStream(file.Partial, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        if (!file.Closed)
        {
            // Resumption never passes what the partial or source actually holds: a remembered 10
            // MiB with an 8 MiB partial and a 12 MiB source resumes at 8 MiB.
            p.Position = Math.Min(p.Position, Math.Min(length, output.Length));
            long position = p.Position;
            input.Position = output.Position = position;
            var buffer = new byte[64 * 1024];
            // Limits a live pass to 32 MiB so other files get their turn in the same pass.
            long limit = Math.Min(length, position + 32L * 1024 * 1024);
            while (position < limit)
            {
                int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - position)), token);
                // A zero-byte read means the source held less than the length snapshot; the pass
                // stops there.
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                position += read;
            }
            await output.FlushAsync(token);
            p.Position = position;
            lock (gate) progress[file.Source] = p;
        }
        else
        {
            // Live bytes were appended unchecked, so once a file is closed it is re-read from
            // p.Closed (zero on the first closed pass), and mismatching chunks are rewritten.
            p.Closed = await VerifyRange(input, output, p.Closed, length, repair: true, token);
            lock (gate) progress[file.Source] = p;
            if (p.Closed < length) return;
            // Truncating removes any bytes in the partial beyond the closed source length.
            output.SetLength(length);
            await output.FlushAsync(token);
            output.Flush(flushToDisk: true);
            // The handle is closed before the move, which needs it released; the later await using
            // disposal of the same stream is harmless.
            await output.DisposeAsync();
            // With overwrite false the move fails if a target appeared in the meantime, leaving
            // the partial and the original in place.
            File.Move(file.Partial, file.Target, overwrite: false);
            MarkCopied(file);
        }
    }

    /// <summary>
    /// Compares up to 32 MiB from position in 64 KiB chunks and returns the new verified position:
    /// for a 40 MiB file, one call returns 32 MiB and the next returns 40 MiB. A partial shorter
    /// than a chunk counts as a mismatch.
    /// </summary>
    private static async Task<long> VerifyRange(Stream input, Stream output, long position, long length,
        bool repair, CancellationToken token)
    {
        if (position > length) throw new IOException("Closed recording changed during transfer.");
        var source = new byte[64 * 1024];
        var target = new byte[64 * 1024];
        long end = Math.Min(length, position + 32L * 1024 * 1024);
        while (position < end)
        {
            token.ThrowIfCancellationRequested();
            int count = (int)Math.Min(source.Length, end - position);
            input.Position = position;
            // A source shorter than the recorded length throws EndOfStreamException, an
            // IOException, so the file is retried later.
            await input.ReadExactlyAsync(source.AsMemory(0, count), token);
            output.Position = position;
            int read = 0;
            while (read < count)
            {
                int chunk = await output.ReadAsync(target.AsMemory(read, count - read), token);
                if (chunk == 0) break;
                read += chunk;
            }
            if (read != count || !source.AsSpan(0, count).SequenceEqual(target.AsSpan(0, count)))
            {
                if (!repair) throw new IOException("Target collision; protected original retained.");
                // With repair the source chunk is written over the mismatch, flushed and read
                // back, and the pass fails unless the reread bytes match.
                output.Position = position;
                await output.WriteAsync(source.AsMemory(0, count), token);
                await output.FlushAsync(token);
                output.Position = position;
                await output.ReadExactlyAsync(target.AsMemory(0, count), token);
                if (!source.AsSpan(0, count).SequenceEqual(target.AsSpan(0, count)))
                    throw new IOException("Transfer verification failed; protected original retained.");
            }
            position += count;
        }
        return position;
    }

    /// <summary>
    /// Stores the target's last-write ticks, which Release later compares to detect a target
    /// changed after copying.
    /// </summary>
    private void MarkCopied(CaptureStorageFile file)
    {
        long modified = File.GetLastWriteTimeUtc(file.Target).Ticks;
        lock (gate)
        {
            journal = journal with { Files = journal.Files.Select(f => f.Source == file.Source
                ? f with { Copied = true, TargetModified = modified } : f).ToArray() };
            Save();
        }
    }

    /// <summary>
    /// Cancels the loop and waits for it to finish before closing the lease, so no pass is still
    /// writing when the exclusive handle is released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        if (worker is not null)
            try { await worker; } catch (OperationCanceledException) { }
        lease.Dispose();
        stop.Dispose();
    }
}
