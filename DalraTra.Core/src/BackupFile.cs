namespace DalraTra.Core;

/// <summary>
/// One file in a settings backup: its '/'-separated path inside the settings folder, its size in
/// bytes and the upper-case hex SHA-256 of its contents.
/// </summary>
public sealed record BackupFile(string Path, long Size, string Sha256);
