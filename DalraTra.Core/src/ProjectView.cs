namespace DalraTra.Core;

/// <summary>Editor view state kept with the project: playhead, zoom, scroll offsets,
/// selection, panel sizes and collapsed tracks.</summary>
public sealed record ProjectView(
    double Playhead = 0,
    double Zoom = 48,
    double Horizontal = 0,
    double Vertical = 0,
    Guid[]? Selection = null,
    int ActiveRow = 0,
    double LibraryWidth = 240,
    double InspectorWidth = 260,
    double TimelineHeight = 252,
    Guid[]? TrackSelection = null,
    Guid[]? CollapsedTracks = null);
