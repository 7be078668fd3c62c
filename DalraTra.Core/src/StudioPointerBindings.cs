/*
 * Describes the studio's mouse and pointer gestures as a bilingual help table grouped by section,
 * and maps the Ctrl/Shift state of a cue click to the selection action it performs. Validate
 * checks that no section lists a gesture twice and that the four modifier combinations yield four
 * distinct actions.
 */
namespace DalraTra.Core;

/// <summary>
/// One help row: Section groups the rows (Cues, Timeline, Tracks, Preview), Gesture names the
/// pointer action, and German and English carry the same description in each language.
/// </summary>
public sealed record StudioPointerBinding(
    string Section, string Gesture, string German, string English);

/// <summary>
/// Holds the pointer help table and the cue click mapping as static members.
/// </summary>
public static class StudioPointerBindings
{
    /// <summary>
    /// Rows are grouped by section in this order. The same gesture text may appear in different
    /// sections, as Double-click does under Cues and Preview, because Validate only requires the
    /// pair of section and gesture to be unique.
    /// </summary>
    public static readonly StudioPointerBinding[] All =
    [
        new("Cues", "Click", "Cue auswählen. Der Zeitkopf bleibt an seiner Position.",
            "Select a cue. The playhead stays in place."),
        new("Cues", "Shift+Click", "Cue auswählen und Zeitkopf genau an die angeklickte Stelle setzen.",
            "Select a cue and move the playhead to the clicked position."),
        new("Cues", "Ctrl+Click", "Nur diesen Cue zur Auswahl hinzufügen oder daraus entfernen. Der Zeitkopf bleibt stehen.",
            "Add or remove only this cue from the selection. Keep the playhead in place."),
        new("Cues", "Ctrl+Shift+Click", "Vom zuletzt angeklickten Cue bis zu diesem Cue einen Bereich auswählen. Der Zeitkopf bleibt stehen.",
            "Select a range from the last clicked cue to this cue. Keep the playhead in place."),
        new("Cues", "Drag", "Auswahl ohne Strg/Shift gemeinsam verschieben; Abstände bleiben erhalten. Beim Ablegen auf einem unpassenden Spurtyp oder unterhalb der Spuren entstehen passende neue Spuren. Esc bricht ab, Undo nimmt den gesamten Schritt zurück.",
            "Drag the selection without Ctrl/Shift; relative gaps are preserved. Dropping onto an incompatible track type or below the tracks creates matching new tracks. Esc cancels; Undo reverses the entire action."),
        new("Cues", "Double-click",
            "Eigenschaften des Cues öffnen.", "Open cue properties."),
        new("Cues", "Right-click",
            "Kontextmenü für den Cue öffnen, etwa zum Löschen oder Kopieren.", "Open the cue menu, for example to delete or copy."),
        new("Cues", "Edge handles",
            "Cue kürzen oder verlängern. Langsam an anderen Cue-Kanten einrasten, schnell mit Hilfslinie vorbeiziehen.", "Trim or extend a cue. Slowly snap to other cue edges; quickly pass with a guide."),
        new("Cues", "Fade handles",
            "Ein-/Ausblendung an Cue-Anfang/-Ende aller Spuren ausrichten, auch Untertiteln. Gleiche Blendenlängen werden hervorgehoben. Bei Effekten füllt Halten die Zeit dazwischen.", "Align fade-in/out with cue starts/ends on all tracks, including subtitles. Matching fade lengths are highlighted. For effects, Hold fills the time between them."),
        new("Timeline", "Click empty area",
            "Zeitkopf an diese Stelle setzen. Ziehen auf freier Fläche erstellt dagegen einen Auswahlrahmen.", "Move the playhead here. Dragging an empty area creates a selection rectangle."),
        new("Timeline", "Drag empty area",
            "Mehrere Cues auch über Spurgrenzen hinweg markieren. Strg/Shift behält die bisherige Auswahl bei.", "Select cues across tracks. Ctrl/Shift keeps the previous selection."),
        new("Timeline", "Click / drag ruler", "Zeitkopf setzen oder verschieben. Langsam: kurz an Cue-Anfang/-Ende einrasten. Schnell: frei vorbeiziehen, Hilfslinie bleibt kurz sichtbar. Gilt auch für Effekt-Cues.", "Set or drag the playhead. Slowly: briefly snap to cue starts/ends. Quickly: pass freely with a brief guide. Includes effect cues."),
        new("Timeline", "Alt+Drag",
            "Magnetisches Einrasten für Cues, Blenden und Zeitkopf aussetzen.", "Disable magnetic snapping for cues, fades and the playhead."),
        new("Timeline", "Shift+Wheel",
            "Zeitleiste horizontal scrollen.", "Scroll the timeline horizontally."),
        new("Tracks", "Click name",
            "Ganze Spur auswählen.", "Select the whole track."),
        new("Tracks", "Ctrl+Click name",
            "Einzelne Spur zur Auswahl hinzufügen oder daraus entfernen.", "Add or remove a single track from the selection."),
        new("Tracks", "Shift+Click name",
            "Bereich von Spuren auswählen. Diese Geste gilt nur auf Spurnamen.", "Select a range of tracks. This gesture applies only to track names."),
        new("Tracks", "Drag name",
            "Ausgewählte Spuren sortieren; Cuezeiten bleiben erhalten.", "Reorder selected tracks; cue times stay unchanged."),
        new("Tracks", "Double-click name", "Spur umbenennen.", "Rename the track."),
        new("Preview", "Drag object",
            "Position verändern, sofern „Direkt in der Vorschau bearbeiten“ für den Cue aktiv ist. Bei Video zunächst aus.", "Change position when direct preview editing is enabled for the cue. Initially off for video."),
        new("Preview", "Corner handles", "Größe ändern. Mit Shift Seitenverhältnis frei verändern.", "Resize. Hold Shift to change the aspect ratio freely."),
        new("Preview", "Round handle", "Drehen. Mit Shift in 15°-Schritten.", "Rotate. Hold Shift for 15° steps."),
        new("Preview", "Double-click", "Gestaltung des Objekts öffnen.", "Open object styling."),
        new("Preview", "Effect target",
            "Zoom-, Vignetten- oder Wirbel-Cue am Zeitkopf auswählen und Zielpunkt in der Vorschau ziehen.", "Select a zoom, vignette or twirl cue at the playhead and drag its preview target.")
    ];

    /// <summary>
    /// Ctrl together with Shift is tested first, so both together select a range: (true, true)
    /// gives Range, (true, false) Toggle, (false, true) Seek and (false, false) Select. These match
    /// the Cues rows for Ctrl+Shift+Click, Ctrl+Click, Shift+Click and Click, which describe range
    /// selection, toggling one cue, moving the playhead to the clicked spot and plain selection.
    /// </summary>
    public static CuePointerAction CueAction(bool ctrl, bool shift) =>
        ctrl && shift ? CuePointerAction.Range :
        ctrl ? CuePointerAction.Toggle :
        shift ? CuePointerAction.Seek : CuePointerAction.Select;

    /// <summary>
    /// Returns nothing on success and throws InvalidOperationException on either failure, so a
    /// problem is reported only through the exception.
    /// </summary>
    public static void Validate()
    {
        // Distinct over (Section, Gesture) tuples compares by value, so a count below All.Length
        // means some section lists a gesture twice. The second test passes only if CueAction
        // returns four different values for the four modifier combinations, meaning no two
        // combinations collapse into the same action.
        if (All.Select(b => (b.Section, b.Gesture)).Distinct().Count() != All.Length ||
            new[] { CueAction(false, false), CueAction(true, false),
                CueAction(false, true), CueAction(true, true) }.Distinct().Count() != 4)
            throw new InvalidOperationException("Doppelte Mausbelegung im selben Bereich.");
    }
}
