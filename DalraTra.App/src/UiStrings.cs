/*
 * Holds the German and English user-facing strings and switches between them at run time. Apply
 * sets the English flag and writes one entry per Texts row into the application resource
 * dictionary, so the same keys hold the new language's text after each call. T picks between two
 * literals for text built in code, and MediaPlaybackFailed builds on it. LoadPreference reads the
 * stored choice and calls Apply, so it needs a running Application. Error maps German messages to
 * English when English is active, trying exact matches, then prefixes, then a lookup table and
 * finally phrase substitution.
 */
namespace DalraTra.App;

using System.IO;
using System.Windows;

/// <summary>Replaces the app's small user-visible language set without code-behind construction.</summary>
public static class UiStrings
{
    /// <summary>
    /// Each row is a resource key with its German and English text; ("UiText4", "Nur lokal", "Local
    /// only") puts "Local only" under UiText4 when English is applied and "Nur lokal" otherwise.
    /// Keys are written in array order, so if a key appeared twice the later row would win, while
    /// different keys may share the same text, as UiText39 and UiText40 do. Newlines inside a
    /// string, such as in the drop-zone hint, become real line breaks in the resource value. Adding
    /// a language would need a new tuple field here and a new branch in T.
    /// </summary>
    private static readonly (string Key, string De, string En)[] Texts =
    [
        ("UiGraphic", "Grafik", "Graphic"), ("UiCaptureEnd", "■ Session beenden", "■ End session"), ("UiPlayheadSnap", "Am Zeitkopf einrasten · ein/aus", "Snap to playhead · on/off"), ("UiHorizontalScroll", "Mausrad horizontal scrollen · ein/aus", "Horizontal mouse-wheel scrolling · on/off"),
        ("UiCapturePreviewVisible", "Live-Vorschau anzeigen (Ausschalten kann die Aufnahmeleistung verbessern)", "Show live preview (turning it off may improve recording performance)"), ("UiLivePreviewFps", "Live-Vorschau: Bilder pro Sekunde. Höhere Werte brauchen mehr Leistung. Aufnahme-FPS bleibt unverändert.", "Live preview frames per second. Higher values require more processing. Recording FPS is unchanged."), ("UiText0", "Weitere Optionen", "More options"), ("UiText1", "Weitere Optionen", "More options"),
        ("UiText2", "Ansicht zurücksetzen", "Reset layout"), ("UiText3", "Stellt die ursprünglichen Größen aller Arbeitsbereiche wieder her.", "Restore the original sizes of all panels."), ("UiText4", "Nur lokal", "Local only"), ("UiText5", "PROJEKT", "PROJECT"),
        ("UiText6", "Import nicht vollständig möglich", "Import could not be completed"), ("UiText7", "Details ansehen", "View details"), ("UiText8", "Hinweis schließen", "Dismiss notice"), ("UiText9", "Medienbibliothek", "Media library"),
        ("UiText10", "+ Medien hinzufügen", "+ Add media"), ("UiText11", "Import abbrechen", "Cancel import"), ("UiText12", "Dateien hier hineinziehen\noder oben hinzufügen.", "Drop files here\nor add them above."), ("UiText13", "+ Noch einmal zur Zeitleiste", "+ Add to timeline again"),
        ("UiText14", "Originaldateien bleiben unverändert.", "Original files remain unchanged."), ("UiText15", "Breite der Medienbibliothek", "Media library width"), ("UiText16", "Medienbereich verbreitern oder verkleinern", "Resize media library"), ("UiText17", "Vorschau", "Preview"),
        ("UiText18", "Dein nächstes Video beginnt hier.", "Your next video starts here."), ("UiStillFrame", "Standbild", "Still frame"), ("UiStillFrameHelp", "Bild des gewählten Video-Cues am Zeitkopf einfrieren und einfügen", "Freeze and insert the selected video cue’s frame at the playhead"), ("UiStepUnit", "Einheit für Zeitkopfsprünge", "Playhead step unit"), ("UiStepUnitHint", "Frames: Bildrate des ausgewählten Videos am Zeitkopf, sonst des ersten passenden Videos. Videotempo wird berücksichtigt. ms: Sprünge in Millisekunden. Die Live-Vorschau-FPS ändern die Sprungweite nicht.", "Frames: frame rate of the selected video at the playhead, otherwise the first matching video. Playback speed is accounted for. ms: steps in milliseconds. Live preview FPS does not change the step size."),
        ("UiText19", "Videos, Musik und Lyrics. Dein gemeinsamer Arbeitsbereich.", "Videos, music and lyrics. Your shared workspace."), ("UiText20", "Wiedergabe folgt im nächsten Schritt", "Playback is coming in the next step"), ("UiText21", "Breite der Eigenschaften", "Properties width"), ("UiText22", "Eigenschaften verbreitern oder verkleinern", "Resize properties"),
        ("UiText23", "Eigenschaften", "Properties"), ("UiText24", "DEINE AUSWAHL", "YOUR SELECTION"), ("UiText25", "Keine Datei ausgewählt", "No file selected"), ("UiText26", "Wähle eine Datei in der Bibliothek oder einen Clip auf der Zeitleiste.", "Select a file in the library or a clip on the timeline."),
        ("UiText27", "PROJEKTFORMAT", "PROJECT FORMAT"), ("UiText28", "QUELLDAUER · ORIGINAL", "SOURCE DURATION · ORIGINAL"), ("UiText29", "AUFLÖSUNG", "RESOLUTION"), ("UiText30", "BILDRATE", "FRAME RATE"),
        ("UiText31", "DATEIGRÖSSE", "FILE SIZE"), ("UiText32", "SPEICHERORT", "LOCATION"), ("UiText33", "TEXTAUSZUG", "TEXT EXCERPT"), ("UiText34", "Höhe der Zeitleiste", "Timeline height"),
        ("UiText35", "Höhe der Zeitleiste anpassen", "Resize timeline height"), ("UiText36", "DEIN SCHNITT", "YOUR EDIT"), ("UiText37", "Zeitleiste", "Timeline"), ("UiText38", "Klick: auswählen · Shift+Klick: Zeitkopf · Entf: entfernen", "Click: select · Shift+click: playhead · Del: remove"),
        ("UiText39", "Zeitleiste verkleinern", "Zoom out"), ("UiText40", "Zeitleiste verkleinern", "Zoom out"), ("UiText41", "Zeitleiste vergrößern", "Zoom in"), ("UiText42", "Zeitleiste vergrößern", "Zoom in"),
        ("UiText43", "Importhinweise", "Import details"), ("UiText44", "SPUREN", "TRACKS"), ("UiText45", "Projekt exportieren", "Export project"), ("UiText46", "Video mit wählbarem Codec und Qualität als MP4 rendern.", "Render MP4 with a choice of codec and quality."),
        ("UiText47", "Aus Projekt entfernen", "Remove from project"), ("UiText48", "Entfernen", "Remove"), ("UiText49", "Vorschaulautstärke", "Preview volume"), ("UiText50", "Zurück zum Anfang", "Back to beginning"),
        ("UiText51", "Nur markierte Cues am Zeitkopf schneiden · unmarkierte Video-/Ton-Partner bleiben ungeschnitten", "Split only selected cues at playhead · unselected video/audio partners remain uncut"), ("UiText52", "Zum Zeitkopf", "Go to playhead"), ("UiText53", "Zeitkopf zentrieren", "Center playhead"),
        ("UiText54", "Freien Text am Zeitkopf hinzufügen. Wird fest ins Video gerendert und ist im Player nicht abschaltbar.", "Add custom text at the playhead. Burned into the video; cannot be switched off in the player."),
        ("UiPreviewCache", "Temporäre Vorschau- und Wiederherstellungsdateien verwalten", "Manage temporary preview and recovery files"), ("UiPreloadFrames", "Bilder vorladen", "Preload frames"), ("UiPreloadFramesHint", "Vorschaupuffer anzeigen, Umgebung vorladen oder Bildpuffer leeren", "Inspect the preview buffer, preload nearby frames or clear buffered frames"),
        ("UiPreviewTemporary", "Temporäre lokale Kopie für flüssige Bearbeitung. Löschbar über die Vorschauverwaltung. Der Export verwendet die Originaldateien.", "Temporary local copy for smooth editing. Delete it using preview storage management. Export uses the original files."), ("UiPositionDuration", "Position / Projektlänge", "Position / project duration"), ("UiPausedFrameLoading", "Vorschaubild am Zeitkopf wird geladen …", "Loading preview frame at the playhead …"),
        ("UiPreviewQuality", "Vorschauqualität · kleinere Kopie wird einmal vorbereitet. Export bleibt unverändert.", "Preview quality · smaller copy is prepared once. Export stays unchanged."), ("UiLivePreviewQuality", "Aktuelle Live-Vorschau · eingestellt vor dem Sessionstart. Kleine Quellen werden nicht hochskaliert. Aufnahme und Export behalten ihre eigene Qualität.", "Current live preview · configured before the session starts. Smaller sources are not upscaled. Recording and export retain their own quality."),
        ("UiCancelPreviewPreparation", "Abbrechen · Cue aus Zeitleiste entfernen", "Cancel · remove cue from timeline"), ("UiCancelPreviewPreparationHint", "Umrechnung stoppen. Dieser Cue samt passendem Videoton wird entfernt; die Datei bleibt in der Medienbibliothek.", "Stop conversion. Remove this cue and its matching video audio; keep the file in the media library."),
        ("UiText55", "Rückgängig · Shift+U", "Undo · Shift+U"), ("UiText56", "Wiederholen · Shift+R", "Redo · Shift+R"),
        ("UiPlaying", "Wiedergabe", "Playing"), ("UiPaused", "Angehalten", "Paused"),
    ];

    /// <summary>
    /// Defaults to false, so German is active until Apply runs. Only Apply changes it, which keeps
    /// T, Error and the resource dictionary in step. It is static, so the choice is process-wide
    /// and shared by every window and control.
    /// </summary>
    public static bool English { get; private set; }

    /// <summary>
    /// Chooses between the two literals at call time, so a string fetched before a language switch
    /// keeps its old language. The tooltip set in TrackLevelControl's constructor, for instance,
    /// stays in whichever language was active when the control was created.
    /// </summary>
    public static string T(string de, string en) => English ? en : de;

    /// <summary>The notice of a preview player that failed; the detail names the file and the cause.</summary>
    public static string MediaPlaybackFailed(string detail) => T("Wiedergabe fehlgeschlagen: ", "Playback failed: ") + detail;

    /// <summary>
    /// Must run where Application.Current is set, since every row is written into its Resources;
    /// calling it again with the same flag just rewrites identical values.
    /// </summary>
    public static void Apply(bool english)
    {
        // Set before the loop so that T inside the loop already resolves to the requested
        // language.
        English = english;
        // Indexer assignment adds a missing key or replaces an existing one, so repeated calls
        // never throw on keys that are already present; each call costs one write per row.
        foreach (var item in Texts) Application.Current.Resources[item.Key] = T(item.De, item.En);
    }

    /// <summary>
    /// Reads the saved choice and applies it; a missing file or folder falls back to German. It has
    /// to run before any string is read if the saved language should show from the start, because T
    /// and the resource entries only follow English after Apply.
    /// </summary>
    public static void LoadPreference()
    {
        // Only IO and access errors are caught, and anything else propagates to the caller.
        // Apply(false) in the catch still rewrites all resource entries, so the dictionary is
        // filled even when no preference exists.
        try
        {
            // The preference file sits in a DalraTra folder under local application data.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraTra", "language.txt");
            // Only the exact text en after trimming selects English: "en\r\n" does, while "EN" or
            // "english" fall back to German because == compares ordinally and case-sensitively.
            // ReadAllText detects a byte-order mark, so a UTF-8 file with a BOM still compares
            // correctly.
            Apply(File.ReadAllText(path).Trim() == "en");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Apply(false); }
    }

    // Stable Core/import error values stay German internally; the presentation layer localizes them.
    public static string Error(string message)
    {
        // In German mode messages pass through unchanged and none of the checks below run.
        if (!English) return message;
        // This whole-message match for the text-cue import note is checked before the prefix
        // tests, so the complete English sentence is returned instead of a partial substitution.
        if (message == "Bearbeitbare Text-Cues im Projekt. Vorhandene Wort-/Zeichenzeiten und Karaoke-Gestaltung bleiben erhalten und werden ins Video gerendert.") return "Editable text cues stored in the project. Existing word/character timing and karaoke styling are preserved and rendered into the video.";
        // Prefix match with ordinal comparison: the German note may carry further sentences after
        // this opening, and all of it is replaced by one fixed English paragraph, so any extra
        // German detail is dropped.
        if (message.StartsWith("ASS aus dem Lyrics Studio als Untertitel übernommen.", StringComparison.Ordinal)) return "Lyrics Studio ASS imported as subtitles. For karaoke in the rendered video: right-click cues or the track name → Convert to text cues. Animation, exact timing and styling are preserved. Add audio/video separately; used fonts must be available locally.";
        // Uses the same prefix approach for the HTML karaoke note, and the fixed paragraph again
        // replaces the whole message. Because the comparison is ordinal, any difference in case or
        // accents in the opening words skips this branch.
        if (message.StartsWith("HTML-Karaoke-Player als Untertitel importiert.", StringComparison.Ordinal)) return "HTML karaoke player imported as subtitles. To render it: right-click → Convert to text cues. Only text, timing and styling were read; no HTML code was executed. Add media and fonts separately. Non-karaoke HTML contains reveal starts only; use ASS or .palkaslyrics for complete editing data.";
        // Exact lookup for fixed messages. A message with anything appended, such as a file name,
        // misses here and falls through to the substitutions below.
        if (Errors.TryGetValue(message, out var translated)) return translated;
        // Last resort for messages that embed variable detail: known German phrases are swapped in
        // place and the rest is kept, so "Eine Projektquelle fehlt: clip.mp4" becomes "Missing
        // project source: clip.mp4". Each Replace works on the previous result, so several phrases
        // can be replaced in one message. Replace is ordinal and case-sensitive, and text matching
        // none of the phrases comes back still in German.
        return message.Replace("Ungültige Zeitmarke:", "Invalid timestamp:")
            .Replace("Eine Projektquelle fehlt:", "Missing project source:")
            .Replace("Zeitmarken oder Text fehlen.", "Timestamps or text are missing.")
            .Replace("ungültige Zeitzeile.", "invalid timing line.");
    }

    /// <summary>
    /// Keys must equal the German message exactly, including final punctuation, because the
    /// dictionary uses the default ordinal string comparer. These are index initializers, so a
    /// repeated key would not throw; the later entry would silently replace the earlier one. Some
    /// entries contain limits such as 16 MiB, 20,000 lines or seven days. If the producing message
    /// changes, its key here must change with it, or the lookup misses and the text falls through
    /// to the phrase substitutions.
    /// </summary>
    private static readonly Dictionary<string, string> Errors = new()
    {
        ["Bitte eine Datei auf deinem Rechner auswählen."] = "Please select a file on your computer.",
        ["Keine lesbaren Video-, Audio- oder Bilddaten gefunden."] = "No readable video, audio or image data was found.",
        ["Das Bildformat der Datei konnte nicht gelesen werden."] = "The image format could not be read.",
        ["Das Audioformat der Datei konnte nicht gelesen werden."] = "The audio format could not be read.",
        ["Dieses Dateiformat wird noch nicht unterstützt."] = "This file format is not supported.",
        ["Die Datei konnte nicht gelesen werden. Sie ist möglicherweise beschädigt oder nicht unterstützt."] = "The file could not be read. It may be damaged or unsupported.",
        ["Die Datei wurde nicht gefunden oder ist nicht zugänglich."] = "The file was not found or is inaccessible.", ["Die Datei ist nicht zugänglich."] = "The file is inaccessible.", ["Die Datei ist leer."] = "The file is empty.",
        ["Mitgelieferte Medienwerkzeuge fehlen. Bitte installiere das Video Studio erneut."] = "Bundled media tools are missing. Please reinstall Video Studio.", ["Die Medienanalyse konnte nicht gestartet werden."] = "Media analysis could not be started.",
        ["Die Medienanalyse konnte nicht gestartet werden. Prüfe die FFmpeg-Installation."] = "Media analysis could not be started. Check the FFmpeg installation.", ["Die Dateiinformationen konnten nicht gelesen werden."] = "The file information could not be read.",
        ["Die Datei enthält zu viele oder ungültige Medieninformationen."] = "The file contains excessive or invalid media information.", ["Das Auslesen hat zu lange gedauert. Die Datei wurde übersprungen."] = "Reading the file timed out. The file was skipped.",
        ["Die Dauer ist unbekannt. Die Datei bleibt in der Bibliothek, kann aber noch nicht auf die Zeitleiste."] = "Duration is unknown. The file stays in the library but cannot be placed on the timeline yet.",
        ["TXT hat keine Zeitmarken: jede nichtleere Zeile wurde vorläufig auf 5 Sekunden gesetzt."] = "TXT has no timestamps: each non-empty line was provisionally set to five seconds.",
        ["LRC-Endzeiten sind geschätzt: bis zur nächsten Zeile; die letzte Dauer folgt dem Lyrics Studio."] = "LRC end times are estimated from the next line; the final duration follows Lyrics Studio.",
        ["Die Textdatei ist größer als 16 MiB."] = "The text file exceeds 16 MiB.", ["Die Textdatei ist zu groß."] = "The text file is too large.",
        ["Die Zeichenkodierung ist ungültig. Bitte die Datei als UTF-8 speichern."] = "Invalid text encoding. Please save the file as UTF-8.", ["Die Datei enthält keinen lesbaren Text."] = "The file contains no readable text.",
        ["Keine gültigen Textzeilen mit Zeitmarken gefunden."] = "No valid timestamped text found.", ["Die Datei enthält mehr als 20.000 Textzeilen."] = "The file contains more than 20,000 text lines.", ["Ungültige Zeitmarken: das Ende muss nach dem Start liegen (maximal 7 Tage)."] = "Invalid timestamps: end must follow start (maximum seven days).", ["Eine Textzeile enthält keinen sichtbaren Text."] = "A cue has no visible text.",
        ["Die WebVTT-Kopfzeile fehlt."] = "The WEBVTT header is missing.", ["Eine LRC-Zeile enthält keine gültige Zeitmarke."] = "An LRC line has no valid timestamp.", ["Die Datei enthält kein TTML-Dokument."] = "The file is not a TTML document.",
        ["Die XML-Untertitel sind beschädigt oder enthalten unzulässige Verweise."] = "XML subtitles are malformed or contain disallowed references.", ["Sequentielle TTML-Zeitcontainer werden noch nicht unterstützt."] = "Sequential TTML timing containers are not supported yet.", ["TTML mit Drop-Frame-Zeitcode wird noch nicht unterstützt."] = "TTML drop-frame timecode is not supported yet.", ["Ungültiger TTML-Bildratenfaktor."] = "Invalid TTML frame-rate multiplier.", ["Ungültige TTML-Bildrate."] = "Invalid TTML frame rate.", ["Ungültige Frame-Zeitmarke."] = "Invalid frame timestamp.", ["TTML enthält keinen body-Bereich."] = "TTML has no body element.", ["Eine Zeitmarke enthält eine ungültige Zahl."] = "A timestamp contains an invalid number.", ["Dieses Textformat wird nicht unterstützt."] = "This text format is unsupported.",
        ["Das Projektformat ist ungültig oder wird nicht unterstützt."] = "The project format is invalid or unsupported.", ["Ungültige Projektquelle."] = "Invalid project source.", ["Die Textquelle enthält keine Cues."] = "The text source has no cues.", ["Ungültige Projektspur."] = "Invalid project track.", ["Das Projekt enthält zu viele Clips."] = "The project has too many clips.", ["Ungültige Clip-Zeitmarken."] = "Invalid clip timestamps.", ["Clip und Quelle passen nicht zusammen."] = "Clip and source do not match.", ["Eine Quelldatei darf nicht als Projekt überschrieben werden."] = "A source file cannot be overwritten with a project.", ["Die Projektdatei ist leer."] = "The project file is empty.", ["Die Projektinformationen sind zu groß."] = "The project information is too large.", ["Das Projekt enthält keine vollständigen Dateipfade."] = "The project does not contain absolute file paths.", ["Im Projektpaket fehlen die Projektinformationen."] = "Project information is missing from the package.", ["Ungültiger Dateipfad im Projektpaket."] = "Invalid file path in project package.", ["Eine Mediendatei fehlt im Projektpaket."] = "A media file is missing from the package.", ["Die Dateigröße im Projektpaket stimmt nicht."] = "A media file size in the package does not match.", ["Audio gehört auf Audio-, Text auf Text- und Video/Bilder auf Videospuren."] = "Use audio tracks for audio, text tracks for text, and video tracks for videos and images.", ["Dieser Clip kann hier nicht abgelegt werden (Zeitleiste: maximal 7 Tage)."] = "This clip cannot be placed here (timeline limit: seven days)."
    };
}
