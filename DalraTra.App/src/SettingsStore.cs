using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DalraTra.App;

/// <summary>
/// The studio's optional switches, kept as name → on/off in overrides.json beside the other
/// settings. A missing or unreadable file switches nothing on.
/// </summary>
internal static class SettingsStore
{
    internal static IReadOnlyDictionary<string, bool> Load()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraTra", "overrides.json");
        try { return (File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path)) : null) ?? new Dictionary<string, bool>(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new Dictionary<string, bool>(); }
    }
}
