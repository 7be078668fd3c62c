namespace DalraTra.Core;

/// <summary>Free and total bytes of the drive that holds a folder; Path is the drive's root.</summary>
public sealed record StorageVolume(string Path, long Available, long Capacity)
{
    public double FreePercent => Capacity > 0 ? Available * 100d / Capacity : 0;

    /// <summary>Below 10 % free space a recording may soon run out of room.</summary>
    public bool Low => FreePercent < 10;

    /// <summary>
    /// The mounted root with the longest match wins, so a drive mounted into a folder counts as a
    /// drive of its own. Null when no ready drive holds the folder.
    /// </summary>
    public static StorageVolume? Read(string folder)
    {
        var full = System.IO.Path.GetFullPath(folder);
        full = System.IO.Path.EndsInDirectorySeparator(full) ? full : full + System.IO.Path.DirectorySeparatorChar;
        try
        {
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(System.IO.Path.EndsInDirectorySeparator(d.Name) ? d.Name : d.Name + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .MaxBy(d => d.Name.Length);
            return drive is { IsReady: true } ? new(drive.Name, drive.AvailableFreeSpace, drive.TotalSize) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
