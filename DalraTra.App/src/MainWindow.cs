/*
 * Builds two parts of the main window's interface: a modal credits dialog and the cue properties
 * inspector. ShowCredits adds headings, text, inline links and link buttons to the dialog in
 * display order. Every link, inline or button, opens through OpenLink. RefreshCueInspector keeps
 * the timing line current on every call. It rebuilds the property fields only when the inspector
 * is not in use and its panel is showing, and it uses the refreshingInspector flag to block nested
 * rebuilds. CompatibleSelection narrows a multi-selection to cues of one format, and CueTimingText
 * formats a clip's times in the current UI language.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Creates the credits dialog, adding children to its body one after another, so the order of
    /// the calls below is the top-to-bottom order on screen.
    /// </summary>
    private void ShowCredits()
    {
        var dialog = new StudioDialog(this, "Credits", 620);
        // The suffix depends on the UI language, English giving "com" and German "de", and the
        // project entries below build their link targets from it.
        string domain = "brightfield-" + (UiStrings.English ? "com" : "de") + ".example";
        dialog.Body.Children.Add(new TextBlock { Text = "Brightfield Media · Video Studio", FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 4) });
        var version = new TextBlock { Text = this.BetaVersion, FontSize = 11, Margin = new(0, 0, 0, 18) };
        // A resource reference rather than a fixed brush, so the colour follows later changes to
        // the StudioMuted resource.
        version.SetResourceReference(TextBlock.ForegroundProperty, "StudioMuted");
        dialog.Body.Children.Add(version);
        var author = new TextBlock { Text = "Jordan Reed", FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 4) };
        author.SetResourceReference(TextBlock.ForegroundProperty, "StudioAccent");
        dialog.Body.Children.Add(author);
        dialog.Text(UiStrings.T("Entwicklung · Künstlername: Reed / Brightfield Media", "Development · Artist name: Reed / Brightfield Media"));
        // The year is read from the local clock each time the dialog opens, not stored.
        dialog.Text($"© {DateTime.Now.Year} Jordan Reed · Brightfield Media\n" + UiStrings.T("Alle Rechte vorbehalten. Für enthaltene Drittanbieter-Komponenten gelten deren jeweilige Lizenzen.", "All rights reserved. Bundled third-party components are covered by their respective licenses."));
        dialog.Text(UiStrings.T("Von Creator für Creator. Danke, dass du das Studio nutzt und mit deinem Feedback weiterbringst!", "From a creator, for creators. Thank you for using the studio and helping it grow with your feedback!"));
        var projectsHeading = new TextBlock { Text = UiStrings.T("Meine Projekte", "My projects"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new(0, 2, 0, 6) };
        projectsHeading.SetResourceReference(TextBlock.ForegroundProperty, "StudioAccent");
        dialog.Body.Children.Add(projectsHeading);
        // Each entry is the bold name, a link that shows its own address with the description as
        // tooltip, then the muted description. The brush is looked up once here, and if the
        // resource is not a Brush the cast gives null and the text keeps its default colour.
        void Project(string name, string description, string url) => dialog.Body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 6),
            Inlines =
            {
                new System.Windows.Documents.Run(name + " ") { FontWeight = FontWeights.SemiBold },
                ExternalTextLink(url, url, description),
                new System.Windows.Documents.Run(" — " + description) { Foreground = FindResource("StudioMuted") as System.Windows.Media.Brush }
            }
        });
        Project("Video Studio", UiStrings.T("Videos schneiden, Ton bearbeiten und eigene Inhalte gestalten.", "Edit video, work with audio and create your own overlays."), $"https://video.{domain}/");
        Project("Lyrics Studio", UiStrings.T("Untertitel und Texte synchronisieren, positionieren und gestalten.", "Synchronize, position and style subtitles and text."), $"https://lyrics.{domain}/");
        Project("Overlap Studio", UiStrings.T("Mehrere Stimmen und überlappende Untertitel auf mehreren Spuren bearbeiten.", "Edit multiple voices and overlapping subtitles across tracks."), $"https://lyrics.{domain}/overlap/");
        Project("SRT Sync", UiStrings.T("Browser-Erweiterung für DistroKid-Nutzer: SRT-Zeitmarken übertragen und Lyrics synchronisieren.", "Browser extension for DistroKid users: transfer SRT timing and synchronize lyrics."), $"https://sync.{domain}/");
        // The two buttons are kept in variables so they can be passed together to InlineActions
        // below.
        Button homepage = dialog.Button("Brightfield Media · Homepage ↗", () => OpenLink($"https://brightfield-{(UiStrings.English ? "com" : "de")}.example"), UiStrings.T("Meine Homepage im Browser öffnen", "Open my homepage in your browser"), true);
        Button support = dialog.Button(UiStrings.T("♡ Freiwillig unterstützen ↗", "♡ Support voluntarily ↗"), () => OpenLink("https://www.paypal.com/paypalme/brightfieldmedia"), UiStrings.T("Freiwillige Spende über PayPal · Das Studio bleibt kostenlos", "Optional donation through PayPal · The studio remains free"), true);
        dialog.InlineActions(homepage, support);
        var contactLink = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(4, 12, 0, 10) };
        // Here the visible text and the target differ: the target is a mailto address whose
        // subject is prefilled, with spaces encoded as %20.
        contactLink.Inlines.Add(ExternalTextLink("feedback@brightfield.example", "mailto:feedback@brightfield.example?subject=Video%20Studio%20Feedback", UiStrings.T("Feedback, Ideen oder Fehler per E-Mail melden", "Send feedback, ideas or bug reports by email")));
        dialog.Body.Children.Add(contactLink);
        dialog.Button(UiStrings.T("Video Studio · Changelog ↗", "Video Studio · Changelog ↗"), () => OpenLink("https://github.com/brightfield-media/video-studio/blob/main/CHANGELOG.md"), null, true);
        Button privacy = dialog.Button(UiStrings.T("Datenschutzerklärung ↗", "Privacy notice ↗"), () => OpenLink("https://brightfield-de.example/datenschutz.html"), null, true);
        Button disclaimer = dialog.Button(UiStrings.T("Haftungsausschluss ↗", "Disclaimer ↗"), () => OpenLink("https://brightfield-de.example/haftungsausschluss.html"), null, true);
        dialog.InlineActions(privacy, disclaimer);
        // dialog.Close is passed as the button's action, and only this button's caption is
        // centred.
        dialog.Button(UiStrings.T("Schließen", "Close"), dialog.Close, null, true).HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
        dialog.ShowDialog();
    }

    /// <summary>A link inside running text that opens its address in the browser.</summary>
    private System.Windows.Documents.Hyperlink ExternalTextLink(string text, string url, string tooltip)
    {
        // No NavigateUri is set, so the link does nothing by itself; the Click handler is its only
        // way to open the captured url.
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text)) { ToolTip = tooltip };
        link.Click += (_, _) => OpenLink(url);
        return link;
    }

    /// <summary>Rebuilds the format-specific property fields.</summary>
    private void RefreshCueInspector()
    {
        // The timing line is updated before the guards below, so it stays current even when the
        // field rebuild is skipped.
        if (Timeline is null) return;
        if (CueTimingInfo is not null)
        {
            var timingCue = Timeline.Selection.FirstOrDefault();
            // The 0.### format keeps at most three decimals, so a start of 1.23456 s shows as
            // 1.235 s; with nothing selected the text is emptied and the block collapsed.
            CueTimingInfo.Text = timingCue is null ? "" : CueTimingText(timingCue);
            CueTimingInfo.Visibility = timingCue is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }
        // Rebuilding clears all fields, so it is skipped while the user is typing in the
        // inspector, choosing a colour, editing in the preview or dragging on the timeline. The
        // refreshingInspector check stops a rebuild from starting another one.
        if (CueInspector is null || refreshingInspector || choosingColour || CueInspector.IsKeyboardFocusWithin || Preview.IsEditing || Timeline.IsInteracting) return;
        // If no "properties" panel is registered, the rebuild goes ahead; it stops only when a
        // registered panel is hidden, collapsed or in a minimised window.
        if (workspacePanels.TryGetValue("properties", out var propertiesPanel) && (!propertiesPanel.Visible || propertiesPanel.Collapsed || propertiesPanel.Window?.WindowState == WindowState.Minimized)) return;  // only when visible
        // The flag is set before any changes and cleared in finally, so the early return for a
        // missing cue, or an exception, cannot leave refreshes blocked.
        refreshingInspector = true;
        try
        {
            CueInspector.Children.Clear();
            // The capture layout takes precedence, falling back to the first selected cue.
            var cue = SelectedCaptureLayout() ?? Timeline.Selection.FirstOrDefault();
            // The empty hint shows only when no cue is found and HasSelection is false.
            CueEmptyHint.Visibility = cue is not null || HasSelection ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (cue is null) return;

            // Heading = the cue's name.
            CueInspector.Children.Add(new TextBlock { Text = cue.Name, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 12) });
            // The heading is added first, so the fields from BuildCueProperties appear below the
            // cue's name, followed by the separator.
            BuildCueProperties(CueInspector, cue);
            CueInspector.Children.Add(new Separator { Margin = new(0, 14, 0, 14) });
        }
        finally { refreshingInspector = false; }
    }

    /// <summary>The selected cues of the same format as the one just edited; multi-select format fields apply to all of them together.</summary>
    private TimelineClip[] CompatibleSelection(TimelineClip clip) =>
        Timeline.Selection.Contains(clip)
            ? Timeline.Selection.Where(c => AppearanceRules.TypeKey(c) == AppearanceRules.TypeKey(clip)).ToArray()
            : new[] { clip };

    /// <summary>The translated timing line for a clip.</summary>
    internal static string CueTimingText(TimelineClip clip) =>
        UiStrings.T($"Cue-Dauer: {clip.Duration:0.###} s · Start: {clip.Start:0.###} s · Ende: {clip.End:0.###} s",
            $"Cue duration: {clip.Duration:0.###} s · Start: {clip.Start:0.###} s · End: {clip.End:0.###} s");
}
