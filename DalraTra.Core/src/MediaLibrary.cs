/*
 * Holds media assets in memory, keyed by full path, and imports batches of paths one at a time,
 * inspecting only paths it does not already hold. Every resolved asset, new or existing, is passed
 * to the caller's callback. Per-file failures of known types are collected into the report instead
 * of thrown, and cancellation stops the batch and is reported as a flag. MediaTools locates the
 * bundled ffmpeg and ffprobe executables under the application directory.
 */
namespace DalraTra.Core;

public sealed record ImportFailure(string FileName, string Reason);

public sealed record ImportReport(int Added, int Duplicates, bool Cancelled, IReadOnlyList<ImportFailure> Failures);

public sealed class MediaLibrary(MediaInspector inspector)
{
    /// <summary>
    /// Keys ignore case, so paths differing only in letter case count as duplicates.
    /// </summary>
    private readonly Dictionary<string, MediaAsset> assets = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim importGate = new(1, 1);

    public void Seed(IEnumerable<MediaAsset> sources)
    {
        foreach (MediaAsset source in sources)
        {
            // Keys by FilePath as given, and a later source with the same path replaces the
            // earlier one.
            assets[source.FilePath] = source;
        }
    }

    public async Task<ImportReport> ImportAsync(IEnumerable<string> paths, Action<MediaAsset> onResolved, IProgress<ImportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only one import runs at a time. A cancelled wait throws before the try, so Release is
        // never called for a gate that was not taken.
        await importGate.WaitAsync(cancellationToken);
        var added = 0;
        var duplicates = 0;
        var failures = new List<ImportFailure>();
        var cancelled = false;

        try
        {
            // Materialised once so Length gives the total for progress, e.g. the third of five
            // paths reports 3 of 5.
            var batch = paths.ToArray();
            for (var index = 0; index < batch.Length; index++)
            {
                if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                var path = batch[index];
                progress?.Report(new ImportProgress(index + 1, batch.Length, Path.GetFileName(path)));

                try
                {
                    var fullPath = Path.GetFullPath(path);
                    if (assets.TryGetValue(fullPath, out var existing))
                    {
                        duplicates++;
                        onResolved(existing);
                        continue;
                    }

                    var asset = await inspector.InspectAsync(fullPath, cancellationToken);
                    // A cancel that arrives during inspection discards the asset instead of adding
                    // it.
                    cancellationToken.ThrowIfCancellationRequested();
                    assets.Add(fullPath, asset);
                    added++;
                    onResolved(asset);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception exception) when (exception is MediaImportException or IOException or UnauthorizedAccessException or ArgumentException)
                {
                    failures.Add(new ImportFailure(Path.GetFileName(path),
                        exception is MediaImportException ? exception.Message : "Die Datei ist nicht zugänglich."));
                }
            }

            return new ImportReport(added, duplicates, cancelled, failures);
        }
        finally
        {
            importGate.Release();
        }
    }
}

public static class MediaTools
{
    public const string MissingMessage = "Mitgelieferte Medienwerkzeuge fehlen. Bitte installiere das Video Studio erneut.";

    public static string Find(string tool, string? applicationDirectory = null)
    {
        if (tool is not ("ffmpeg" or "ffprobe")) throw new ArgumentOutOfRangeException(nameof(tool));
        var executable = Path.Combine(applicationDirectory ?? AppContext.BaseDirectory, "tools", "ffmpeg", tool + ".exe");
        // Returns the path only if the file exists, otherwise throws with MissingMessage.
        return File.Exists(executable) ? executable : throw new FileNotFoundException(MissingMessage, executable);
    }
}
