/*
 * Immutable workspace layout record holding the panel preferences; widths default to 240 and 260,
 * and timeline height to 252.
 */
namespace DalraTra.Core;

public sealed record WorkspacePreferences(
    PanelPreferences[] Panels,
    double LibraryWidth = 240,
    double InspectorWidth = 260,
    double TimelineHeight = 252);
