/*
 * Builds and wires the text-fill dialog from local closures that share state: the current style,
 * the per-letter colour map, the checked shader code and the last compile error line. Each control
 * change goes through Update, which shows the panel for the selected mode and validates the base
 * colour and the mode's candidate fill. Only when both pass does Update store the style as
 * current, redraw the preview and call live. Shader code enters the fill only after CheckShader
 * compiles it, and letter colours change only through the colour actions. A per-frame clock
 * advances the transport; closing unhooks it and, without Apply, restores the initial style.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// These are the handles to the open dialog; Result reads the applied style and stays null until
/// Apply.
/// </summary>
internal sealed record TextFillSession(
    StudioDialog Dialog, TextDesignView Preview, ShaderPreviewTransport Transport,
    Func<CueStyle?> Result);

internal static partial class TextFillEditor
{
    /// <summary>
    /// Builds the text-fill dialog: a fitted preview of the text, the fill mode and its settings, and
    /// for shader fills the presets, the code with Check &amp; preview and a transport over the cue's
    /// time. Every valid change reaches <paramref name="live"/>; an invalid one keeps the last valid
    /// fill. Apply makes Result the chosen style; closing otherwise hands <paramref name="live"/> the
    /// initial style again and Result stays null.
    /// </summary>
    internal static TextFillSession Create(Window owner, CueStyle initial, string text, Action<CueStyle>? live = null,
                                           double duration = 5, double sourceOffset = 0, VideoFrameSize? canvas = null)
    {
        var dialog = new StudioDialog(owner, UiStrings.T("Textfüllung", "Text fill"), 760);
        // Without a stored fill, the settings start from a default TextFill.
        var fill = initial.Fill ?? new TextFill();
        var current = initial;
        CueStyle? result = null;
        // building suppresses Update while the controls are created and their events fire. It is
        // cleared just before the one Update at the end.
        var building = true;
        // Holds the shader code the fill uses; edits in the code box replace it only after
        // CheckShader compiles them.
        var shaderCode = fill.ShaderCode ?? TextInkShader.Template;
        // Maps letter colours by text-element index from 0; ToDictionary needs distinct indices in
        // the stored list.
        var letters = (fill.Letters ?? []).ToDictionary(l => l.Index, l => l.Color);
        // Counts text elements, so a letter written with combining marks counts as one.
        var elements = StringInfo.ParseCombiningCharacters(text).Length;

        // The preview only shows the fill; positioning by dragging belongs to the text editor.
        var preview = new TextDesignView { Text = string.IsNullOrWhiteSpace(text) ? "Text" : text, CueAppearance = initial, FitText = true, PreviewCanvas = canvas, ShaderDuration = duration, ShaderTime = sourceOffset, Height = 220, IsHitTestVisible = false, Margin = new Thickness(0, 0, 0, 8) };
        dialog.Body.Children.Add(preview);
        var transport = new ShaderPreviewTransport(duration, sourceOffset);
        // Moving or playing the transport only redraws the preview at the new source time; the
        // style stays unchanged.
        transport.Changed += () => { preview.ShaderTime = transport.SourceTime; preview.InvalidateVisual(); };
        dialog.Body.Children.Add(transport);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        dialog.Body.Children.Add(status);

        var modes = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var mode in Enum.GetValues<TextFillMode>())
            modes.Items.Add(new ComboBoxItem { Tag = mode, IsSelected = mode == fill.Mode, Content = mode switch
            {
                TextFillMode.Solid => UiStrings.T("Einfarbig", "Solid colour"),
                TextFillMode.Gradient => UiStrings.T("Farbverlauf", "Gradient"),
                TextFillMode.Letters => UiStrings.T("Farbe je Buchstabe", "Colour per letter"),
                TextFillMode.Shader => UiStrings.T("Shader", "Shader"),
                _ => mode.ToString()
            } });
        dialog.Body.Children.Add(modes);
        // With no selection, the mode falls back to Solid.
        TextFillMode Mode() => modes.SelectedItem is ComboBoxItem { Tag: TextFillMode mode } ? mode : TextFillMode.Solid;

        TextBox Field(Panel panel, string label, string value, double height = double.NaN)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 4, 0, 2) });
            var box = new TextBox { Text = value, Height = height, Margin = new Thickness(0, 0, 0, 4) };
            panel.Children.Add(box);
            return box;
        }

        // The picker follows live into the box, so the preview updates while choosing; cancel restores the box.
        void Pick(Panel panel, TextBox box, string title) => AddAction(panel, UiStrings.T("Farbe wählen …", "Pick colour …"), () =>
        {
            var before = box.Text;
            box.Text = StudioColorPicker.Show(dialog, title, before, value => box.Text = value, true) ?? before;
        });

        var basics = new StackPanel();
        var color = Field(basics, UiStrings.T("Grundfarbe (#RRGGBB)", "Base colour (#RRGGBB)"), initial.Color);
        Pick(basics, color, UiStrings.T("Grundfarbe", "Base colour"));
        dialog.Body.Children.Add(basics);

        var gradient = new StackPanel();
        gradient.Children.Add(new TextBlock { Text = UiStrings.T("Winkel (°)", "Angle (°)"), Margin = new Thickness(0, 4, 0, 2) });
        var angle = new Slider { Minimum = 0, Maximum = 360, Value = fill.Angle, SmallChange = 1, LargeChange = 15 };
        gradient.Children.Add(angle);
        // Stored stops show as percent and colour, so position 0.5 reads "50 #…". With fewer than
        // two stops, a pair from the base colour to a fixed second colour is offered.
        var stops = Field(gradient, UiStrings.T("Farbstopps, einer je Zeile: Position in % und Farbe, z. B. „0 #FFFFFF“", "Colour stops, one per line: position in % and colour, e.g. “0 #FFFFFF”"),
            string.Join("\n", (fill.Stops is { Length: >= 2 } known ? known : [new(0, initial.Color), new(1, "#79DDFF")])
                .Select(s => (s.Position * 100).ToString("0.##", CultureInfo.InvariantCulture) + " " + s.Color)), 90);
        stops.AcceptsReturn = true;
        dialog.Body.Children.Add(gradient);

        var perLetter = new StackPanel();
        var assigned = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .8 };
        var positions = Field(perLetter, UiStrings.T($"Buchstaben 1–{elements}, z. B. „1-3, 7“", $"Letters 1–{elements}, e.g. “1-3, 7”"), "1");
        var letterColor = Field(perLetter, UiStrings.T("Farbe dieser Buchstaben", "Colour of these letters"), "#FFD54A");
        var letterActions = new WrapPanel();
        perLetter.Children.Add(letterActions);
        Pick(letterActions, letterColor, UiStrings.T("Buchstabenfarbe", "Letter colour"));
        perLetter.Children.Add(assigned);
        dialog.Body.Children.Add(perLetter);

        var shader = new StackPanel();
        var examples = TextShaderWorkspace.Examples();
        shader.Children.Add(new TextBlock { Text = UiStrings.T("Vorlage", "Preset"), Margin = new Thickness(0, 4, 0, 2) });
        var presets = new ComboBox { ItemsSource = examples, Margin = new Thickness(0, 0, 0, 4) };
        shader.Children.Add(presets);
        var name = Field(shader, UiStrings.T("Shader-Name", "Shader name"), fill.ShaderName ?? "");
        var code = Field(shader, UiStrings.T("HLSL-Code mit StudioText", "HLSL code defining StudioText"), shaderCode, 240);
        code.AcceptsReturn = code.AcceptsTab = true;
        code.FontFamily = new FontFamily("Consolas");
        code.HorizontalScrollBarVisibility = code.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var shaderActions = new WrapPanel();
        shader.Children.Add(shaderActions);
        dialog.Body.Children.Add(shader);
        // Holds the line of the last shader compile error, counted from 1. It is null when the
        // last check passed or no line was found.
        int? errorLine = null;

        // The candidate fill from the controls; null means the settings are not valid yet.
        TextFill? Candidate(out string? problem)
        {
            problem = null;
            switch (Mode())
            {
                case TextFillMode.Gradient:
                    var parsed = new List<TextGradientStop>();
                    // Each non-empty line must be "percent colour", and a trailing % is allowed.
                    // The percent is clamped, so "150% #FF0000" becomes position 1. Any bad line
                    // rejects the whole fill.
                    foreach (var line in stops.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length != 2 || !double.TryParse(parts[0].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) || !IsColor(parts[1]))
                        { problem = UiStrings.T("Ungültiger Farbstopp: ", "Invalid colour stop: ") + line; return null; }
                        parsed.Add(new TextGradientStop(Math.Clamp(percent / 100, 0, 1), parts[1]));
                    }
                    if (parsed.Count < 2) { problem = UiStrings.T("Ein Verlauf braucht mindestens zwei Farbstopps.", "A gradient needs at least two colour stops."); return null; }
                    // Stops are sorted by position and the angle is rounded to whole degrees, so
                    // 37.6 becomes 38.
                    return new TextFill(TextFillMode.Gradient, Math.Round(angle.Value), [.. parsed.OrderBy(s => s.Position)]);
                case TextFillMode.Letters:
                    return new TextFill(TextFillMode.Letters, Letters: [.. letters.OrderBy(l => l.Key).Select(l => new TextLetterColor(l.Key, l.Value))]);
                case TextFillMode.Shader:
                    // Uses the checked code rather than the box text, and stores a blank name as
                    // null.
                    return new TextFill(TextFillMode.Shader, ShaderCode: shaderCode, ShaderName: string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim());
                case TextFillMode.Solid:
                    // Solid is stored as no fill, leaving only the base colour.
                    return null;
                default:
                    // Any other mode keeps the existing fill settings under the new mode.
                    return fill with { Mode = Mode() };
            }
        }

        void Update()
        {
            if (building) return;
            var mode = Mode();
            gradient.Visibility = mode == TextFillMode.Gradient ? Visibility.Visible : Visibility.Collapsed;
            perLetter.Visibility = mode == TextFillMode.Letters ? Visibility.Visible : Visibility.Collapsed;
            // The transport is visible exactly when the shader panel is.
            shader.Visibility = transport.Visibility = mode == TextFillMode.Shader ? Visibility.Visible : Visibility.Collapsed;
            assigned.Text = letters.Count == 0 ? UiStrings.T("Noch keine Buchstaben gefärbt.", "No letters coloured yet.")
                : string.Join(", ", letters.OrderBy(l => l.Key).Select(l => $"{l.Key + 1}: {l.Value}"));
            // Each failing check writes the status and returns before current, the preview or live
            // change, which keeps the last valid fill on screen.
            if (!IsColor(color.Text.Trim())) { status.Text = UiStrings.T("Ungültige Grundfarbe; die letzte gültige Füllung bleibt sichtbar.", "Invalid base colour; the last valid fill stays visible."); return; }
            var candidate = Candidate(out var problem);
            if (problem is not null) { status.Text = problem + UiStrings.T(" Die letzte gültige Füllung bleibt sichtbar.", " The last valid fill stays visible."); return; }
            // Every other style property comes from the opening style; only the colour and the
            // fill come from the controls.
            var next = initial with { Color = color.Text.Trim(), Fill = candidate };
            // TextFillRules can still reject a parsed fill, and its message becomes the status.
            try { TextFillRules.Validate(next.Fill); }
            catch (InvalidDataException error) { status.Text = error.Message; return; }
            // A pending shader error message stays visible until a check passes.
            if (errorLine is null) status.Text = "";
            current = next;
            preview.CueAppearance = current;
            preview.InvalidateVisual();
            live?.Invoke(current);
        }

        // Code is taken only once it compiles; the compiler reports lines of the user's code from 1.
        bool CheckShader()
        {
            try
            {
                TextInkShader.Compile(code.Text);
                shaderCode = code.Text;
                errorLine = null;
                status.Text = UiStrings.T("Shader geprüft.", "Shader checked.");
                return true;
            }
            catch (InvalidDataException error)
            {
                var match = Regex.Match(error.Message, @"TextShader\((\d+)");
                errorLine = match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                status.Text = UiStrings.T("Shader-Fehler; die letzte gültige Füllung bleibt sichtbar:\n", "Shader error; the last valid fill stays visible:\n") + error.Message;
                return false;
            }
        }

        AddAction(letterActions, UiStrings.T("Färben", "Colour"), () =>
        {
            if (!IsColor(letterColor.Text.Trim())) { status.Text = UiStrings.T("Ungültige Buchstabenfarbe.", "Invalid letter colour."); return; }
            // An unreadable list colours nothing. Otherwise each chosen index gets the colour,
            // overwriting any earlier one.
            var chosen = Positions(positions.Text, elements);
            if (chosen is null) { status.Text = UiStrings.T("Ungültige Buchstabenangabe.", "Invalid letter list."); return; }
            foreach (var index in chosen) letters[index] = letterColor.Text.Trim();
            Update();
        });
        AddAction(letterActions, UiStrings.T("Farbe entfernen", "Remove colour"), () =>
        {
            // An unreadable list removes nothing.
            foreach (var index in Positions(positions.Text, elements) ?? []) letters.Remove(index);
            Update();
        });
        AddAction(letterActions, UiStrings.T("Alle zurücksetzen", "Reset all"), () => { letters.Clear(); Update(); });
        AddAction(shaderActions, UiStrings.T("Prüfen & Vorschau", "Check & preview"), () => { if (CheckShader()) Update(); });
        AddAction(shaderActions, UiStrings.T("Zur Fehlerzeile", "Go to error line"), () =>
        {
            // Ignores a missing line or one past the current code, for example after the code was
            // shortened.
            if (errorLine is not { } line || line < 1 || line > code.LineCount) return;
            // The text box counts lines from 0.
            var start = code.GetCharacterIndexFromLineIndex(line - 1);
            code.Focus();
            code.Select(start, code.GetLineLength(line - 1));
            code.ScrollToLine(line - 1);
        });
        AddAction(shaderActions, UiStrings.T("Shader speichern …", "Save shader …"), () =>
        {
            // The suggested file name is the trimmed shader name, or TextShader, plus .hlsl.
            var save = new SaveFileDialog { Filter = "HLSL (*.hlsl)|*.hlsl", FileName = (string.IsNullOrWhiteSpace(name.Text) ? "TextShader" : name.Text.Trim()) + ".hlsl" };
            if (save.ShowDialog(dialog) != true) return;
            // I/O and access failures are shown in a message rather than thrown; other exceptions
            // pass through.
            try { File.WriteAllText(save.FileName, code.Text); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StudioDialog.Info(dialog, "Video Studio", error.Message); }
        });
        AddAction(shaderActions, UiStrings.T("Shader verstehen …", "Understanding shaders …"), () => TextShaderHelp.Show(dialog));

        // A preset replaces code and preview at once and plays from the cue's beginning.
        presets.SelectionChanged += (_, _) =>
        {
            if (presets.SelectedItem is not TextShaderExample example) return;
            code.Text = example.Code;
            name.Text = example.Name;
            // A preset that fails to compile stays in the box with its error, and the fill is
            // unchanged.
            if (!CheckShader()) return;
            Update();
            transport.Seek(0);
            transport.SetPlaying(true);
        };
        // The letter boxes and the code box have no change handler; they take effect only through
        // their action buttons.
        modes.SelectionChanged += (_, _) => Update();
        color.TextChanged += (_, _) => Update();
        angle.ValueChanged += (_, _) => Update();
        stops.TextChanged += (_, _) => Update();
        name.TextChanged += (_, _) => Update();

        // Apply keeps the last valid style, not whatever an error currently shows.
        var apply = dialog.Button(UiStrings.T("Übernehmen", "Apply"), () => { result = current; dialog.Close(); }, isPrimary: true);
        var cancel = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, cancel: true);
        dialog.FixedActions(apply, cancel);

        // Shader time runs in real time while the transport plays.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        // Each rendering frame advances the transport by the real time since the previous frame.
        EventHandler tick = (_, _) => { var now = clock.Elapsed; transport.Advance((now - last).TotalSeconds); last = now; };
        CompositionTarget.Rendering += tick;
        dialog.Closed += (_, _) =>
        {
            // The handler must be unhooked because CompositionTarget.Rendering is static and would
            // keep calling into the closed dialog.
            CompositionTarget.Rendering -= tick;
            // Without Apply the caller's live preview goes back to where it started.
            if (result is null) live?.Invoke(initial);
        };

        // Update runs here for the first time, setting panel visibility and status and making the
        // first live call.
        building = false;
        Update();
        return new TextFillSession(dialog, preview, transport, () => result);
    }

    /// <summary>Letter numbers from 1 as typed ("1-3, 7"), turned into text-element indices from 0; null
    /// when the list cannot be read or leaves the text.</summary>
    private static int[]? Positions(string value, int count)
    {
        // A sorted set merges overlaps, so "1-3, 2" gives indices 0, 1 and 2.
        var result = new SortedSet<int>();
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var range = part.Split('-', StringSplitOptions.TrimEntries);
            // Each part is one number or first-last. Zero, reversed ranges, numbers past count or
            // extra dashes fail the whole list, and "2-" fails because its empty end does not
            // parse.
            if (range.Length is < 1 or > 2 || !int.TryParse(range[0], out var first) || !int.TryParse(range[^1], out var last) || first < 1 || last < first || last > count) return null;
            for (var index = first; index <= last; index++) result.Add(index - 1);
        }
        // An empty input yields null rather than an empty array.
        return result.Count == 0 ? null : [.. result];
    }

    /// <summary>The colour forms a text style stores: #RRGGBB or #AARRGGBB.</summary>
    private static bool IsColor(string value) => Regex.IsMatch(value, @"\A#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})\z");
}
