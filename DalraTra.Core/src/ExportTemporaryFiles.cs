/*
 * Deletes an export staging directory after checking that it sits directly in the export root and
 * is named with one of two fixed prefixes plus a 32-digit GUID. On I/O or access errors it
 * retries, then reports whether the directory is gone.
 */
namespace DalraTra.Core;

public static class ExportTemporaryFiles
{
    public static async Task<bool> RemoveAsync(string exportRoot, string staging)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(exportRoot));
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(staging));
        var name = Path.GetFileName(target);
        var prefix = new[] { ".albenia-render-", ".albenia-audio-" }.FirstOrDefault(
            p => name.StartsWith(p, StringComparison.Ordinal));
        if (!string.Equals(Path.GetDirectoryName(target), root, StringComparison.OrdinalIgnoreCase)
            || prefix is null || !Guid.TryParseExact(name[prefix.Length..], "N", out _))
            throw new InvalidOperationException("Invalid export staging directory.");
        // There are six attempts, with waits of 200, 400, 800, 1600 and 3200 ms. A link makes
        // every attempt throw, so the directory remains and the method returns false.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            if (attempt > 0) await Task.Delay(100 * (1 << attempt));
            try
            {
                await Task.Run(() =>
                {
                    if (!Directory.Exists(target)) return;
                    if (File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint))
                        throw new IOException("Export staging directory is a link.");
                    Directory.Delete(target, true);
                });
                return true;
            }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return !Directory.Exists(target);
    }
}
