namespace DalraTra.Core;

/// <summary>Undo/redo snapshots of the project.</summary>
public sealed record ProjectHistory(StudioProject[] Undo, StudioProject[] Redo);
