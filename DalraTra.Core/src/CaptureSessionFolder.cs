/*
 * Builds a new session folder under the capture root, named from the creation time and a cleaned
 * project name, with a numeric suffix added until the name is free.
 */
namespace DalraTra.Core;

/// <summary>Creates a fresh, uniquely named session folder below the capture root.</summary>
public static class CaptureSessionFolder
{
    public static string Create(string root, string projectName, DateTime created)
    {
        root = Path.GetFullPath(root); Directory.CreateDirectory(root);
        if (File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Choose a capture folder that is not a directory link.");
        string clean = string.Concat(projectName.Take(64).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        if (clean.Length == 0) clean = "Project";
        // The stem is a timestamp to the second plus the cleaned name.
        string stem = $"{created:yyyy-MM-dd_HH-mm-ss} · {clean}";
        string folder = Path.Combine(root, stem);
        // Both folders and files block a name. The first clash tries " (2)", then " (3)", and so
        // on.
        for (int suffix = 2; Directory.Exists(folder) || File.Exists(folder); suffix++)
            folder = Path.Combine(root, stem + " (" + suffix + ")");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
