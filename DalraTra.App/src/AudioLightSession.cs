/*
 * Records pairing a labeled audio-light source and a dialog with result and analysis callbacks.
 */
using DalraTra.Core;

namespace DalraTra.App;

internal sealed record AudioLightChoice(string Name, AudioLightSource Source)
{
    /// <summary>
    /// Overrides the record's generated member listing so only Name appears as text.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record AudioLightSession(
    StudioDialog Dialog,
    Func<AudioLightResult?> Result,
    Func<Task> Analyze);
