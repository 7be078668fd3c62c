namespace DalraTra.Core;

/// <summary>The personal library file: format version (1) and the presets, newest first.</summary>
public sealed record PersonalLibraryFile(int Version, StudioPreset[] Items);
