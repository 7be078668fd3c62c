/*
 * Builds and shows a modal help dialog about text shaders: each paragraph is passed in German and
 * English, and the paragraphs appear in the order they are added. It also shows the first three
 * preset shader examples, each with a label line and a read-only, scrollable code box.
 * TextShaderExample holds the name, explanation and code for one preset.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace DalraTra.App;

/// <summary>
/// Holds no state, so every call to Show builds a fresh dialog from scratch.
/// </summary>
internal static class TextShaderHelp
{
    internal static void Show(Window owner)
    {
        // Everything shown comes from this one dialog instance, so the order of the Text and Body
        // calls below is the order the reader sees.
        StudioDialog dialog = new(owner, UiStrings.T("Text-Shader verstehen","Understanding text shaders"), 760);
        dialog.Text(UiStrings.T("Ein Text-Shader berechnet für jeden Punkt der Schrift eine Farbe und Deckkraft. Die Buchstabenform liefert das Studio. Du veränderst ihre Füllung; Kontur, Schatten und Hintergrund bleiben separat.",
            "A text shader calculates colour and opacity at each point of the text. The studio supplies the letter shapes. You change their fill; outline, shadow and background remain separate."));
        dialog.Text(UiStrings.T("uv.x läuft von links (0) nach rechts (1), uv.y von oben nach unten – jeweils über das Textrechteck. Das sind keine Buchstabennummern. Eine räumliche Aufdeckkante erkennt weder Wörter noch einzelne Zeichen; dafür gibt es die Timing-Animationen.",
            "uv.x runs from left (0) to right (1), uv.y from top to bottom across the text rectangle. These are not letter indices. A spatial reveal does not recognize words or characters; use timing animations for those."));
        dialog.Text(UiStrings.T("color.rgb enthält die Grundfarbe, color.a startet bei 1. Gib float4(Rot, Grün, Blau, Deckkraft) mit Werten von 0 bis 1 zurück. Das Studio wendet anschließend die Textmaske und Kantenglättung an; außerhalb der Buchstaben wird nichts hinzugezeichnet.",
            "color.rgb contains the base colour; color.a starts at 1. Return float4(red, green, blue, opacity) with values from 0 to 1. The studio then applies the text mask and antialiasing; nothing is added outside the letters."));
        dialog.Text(UiStrings.T("time ist die Zeit im Cue plus Schnittversatz, in Sekunden. duration ist die aktuelle Cue-Länge. Ein verschobener Cue behält seine Animation; ein gekürzter Cue beginnt an seiner bisherigen Quellstelle. time / duration kann nach einem Schnitt größer als 1 werden. Verwende saturate, wenn du auf 0–1 begrenzen möchtest.",
            "time is local cue time plus trim offset, in seconds. duration is the current cue length. Moving a cue preserves its animation; trimming starts at the existing source position. time / duration can exceed 1 after trimming. Use saturate to clamp to 0–1."));
        dialog.Text(UiStrings.T("lerp(a,b,t) mischt zwei Werte. sin erzeugt eine Welle. frac liefert den Nachkommaanteil für Wiederholungen. smoothstep erzeugt eine weiche Kante. Eine Frequenz im Code ist kein automatisch erkannter Beat.",
            "lerp(a,b,t) blends two values. sin creates a wave. frac returns the fractional part for repetition. smoothstep creates a soft edge. A frequency in code is not a detected beat."));
        // Take(3) caps the list at three examples. If Examples() returns fewer, all of them are
        // shown, and an empty sequence simply adds nothing between the surrounding paragraphs.
        foreach (TextShaderExample example in TextShaderWorkspace.Examples().Take(3))
        {
            // A label line joins the name and explanation with a middle dot, for example "Wave ·
            // Moves the fill".
            dialog.Text(example.Name + " · " + example.Explanation);
            // The code box is added straight to Body because dialog.Text only takes plain text.
            // Because it is a read-only TextBox, the code can still be selected and copied but not
            // edited. The fixed height of 180 with automatic scroll bars makes long code scroll
            // inside the box instead of stretching the dialog, and the Consolas font keeps the
            // code's columns aligned.
            dialog.Body.Children.Add(new TextBox { Text=example.Code, IsReadOnly=true, AcceptsReturn=true, FontFamily=new FontFamily("Consolas"), FontSize=12, Height=180,
                HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, VerticalScrollBarVisibility=ScrollBarVisibility.Auto });
        }
        // This paragraph comes after the examples, so the editor workflow is described once the
        // reader has already seen sample code.
        dialog.Text(UiStrings.T("Eine Vorlage auswählen ersetzt sofort Code und Vorschau und startet die Animation am Cue-Anfang. Eigene Codeänderungen anschließend mit Prüfen & Vorschau prüfen; dabei bleibt die gewählte Zeit erhalten. Übernehmen speichert die Gestaltung, Abbrechen stellt den vorherigen Stand wieder her. Bei Fehlern bleibt die letzte gültige Füllung sichtbar. Die Fehlerzeile lässt sich direkt anspringen. Code und Shader-Name werden im Projekt gespeichert; über Shader speichern erhältst du zusätzlich eine wiederverwendbare HLSL-Datei. Als persönliche Textvorlage lassen sich auch Layout und Gestaltung sichern.",
            "Selecting a preset immediately replaces code and preview and restarts animation at the cue beginning. Validate your own edits with Check & preview; this retains your inspection time. Apply saves the styling; Cancel restores the previous state. Errors retain the last valid fill. Jump directly to the error line. Code and shader name are stored in the project; Save shader also creates a reusable HLSL file. A personal text preset can preserve the layout and styling too."));
        dialog.Text(UiStrings.T("Grenzen: HLSL ps_2_0, maximal 32.768 Zeichen, keine externen Includes oder Texturen. Definiere StudioText, keinen eigenen main-Einstieg. Unity ShaderLab und GLSL müssen angepasst werden. Sehr komplexe Berechnungen können das Instruktionsbudget überschreiten. Farben werden auf 0–1 begrenzt: HDR-Leuchtdichte stellst du über die HDR-Lichteinstellungen ein, nicht durch Rückgabewerte über 1. Die Detailvorschau bleibt SDR und zeigt die Füllung, nicht die vollständige Szene.",
            "Limits: HLSL ps_2_0, up to 32,768 characters, no external includes or textures. Define StudioText, not your own main. Adapt Unity ShaderLab and GLSL. Complex calculations may exceed the instruction budget. Colours clamp to 0–1: set HDR luminance through HDR light settings, not return values above 1. The detail preview is SDR and shows the fill, not the complete scene."));
        // The only action is a close button that calls dialog.Close. It is registered through
        // FixedActions so the dialog has exactly one way out.
        Button close = dialog.Button(UiStrings.T("Schließen","Close"), dialog.Close, null, true); dialog.FixedActions(close);
        // ShowDialog blocks until the dialog closes, so Show returns only after the user dismisses
        // the help.
        dialog.ShowDialog();
    }
}
/// <summary>
/// As a record, two examples are equal when their name, explanation and code all match.
/// </summary>
internal sealed record TextShaderExample(string Name, string Explanation, string Code)
{
    /// <summary>
    /// Returns only the name, so any place that turns an example into text, such as a list entry
    /// with no template, shows its name and not the full record.
    /// </summary>
    public override string ToString() => Name;
}
