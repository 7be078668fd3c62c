using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalraTra.Core;

/// <summary>One read-only snapshot of the project's measured disk use, handed on as plain data.</summary>
/// <param name="Partial">Set when any measured file or directory could not be read (permissions, mid-flight changes), so the total is known to be partial rather than exact.</param>
public sealed record StudioStorageUsage(long Recordings, long Previews, long ProjectData, long Assets, bool Partial = false)
{
    /// <summary>
    /// The four buckets are summed without an overflow check.
    /// </summary>
    public long Total => Recordings + Previews + ProjectData + Assets;

    /// <summary>
    /// Measure what the project actually occupies. The Recordings bucket is the files the project references (a file counted once, however often it is referenced) plus the live captures found in the capture folders and beside the recordings. The preview cache is measured through its own cache root. Nothing is deleted and no source media is touched.
    /// </summary>
    public static StudioStorageUsage Measure(string settings, string[] captureRoots, string[] recordings, string project)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var partial = false;
        long File(string path)
        {
            try
            {
                // Paths are compared as full paths, case-insensitively, so a recording that is
                // referenced twice, or is also found by a folder scan, is counted only once.
                if (!seen.Add(Path.GetFullPath(path))) return 0;
                var info = new FileInfo(path);
                // Missing files and reparse points count as zero bytes. Links therefore add
                // nothing and are not followed.
                return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint) ? info.Length : 0;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                partial = true;
                return 0;
            }
        }
        long Dir(string path, bool capturesOnly = false)
        {
            try
            {
                if (!Directory.Exists(path) || new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)) return 0;
                // IgnoreInaccessible skips unreadable subfolders without setting partial. Only a
                // failure on the root folder, or on a single file, marks the total as partial.
                return Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                    .Where(p => !capturesOnly || Path.GetFileName(p).StartsWith("Live_Capture_", StringComparison.OrdinalIgnoreCase))
                    .Sum(File);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                partial = true;
                return 0;
            }
        }
        // The capture folders and each recording's own folder are deduplicated first. Only files
        // named Live_Capture_ are taken from them, so other media beside a recording is not
        // counted.
        var recorded = recordings.Sum(File) + captureRoots.Concat(recordings.Select(Path.GetDirectoryName)).Distinct(StringComparer.OrdinalIgnoreCase).Sum(p => Dir(p!, true));
        var previews = new PreviewCacheFiles(Path.Combine(settings, "PreviewMedia")).Size();
        // A null project path adds nothing to the total.
        var data = Dir(Path.Combine(settings, "ProjectMedia")) + Dir(Path.Combine(settings, "TextAssets")) + Dir(Path.Combine(settings, "Recovery")) + (project is null ? 0 : File(project));
        var assets = Dir(Path.Combine(settings, "Assets"));
        return new(recorded, previews, data, assets, partial);
    }
}
