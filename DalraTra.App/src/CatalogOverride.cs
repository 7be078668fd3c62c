using System.Collections.Generic;

namespace DalraTra.App;

/// <summary>Library views that change only when their switch is set in the studio's overrides.</summary>
internal static class CatalogOverride
{
    internal static bool Enabled(IReadOnlyDictionary<string, bool> overrides, string name) => overrides.TryGetValue(name, out var on) && on;
}
