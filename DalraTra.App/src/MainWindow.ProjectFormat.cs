/*
 * Builds the project format labels and the menu that sets the canvas shape and colour output, plus
 * a dialog for the SDR reference white. The labels read the timeline's AspectRatio and ColorMode,
 * and a null ColorMode reads as choosing SDR or HDR at export. Each click builds a new ContextMenu
 * through a ProjectFormatMenu that holds this window and the menu. EditReferenceWhite checks the
 * entered nits before writing them, and it keeps the colour mode unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>The canvas shape and colour output the project is edited and exported in.</summary>
    public string ProjectFormatLabel => (timeline.AspectRatio switch
    {
        VideoAspectRatio.Landscape => "16:9",
        VideoAspectRatio.Portrait => "9:16",
        VideoAspectRatio.SpotifyCanvas => "Spotify Canvas",
        _ => UiStrings.T("Automatisch", "Automatic")
    }) + " · " + (timeline.ColorMode?.ToString().ToUpperInvariant() ?? UiStrings.T("SDR/HDR beim Export", "SDR/HDR at export"));

    /// <summary>The 1080p canvas size; an automatic format follows the first video or image.</summary>
    public string ProjectResolutionLabel => $"{VideoExport.FrameSize(timeline, VideoAspectRatio.Auto).Width} × {VideoExport.FrameSize(timeline, VideoAspectRatio.Auto).Height}";

    /// <summary>
    /// The menu is built anew on each click, because its check marks are only set while it is
    /// built.
    /// </summary>
    private void ProjectFormat_Click(object sender, RoutedEventArgs e)
    {
        // While the window is busy the click opens no menu, so the format cannot change during a
        // running operation.
        if (IsBusy) return;
        // The sender is cast to FrameworkElement, so this handler must only be attached to such
        // elements; the menu opens below it.
        ContextMenu menu = new() { PlacementTarget = (FrameworkElement)sender, Placement = PlacementMode.Bottom };
        // The helper adds its items to this menu and reaches the window through owner.
        ProjectFormatMenu format = new() { owner = this, menu = menu };
        format.AddAspectRatio(VideoAspectRatio.Auto, "Automatisch · wie das erste Video", "Automatic · like the first video");
        format.AddAspectRatio(VideoAspectRatio.Landscape, "Querformat · 16:9", "Landscape · 16:9");
        format.AddAspectRatio(VideoAspectRatio.Portrait, "Hochformat · 9:16", "Portrait · 9:16");
        format.AddAspectRatio(VideoAspectRatio.SpotifyCanvas, "Spotify Canvas", "Spotify Canvas");
        menu.Items.Add(new Separator());
        // Null means no fixed colour mode, which the format label shows as SDR/HDR at export.
        format.AddColourMode(null, "Farbausgabe beim Export wählen", "Choose colour output at export");
        format.AddColourMode(ExportColorMode.Sdr, "SDR", "SDR");
        format.AddColourMode(ExportColorMode.Hdr, "HDR · PQ / BT.2020", "HDR · PQ / BT.2020");
        MenuItem white = new() { Header = UiStrings.T("SDR-Referenzweiß …", "SDR reference white …") };
        white.Click += format.OnEditReferenceWhite;
        menu.Items.Add(white);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Only the reference white changes; the project's colour mode stays as chosen.
    /// </summary>
    private void EditReferenceWhite()
    {
        StudioDialog dialog = new(this, UiStrings.T("SDR-Referenzweiß", "SDR reference white"), 560);
        dialog.Text(UiStrings.T("SDR-Referenzweiß · Nits (cd/m²), 80–1000", "SDR reference white · nits (cd/m²), 80–1000"));
        var input = ReferenceWhiteInput();
        dialog.Body.Children.Add(input);
        dialog.Text(ReferenceWhiteExplanation);
        dialog.FixedActions(
            dialog.Button(UiStrings.T("Übernehmen", "Apply"), () =>
            {
                // If the text does not parse or is out of range, the hint appears and the dialog
                // stays open for another try.
                if (!ReadReferenceWhite(input, out var nits))
                {
                    StudioDialog.Info(dialog, "Video Studio", UiStrings.T("Bitte 80 bis 1000 Nits eingeben.", "Enter 80 to 1000 nits."));
                    return;
                }
                // The current ColorMode is passed back unchanged, so only the nits value is
                // replaced.
                timeline.SetColorSettings(timeline.ColorMode, nits);
                dialog.Close();
            }, isDefault: true),
            dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, cancel: true));
        // ShowDialog blocks until Apply or Cancel closes the dialog.
        dialog.ShowDialog();
    }
}
