using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>Stores the edited graphic text.</summary>
    private void CommitGraphicText(TimelineClip clip, TextBox text)
    {
        timeline.EditGraphicText(clip, text.Text);
    }

    /// <summary>Applies the typeface picked in the drop-down.</summary>
    private void ChooseGraphicFont(TimelineClip clip, ComboBox fonts, CueStyle style)
    {
        if (fonts.SelectedItem is StudioFont font)
        {
            // The cue's own text style is changed when it has one; otherwise the passed style is
            // the base.
            UpdateGraphic(clip, g => g with { TextStyle = (g.TextStyle ?? style) with { Font = font.Name, FontFile = font.File } });
        }
    }

    /// <summary>Opens the font browser and selects its choice in the drop-down.</summary>
    private void BrowseGraphicFont(TimelineClip clip, FrameworkElement body, TextBox text, ComboBox fonts, CueStyle style)
    {
        CueStyle current = clip.Appearance?.Graphic?.TextStyle ?? style;
        // The browser is seeded with the cue's current style and text, so it can preview the real
        // words.
        StudioFont? course = FontBrowser.Show(Window.GetWindow(body) ?? this, current, text.Text, SettingsDirectory);
        if (course is not null)
        {
            // The chosen font is resolved through the catalogue so the drop-down gets an entry
            // that is part of its item list.
            course = FontCatalog.EnsureChoice(current with { Font = course.Name, FontFile = course.File });
            // The item source is replaced before selecting, because an item outside the source
            // cannot be selected. Setting the selection then triggers the drop-down's font handler
            // to apply it.
            fonts.ItemsSource = FontCatalog.ChoicesFor(course);
            fonts.SelectedItem = course;
        }
    }

    /// <summary>Loads a font file and selects it in the drop-down.</summary>
    private void LoadGraphicFont(ComboBox fonts)
    {
        StudioFont? loaded = FontCatalog.Load(this);
        if (loaded is not null)
        {
            fonts.ItemsSource = FontCatalog.ChoicesFor(loaded);
            fonts.SelectedItem = loaded;
        }
    }

    private void SetGraphicTextSize(TimelineClip clip, CueStyle style, double v)
    {
        UpdateGraphic(clip, g => g with { TextStyle = (g.TextStyle ?? style) with { Size = v } });
    }

    /// <summary>Sets the text colour; kinetic graphics also take it as their own colour.</summary>
    private void SetGraphicTextColour(TimelineClip clip, CueStyle style, bool kinetic, string v)
    {
        // For a kinetic graphic the graphic colour is set along with the text style; for any other
        // graphic the graphic colour stays as it was.
        UpdateGraphic(clip, g => g with { Color = kinetic ? v : g.Color, TextStyle = (g.TextStyle ?? style) with { Color = v } });
    }

    private void SetGraphicTextBold(TimelineClip clip, CueStyle style, bool v)
    {
        UpdateGraphic(clip, g => g with { TextStyle = (g.TextStyle ?? style) with { Bold = v } });
    }

    /// <summary>Takes the colour and fill of a text preset.</summary>
    private void ApplyGraphicTextPreset(TimelineClip clip, CueStyle style, CueStyle v)
    {
        // Only colour and fill come from the preset; font, size and boldness stay as they were.
        UpdateGraphic(clip, g => g with { TextStyle = (g.TextStyle ?? style) with { Color = v.Color, Fill = v.Fill } });
    }
}
