namespace DalraTra.Core;

/// <summary>
/// manifest.json of a settings backup. FontPaths maps each personal preset's original font path
/// to its place in the backup; OfficialAssetIds lists the installed library assets as
/// "font:id@version" or "sound:id@version", so they can be downloaded again. Read with unknown
/// members disallowed.
/// </summary>
public sealed record StudioBackupManifest(
    int Version,
    DateTimeOffset Created,
    BackupFile[] Files,
    Dictionary<string, string> FontPaths,
    string[] OfficialAssetIds);
