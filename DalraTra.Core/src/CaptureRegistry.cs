/*
 * Keeps a JSON ledger of recording files that is shared by every process using the same registry
 * path, and hands out numbered file names for new captures. Each mutating method takes a named
 * system mutex, reads the whole ledger and writes a replacement through a temporary file, so the
 * read-modify-write holds between instances. Each entry pairs a capture origin with the file's
 * path, earlier paths, size and last-write ticks. Later lookups treat a file as the registered
 * original only while it is present, is not a link, and still matches that size and timestamp.
 * Deleted entries stay in the ledger with a flag.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DalraTra.Core;

/// <summary>Small exclusion-locked ownership record for every capture file.</summary>
public sealed class CaptureRegistry
{
    /// <summary>
    /// Path of the ledger file, also the key from which the mutex name is derived.
    /// </summary>
    private readonly string file;
    public CaptureRegistry(string file) => this.file = file;
    /// <summary>
    /// Lists the current paths of entries not flagged deleted, de-duplicated ignoring case, and
    /// reads without taking the lock.
    /// </summary>
    public string[] OriginalPaths() => [.. Read().Entries.Where(e => !e.Deleted).Select(static e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// A missing ledger reads as empty with LastNumber 0, so the first reservation gets number 1. A
    /// file above 16,000,000 bytes and a JSON null are both rejected rather than used.
    /// </summary>
    private CaptureRegistryData Read() => !File.Exists(file)
        ? new CaptureRegistryData(0, [])
        : new FileInfo(file).Length > 16_000_000
            ? throw new InvalidDataException("Capture registry is too large.")
            : JsonSerializer.Deserialize<CaptureRegistryData>(File.ReadAllText(file))
              ?? throw new InvalidDataException("Invalid capture registry.");

    private void Write(CaptureRegistryData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The GUID keeps concurrent or leftover temporary files apart.
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(data));
            // Replacing in one move means readers see either the old or the new ledger, never a
            // half-written one. If serialising or moving fails, finally removes the temporary file
            // and the old ledger is left as it was.
            File.Move(temporary, file, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public CaptureFiles Reserve(string folder, string projectName, bool camera, bool microphone, string previewFolder, int previewHeight, bool screen = false, bool systemAudio = false)
    {
        // Held until return, so two instances cannot read the same LastNumber and hand out the
        // same capture number.
        using var _ = new RegistryLock(file);
        folder = Path.GetFullPath(folder);
        previewFolder = Path.GetFullPath(previewFolder);
        // Rejects the preview folder itself or any folder below it. The separator is appended so
        // that a sibling such as Cache2 beside Cache does not match.
        if (folder.Equals(previewFolder, StringComparison.OrdinalIgnoreCase) || folder.StartsWith(previewFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Original recordings must be saved outside the preview cache.");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(previewFolder);
        if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint) || File.GetAttributes(previewFolder).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Choose a capture folder that is not a directory link.");
        var data = Read();
        // checked makes overflow at int.MaxValue throw instead of wrapping to a negative number.
        var origin = new CaptureOrigin(Guid.NewGuid(), checked(data.LastNumber + 1));
        // Keeps at most 64 characters, replaces characters invalid in file names with underscores,
        // and strips surrounding spaces and trailing dots. A name that ends up empty becomes
        // Project.
        string cleanName = string.Concat(projectName.Take(64).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        if (cleanName.Length == 0) cleanName = "Project";
        string stem = $"Live_Capture_{DateTime.Now:yyyy-MM-dd}_{cleanName}_Capture{origin.Number:0000}";
        // Skips numbers already used by any file in the folder that starts with the stem. For
        // example, with LastNumber 6 the first try is Capture0007, and an existing
        // ..._Capture0007_Camera.mp4 moves it to Capture0008. The date comes from local time.
        while (Directory.EnumerateFiles(folder, stem + "*").Any()) { origin = origin with { Number = checked(origin.Number + 1) }; stem = $"Live_Capture_{DateTime.Now:yyyy-MM-dd}_{cleanName}_Capture{origin.Number:0000}"; }
        // Stores the number actually used, so the next call starts above it.
        Write(data with { LastNumber = origin.Number });
        // Originals use the readable stem while previews are named from the origin GUID, and each
        // path is null when its source is off.
        return new(origin,
            camera ? Path.Combine(folder, stem + "_Camera.mp4") : null,
            microphone ? Path.Combine(folder, stem + "_Microphone.wav") : null,
            camera ? Path.Combine(previewFolder, "capture-" + origin.Id.ToString("N") + ".mp4") : null, previewHeight,
            screen ? Path.Combine(folder, stem + "_Screen.mp4") : null,
            screen ? Path.Combine(previewFolder, "capture-" + origin.Id.ToString("N") + "-screen.mp4") : null,
            systemAudio ? Path.Combine(folder, stem + "_SystemAudio.wav") : null);
    }

    /// <summary>Reserves one file slot per source, all sharing a single capture origin.</summary>
    public IReadOnlyDictionary<Guid, CaptureFiles> ReserveSources(
        string folder, string projectName, IReadOnlyList<CaptureInput> sources, string previewFolder, int previewHeight)
    {
        // Ids must be distinct because they become dictionary keys and part of each file name.
        if (sources.Count == 0 || sources.Select(static s => s.Id).Distinct().Count() != sources.Count)
            throw new InvalidDataException("Select distinct recording slots.");
        if (sources.Any(static s => s.IsTitle))
            throw new InvalidDataException("Title sources are stored as project text, not recording files.");
        // All sources are validated before anything is reserved, so a bad source leaves the ledger
        // number untouched.
        foreach (var source in sources) source.Validate(folder);

        // The camera flag only yields a path to cut the shared stem from. The number advances once
        // for the whole batch.
        var batch = Reserve(folder, projectName, camera: true, microphone: false, previewFolder, previewHeight);
        string stem = batch.Camera![..^"_Camera.mp4".Length];
        return sources.ToDictionary(static s => s.Id, s =>
        {
            // Process-audio sources are labelled by Kind and others by Role. The Id keeps two
            // sources of the same role apart, e.g. stem_Screen_ followed by 32 hex digits and
            // .mp4.
            string suffix = "_" + (s.IsProcessAudio ? s.Kind.ToString() : s.Role.ToString()) + "_" + s.Id.ToString("N");
            string path = stem + suffix + (s.IsAudio ? ".wav" : ".mp4");
            string preview = Path.Combine(previewFolder, "capture-" + batch.Origin.Id.ToString("N") + suffix + ".mp4");
            // Only the slot matching the source's role is filled and the others stay null.
            // Previews exist only for camera and screen.
            return new CaptureFiles(batch.Origin,
                s.Role == CaptureSource.Camera ? path : null,
                s.Role == CaptureSource.Microphone ? path : null,
                s.Role == CaptureSource.Camera ? preview : null, previewHeight,
                s.Role == CaptureSource.Screen ? path : null,
                s.Role == CaptureSource.Screen ? preview : null,
                s.Role == CaptureSource.SystemAudio ? path : null);
        });
    }

    /// <summary>
    /// File size and last-write ticks recorded here become the fingerprint that Unchanged checks
    /// later.
    /// </summary>
    public MediaAsset Register(MediaAsset source, CaptureOrigin origin)
    {
        FileInfo info;
        using var _ = new RegistryLock(file);
        info = new FileInfo(source.FilePath);
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("The recording is unavailable.");
        var data = Read();
        // A path may be registered only once, compared ignoring case against current paths.
        if (data.Entries.Any(e => e.Path.Equals(info.FullName, StringComparison.OrdinalIgnoreCase))) throw new IOException("Recording already registered.");
        Write(data with { Entries = [.. data.Entries, new CaptureEntry(origin, info.FullName, [], info.Length, info.LastWriteTimeUtc.Ticks, false)] });
        return source with
        {
            Capture = origin
        };
    }


    /// <summary>
    /// Matches when the origin is equal and the asset path is the entry's current path or any
    /// earlier one, ignoring case, so projects still pointing at a moved file are recognised.
    /// </summary>
    private static bool Matches(CaptureEntry entry, MediaAsset source)
        => entry.Origin == source.Capture && entry.Aliases.Append(entry.Path).Contains(source.FilePath, StringComparer.OrdinalIgnoreCase);
    private static bool Unchanged(CaptureEntry entry)
    {
        var info = new FileInfo(entry.Path);
        return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint) && info.Length == entry.Size && info.LastWriteTimeUtc.Ticks == entry.Modified;
    }
    /// <summary>
    /// Reads without the lock and is true only for a live entry whose file is untouched.
    /// </summary>
    public bool Owns(MediaAsset source) => source.Capture is not null && Read().Entries.Any(e => !e.Deleted && Matches(e, source) && Unchanged(e));
    /// <summary>Points a captured source at its registered file when that file is still present and unchanged.</summary>
    public MediaAsset Resolve(MediaAsset source)
    {
        if (source.Capture is null) return source;
        // Only the first matching entry is considered. If it is deleted or changed, the asset
        // comes back as given.
        var entry = Read().Entries.FirstOrDefault(e => Matches(e, source)); if (entry is null || entry.Deleted || !Unchanged(entry)) return source;
        // Clears IsOffline because the file was just found intact.
        return source with { FilePath = entry.Path, IsOffline = false };
    }

    public bool RelocateVerifiedCopy(string original, string target, long? verifiedModified = null)
    {
        using var _ = new RegistryLock(file);
        // Finds the live entry either still at original, or already moved to target with original
        // as an alias. The second case makes a repeat call after success return true without
        // writing.
        var data = Read(); var entry = data.Entries.FirstOrDefault(e => !e.Deleted && (e.Path.Equals(original, StringComparison.OrdinalIgnoreCase) || e.Path.Equals(target, StringComparison.OrdinalIgnoreCase) && e.Aliases.Contains(original, StringComparer.OrdinalIgnoreCase))); if (entry is null) return false;
        // The copy must match the recorded size and must not be a link. When the caller passes the
        // timestamp it verified, the copy must still carry it.
        var copy = new FileInfo(target); if (!copy.Exists || copy.Length != entry.Size || copy.Attributes.HasFlag(FileAttributes.ReparsePoint) || verifiedModified is not null && copy.LastWriteTimeUtc.Ticks != verifiedModified) return false;
        if (entry.Path.Equals(target, StringComparison.OrdinalIgnoreCase)) return Unchanged(entry);
        if (!Unchanged(entry)) return false;
        // The original file stays on disk. The entry adopts the copy's path and timestamp and
        // keeps original as an alias, so older references still match.
        Write(data with { Entries = [.. data.Entries.Select(e => e == entry ? e with { Path = copy.FullName, Aliases = [.. e.Aliases, original], Modified = copy.LastWriteTimeUtc.Ticks } : e)] });
        return true;
    }

    /// <summary>Renames an unchanged registered recording with a _DeletedCue suffix so that it is retained.</summary>
    public MediaAsset KeepDeletedCue(MediaAsset source)
    {
        using var _ = new RegistryLock(file);
        var data = Read(); var entry = data.Entries.FirstOrDefault(e => !e.Deleted && Matches(e, source) && Unchanged(e)); if (entry is null) return source;
        string old = entry.Path;
        // A recording that is already renamed is not renamed again.
        if (Path.GetFileNameWithoutExtension(old).EndsWith("_DeletedCue", StringComparison.OrdinalIgnoreCase)) return source with { FilePath = old };
        string target = Path.Combine(Path.GetDirectoryName(old)!, Path.GetFileNameWithoutExtension(old) + "_DeletedCue" + Path.GetExtension(old));
        // An existing file at the target name is never overwritten.
        if (File.Exists(target)) throw new IOException("The retained recording name is already in use: " + target);
        File.Move(old, target);
        // If the ledger cannot be written, the file is moved back so disk and ledger agree.
        try { Write(data with { Entries = [.. data.Entries.Select(e => e == entry ? e with { Path = target, Aliases = [.. e.Aliases, old] } : e)] }); }
        catch { File.Move(target, old); throw; }
        return source with { FilePath = target };
    }

    public string DeleteOriginal(MediaAsset source)
    {
        CaptureEntry entry;
        using var _ = new RegistryLock(file);
        var data = Read();
        entry = data.Entries.FirstOrDefault(e => !e.Deleted && Matches(e, source) && Unchanged(e)) ?? throw new IOException("The original is not an unchanged, locally registered recording.");
        // The entry is flagged deleted before the file goes. The previous ledger is written back
        // if deletion fails, so a failure leaves the recording registered.
        Write(data with
        {
            Entries = [.. data.Entries.Select(e => e == entry ? e with { Deleted = true } : e)]
        });
        try { File.Delete(entry.Path); }
        catch { Write(data); throw; }
        return entry.Path;
    }

    private sealed class RegistryLock : IDisposable
    {
        private readonly Mutex mutex;
        public RegistryLock(string path)
        {
            // Named from the SHA-256 of the upper-cased full path, so every process using the same
            // ledger shares one system mutex whatever the letter case.
            mutex = new(false, $"AlbeniaCapture-{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())))}");
            // An AbandonedMutexException still grants ownership, so it is swallowed and the lock
            // counts as taken.
            try
            {
                // Waits at most five seconds. On timeout the handle is closed and an IOException
                // reports the contention.
                if (!mutex.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    mutex.Dispose();
                    throw new IOException("Another studio instance is updating the capture registry.");
                }
            }
            catch (AbandonedMutexException) { }
        }
        /// <summary>
        /// Releases ownership, then closes the handle. A Mutex must be released on the thread that
        /// acquired it.
        /// </summary>
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}
