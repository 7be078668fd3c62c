/*
 * Keeps user-wide settings in a JSON file outside any project. Loading returns the parameterless
 * defaults when the file is missing, is not valid JSON, or holds a JSON null. Saving writes a
 * uniquely named temporary file next to the target, then moves it over the target. The second part
 * holds a fixed table of keyboard shortcuts with German and English descriptions. Its validation
 * checks pointer bindings first, then rejects repeated gestures or command names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DalraTra.Core;

/// <summary>
/// Benutzerweite Einstellungen (Roadmap 0.4). Sie liegen abseits jedes
/// Projekts, damit Projektdateien ausschließlich Inhalt tragen. Fehlt die
/// Datei oder ist sie beschädigt, greifen dieselben Werte wie bei einem
/// frischen Scratch-Projekt; von dort aus können Benutzer und Agenten sie
/// jederzeit nachziehen.
/// </summary>
public sealed record StudioPreferences(
    VideoExportOptions? Render = null,
    int QualityPreset = 1,
    string? SaveFolder = null,
    string? OpenFolder = null,
    string? ExportFolder = null,
    int PreviewHeight = 0,
    bool CheckUpdatesOnStartup = true,
    string? LastSeenAppVersion = null,
    WorkspacePreferences? Workspace = null,
    bool ShowBrightnessHandles = false,
    string Accent = "orange",
    /// <summary>
    /// Aufnahme-Parameter des Live-Capture (Format, Mitschnitt) — zugleich
    /// Grundlage einer neuen Capture-Session (0.7).
    /// </summary>
    CaptureOptions? Capture = null,
    CaptureConfiguration? CaptureSources = null,
    int CapturePreviewFps = 10,
    bool AutosaveEnabled = true,
    /// <summary>The legal documents' version the user last acknowledged; null before the first.</summary>
    string? LegalVersion = null)
{
    /// <summary>Die Werte eines frischen Scratch-Projekts.</summary>
    public static StudioPreferences Default { get; } = new();

    /// <summary>Liest die Einstellungen; fehlt die Datei oder ist sie kein gültiges JSON, gilt Default.</summary>
    public static StudioPreferences Load(string file)
    {
        // A missing file is not an error and yields the same instance as Default, so callers can
        // compare by reference.
        if (!File.Exists(file)) return Default;
        // A file holding the literal null deserializes to null and falls back to Default. Only
        // JSON parse errors are caught, so read failures such as denied access reach the caller.
        try { return JsonSerializer.Deserialize<StudioPreferences>(File.ReadAllText(file)) ?? Default; }
        catch (JsonException) { return Default; }
    }

    /// <summary>Schreibt die Einstellungen über eine temporäre Datei, damit eine bestehende Datei nie halb überschrieben wird.</summary>
    public void Save(string file)
    {
        // For a bare file name such as "prefs.json" this is empty and no directory is created.
        var directory = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The "N" format gives 32 hex digits without hyphens, e.g. "prefs.json.<32 hex>.tmp". This
        // keeps the temp file in the target's folder, so the move stays on one volume.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this));
            // The overwrite flag replaces an existing settings file in a single move instead of
            // deleting it first.
            File.Move(temp, file, true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from a
            // failed write or move.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Returns true for an empty argument list. Finite(1.0, double.NaN) is false because NaN and
    /// the infinities are not finite.
    /// </summary>
    internal static bool Finite(params double[] values) => values.All(double.IsFinite);
}

public sealed record StudioShortcut(string Command, string Gesture, string German, string English);

public static class StudioShortcuts
{
    public static void Validate()
    {
        StudioPointerBindings.Validate();
        // Gestures compare case-insensitively, so "Ctrl+S" and "ctrl+s" would collide. Command
        // names use the default case-sensitive comparison. Each check counts distinct values
        // against the array length.
        if (All.Select(s => s.Gesture).Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != All.Length ||
            All.Select(s => s.Command).Distinct().Count() != All.Length)
            throw new System.InvalidOperationException("Doppelte Tastaturbelegung.");
    }
    /// <summary>
    /// Static initializers run in textual order, so this instance is created before All is
    /// assigned.
    /// </summary>
    public static StudioKeymap Keymap { get; } = new();
    public static string Gesture(string command) => Keymap.Gesture(command);

    /// <summary>
    /// Every Command and Gesture here must be unique for Validate to pass.
    /// </summary>
    public static readonly StudioShortcut[] All =
    [
        new("Save", "Ctrl+S", "Aktuelle Projektdatei speichern; beim ersten Mal den Speicherort wählen", "Save the current project file; choose a location on first save"),
        new("SaveAs", "Ctrl+Shift+S", "Projekt unter neuem Namen oder an anderem Ort speichern; Dateiauswahl ändern", "Save under another name or location; change included files"),
        new("Open", "Ctrl+Shift+O", "Projekt öffnen", "Open project"),
        new("Reset", "Ctrl+Shift+Z", "Projekt nach Bestätigung zurücksetzen", "Reset project after confirmation"),
        new("Undo", "Shift+U", "Letzte Bearbeitung rückgängig machen", "Undo last edit"),
        new("Redo", "Shift+R", "Bearbeitung wiederholen", "Redo edit"),
        new("Copy", "Ctrl+C", "Ausgewählte Cues oder Spuren kopieren", "Copy selected cues or tracks"),
        new("Paste", "Ctrl+V", "Cues am Zeitkopf / Spuren unverändert einfügen", "Paste cues at playhead / tracks at original times"),
        new("CopyMetadata", "Ctrl+Shift+C", "Eigenschaften des Cues kopieren", "Copy cue properties"),
        new("PasteMetadata", "Ctrl+Shift+V", "Eigenschaften auf typgleiche Cues übertragen", "Apply properties to cues of the same type"),
        new("LinkTracks", "Ctrl+Shift+R", "Am Spurnamen ausgewählte Spuren verankern oder ihre Spurverankerung lösen. Die automatische Verbindung einzelner Video-/Ton-Cues wird separat im Rechtsklick-Menü gelöst.", "Link or unlink tracks selected at their track names. The automatic link between individual video/audio cues is removed separately in the right-click menu."),
        new("SelectAll", "Ctrl+A", "Alle Cues auswählen", "Select all cues"),
        new("Delete", "Delete", "Ausgewählte Cues entfernen; in der Medienbibliothek das ausgewählte Medium", "Remove selected cues; in the media library, remove the selected media item"),
        new("Play", "Space", "Wiedergabe starten oder pausieren", "Play or pause"),
        new("CapturePlay", "Ctrl+Shift+F5", "Live Capture global starten, pausieren oder fortsetzen · nur bei aktivierter Session", "Start, pause or resume Live Capture globally · only while armed"),
        new("CaptureEnd", "Ctrl+Shift+F9", "Live-Capture-Session global beenden · Aufnahme speichern und Cues freigeben", "End Live Capture globally · save recording and unlock cues"),
        new("Cancel", "Escape", "Aktuelles Ziehen oder Auswahlrahmen abbrechen; beim Zeitkopf zur Ausgangsposition zurück", "Cancel dragging or marquee selection; restore the playhead's starting position when scrubbing")
    ];
}
