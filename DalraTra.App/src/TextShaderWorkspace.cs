namespace DalraTra.App;

/// <summary>
/// The text-shader presets the fill editor offers and the shader help shows. The code is the studio's
/// own, kept on TextInkShader; the first three are the simplest and serve as the help's examples.
/// </summary>
internal static class TextShaderWorkspace
{
    /// <summary>
    /// Builds a fresh array on each call, so every title and description goes through UiStrings.T
    /// when it is asked for. Order matters: the help shows the first three as its examples, so
    /// Template, Shine and LightSweep must stay at the front.
    /// </summary>
    internal static TextShaderExample[] Examples() =>
    [
        new(UiStrings.T("Farbwelle", "Colour wave"), UiStrings.T("Zwei Farben wandern als Welle von links nach rechts durch den Text.", "Two colours travel through the text as a wave from left to right."), TextInkShader.Template),
        new(UiStrings.T("Glanz", "Shine"), UiStrings.T("Ein heller Streifen läuft immer wieder über die Grundfarbe.", "A bright band runs over the base colour again and again."), TextInkShader.Shine),
        new(UiStrings.T("Lichtstreif", "Light sweep"), UiStrings.T("Ein schmales Licht streicht über die Buchstaben, danach bleibt der Metalltitel sichtbar.", "A narrow light sweeps across the letters, then the metallic title stays lit."), TextInkShader.LightSweep),
        new(UiStrings.T("Platin-Reflex", "Platinum reflection"), UiStrings.T("Platin über die ganze Cue-Länge mit einem weißen Reflex, der vor dem Ende abklingt.", "Platinum for the whole cue with one white reflection that clears before the end."), TextInkShader.PlatinumReflection),
        new(UiStrings.T("Platin-Aufdeckung", "Platinum sweep"), UiStrings.T("Langsames Aufdecken in kühlem Platin, danach ein Reflex von links nach rechts.", "A slow reveal in cool platinum, then one reflection from left to right."), TextInkShader.PlatinumSweep),
        new(UiStrings.T("Glitch-Aufdeckung", "Glitch reveal"), UiStrings.T("Kurz fehlende Pixelblöcke und Scanlinien; beim Springen immer gleich.", "Brief missing pixel blocks and scan lines; the same at every seek."), TextInkShader.GlitchReveal),
        new(UiStrings.T("Glitch-Ausbruch", "Glitch burst"), UiStrings.T("Digitale Aussetzer, helle Fragmente und Farbrauschen, die sauber enden.", "Digital dropouts, bright fragments and colour noise that resolve cleanly."), TextInkShader.GlitchBurst),
        new(UiStrings.T("Pixelspur", "Pixel wake"), UiStrings.T("Passt zum Pixelflug: Der Text erscheint hinter der Pixelwolke in Bildkoordinaten.", "Matches the pixel flight: text appears behind the pixel cloud in canvas coordinates."), TextInkShader.PixelWake),
    ];
}
