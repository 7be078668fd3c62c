/*
 * Builds and runs the modal export dialog that turns the timeline and the saved render preferences
 * into VideoExportOptions. Every control is created here and stored on one shared
 * ExportOptionsDialog object, and control events are wired to that object's methods, which refresh
 * hints, AI options, encoder choices, quality and the size estimate. The encoder-dependent inputs
 * start disabled. A cancellation token is tied to the dialog's Closed event, and the dialog's
 * Loaded handler is attached to the shared object. After closing, a confirmed HDR result updates
 * the timeline's reference white, and valid settings are written back to preferences even after
 * cancelling; only a confirmed result is returned.
 */
using Microsoft.Win32;
using DalraTra.Core;
using System.Globalization;
using System.Windows;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns null when the dialog is cancelled or closes without a result, otherwise the record
    /// left in export.result. It shows a WPF modal window, so it runs on the UI thread.
    /// </summary>
    private VideoExportOptions? ChooseExportOptions()
    {
        // Without saved render preferences this record supplies the defaults: 30 fps, quality
        // value 20, embedding on, the default encoder, balanced speed, no separate subtitle file,
        // 1080 lines, SDR, 10 bits, bicubic scaling, and AI off with profile 17 and strength .5.
        var saved = preferences.Render ?? new VideoExportOptions(30, 20, true, default, EncodingSpeed.Balanced, SubtitleOutput.None, null, VideoAspectRatio.Auto, 1080, ExportColorMode.Sdr, 10, VideoScalingFilter.Bicubic, false, 17u, .5f);
        // The aspect ratio is never restored: every dialog opens on Auto, whatever was stored.
        saved = saved with { AspectRatio = VideoAspectRatio.Auto };
        var dialog = new StudioDialog(this, UiStrings.T("Projekt exportieren", "Export project"), 710);
        // The dialog's controls and state live in one object, so its handlers share them.
        var export = new ExportOptionsDialog { window = this, dialog = dialog, saved = saved };
        // Added first, so the summary sits at the top of the body.
        var exportSummary = export.exportSummary = new System.Windows.Controls.TextBlock();
        dialog.Body.Children.Add(exportSummary);
        dialog.Text(UiStrings.T("Gesamtprojektlänge: ", "Total project duration: ") + VideoExport.Time(timeline.End, '.'));
        var hasHdr = export.hasHdr = ExportColor.HasHdr(timeline);
        var encodersReady = false;
        export.AddLabel("Farbausgabe", "Colour output");
        // The timeline's own colour mode wins over the preference; only when it is null does the
        // saved mode choose between item 0 (SDR) and item 1 (HDR).
        var colour = export.colour = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { "SDR · BT.709", "HDR · PQ / BT.2020 · Beta" },
            SelectedIndex = (timeline.ColorMode ?? saved.ColorMode) == ExportColorMode.Hdr ? 1 : 0
        };
        dialog.Body.Children.Add(colour);
        var depths = export.depths = ExportColor.Depths(timeline);
        var depthLabel = export.depthLabel = new System.Windows.Controls.TextBlock
        {
            Text = UiStrings.T("Farbtiefe (Bit pro Farbkanal)", "Bit depth (per colour channel)"),
            Margin = new Thickness(0, 10, 0, 5)
        };
        dialog.Body.Children.Add(depthLabel);
        // The saved bit depth is reused only for a saved HDR export and only if the timeline
        // offers it; otherwise 10 is requested, e.g. a saved HDR export at 12 bits opens at 10
        // when the offered depths lack 12.
        var depth = export.depth = new System.Windows.Controls.ComboBox
        {
            ItemsSource = depths,
            SelectedItem = saved.ColorMode == ExportColorMode.Hdr && depths.Contains(saved.HdrBitDepth) ? saved.HdrBitDepth : 10,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = UiStrings.T("Farbtiefe in Bit pro Farbkanal", "Bit depth per colour channel")
        };
        dialog.Body.Children.Add(depth);
        var colourHint = export.colourHint = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        dialog.Body.Children.Add(colourHint);
        var whiteLabel = export.whiteLabel = new System.Windows.Controls.TextBlock
        {
            Text = UiStrings.T("SDR-Referenzweiß · Nits (cd/m²), 80–1000", "SDR reference white · nits (cd/m²), 80–1000"),
            Margin = new Thickness(0, 10, 0, 5)
        };
        // This input is read only after the dialog closes, and only for an HDR result.
        var referenceWhite = export.referenceWhite = ReferenceWhiteInput();
        var whiteHint = export.whiteHint = new System.Windows.Controls.TextBlock
        {
            Text = ReferenceWhiteExplanation,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        dialog.Body.Children.Add(whiteLabel);
        dialog.Body.Children.Add(referenceWhite);
        dialog.Body.Children.Add(whiteHint);
        // Marks where the resolution section starts in the body, so the slice taken below collects
        // exactly what is added from here, including whatever AddLabel adds.
        var controlsBeforeResolution = dialog.Body.Children.Count;

        export.AddLabel("Auflösung", "Resolution");
        // Only 2160 selects 4K; any other saved value falls back to Full HD.
        var resolution = export.resolution = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "Full HD · 1080p", "4K UHD · 2160p" }, SelectedIndex = saved.Resolution == 2160 ? 1 : 0 };
        dialog.Body.Children.Add(resolution);
        dialog.Text(UiStrings.T("Ohne KI wird direkt in der Zielauflösung aus den Originaldateien gerendert. Die Arbeitsvorschau bleibt unverändert.", "Without AI, original files are rendered directly at the target resolution. Editing preview stays unchanged."));
        // Everything from the resolution label through its hint text, kept as one group on the
        // shared object.
        var resolutionControls = export.resolutionControls = dialog.Body.Children.Cast<UIElement>().Skip(controlsBeforeResolution).ToArray();

        var ai = export.ai = new System.Windows.Controls.CheckBox { Content = UiStrings.T("KI-Upscaling · Ziel 4K (NVIDIA RTX)", "AI upscaling · 4K target (NVIDIA RTX)"), IsChecked = saved.AiUpscale, Margin = new Thickness(0, 12, 0, 6) };
        dialog.Body.Children.Add(ai);
        var aiSettings = export.aiSettings = new System.Windows.Controls.StackPanel();
        dialog.Body.Children.Add(aiSettings);
        // Profile items map by position to the AiQuality values 17, 18, 2 and 3. An unknown saved
        // value gives IndexOf = -1.
        var aiProfile = export.aiProfile = new System.Windows.Controls.ComboBox { ItemsSource = new[] { UiStrings.T("Aufnahme / Gameplay · ausgewogen", "Recording / gameplay · balanced"), UiStrings.T("Aufnahme / Grafik · detailliert", "Recording / graphics · detailed"), UiStrings.T("Komprimiertes Video · ausgewogen", "Compressed video · balanced"), UiStrings.T("Komprimiertes Video · detailliert", "Compressed video · detailed") }, SelectedIndex = Array.IndexOf([17u, 18u, 2u, 3u], saved.AiQuality) };
        // Without this fallback the combo box would open with nothing selected.
        if (aiProfile.SelectedIndex is < 0 or > 3) aiProfile.SelectedIndex = 0;
        aiSettings.Children.Add(aiProfile);
        aiSettings.Children.Add(new System.Windows.Controls.TextBlock { Text = UiStrings.T("KI-Stärke", "AI strength"), Margin = new Thickness(0, 8, 0, 3) });
        var aiStrength = export.aiStrength = new System.Windows.Controls.Slider
        {
            Minimum = 0, Maximum = 1,
            Value = float.IsFinite(saved.AiStrength) ? Math.Clamp(saved.AiStrength, 0f, 1f) : .5d,
            TickFrequency = .1, IsSnapToTickEnabled = true
        };
        aiSettings.Children.Add(aiStrength);
        aiSettings.Children.Add(new System.Windows.Controls.TextBlock { Text = UiStrings.T("Die Vorbereitung richtet sich nach der höchsten Quellauflösung im Projekt. Anschließend vergrößert die KI das zusammengesetzte Bild bis 4K, einschließlich Text und Effekten. Bei bereits ausreichender Auflösung wird direkt in 4K gerendert, ohne KI-Durchlauf. Gemischte Quellen teilen dieselbe Vorbereitung; kleinere Quellen werden darin normal eingepasst. HDR verwendet dieselbe SDR-Umrechnung und dasselbe Referenzweiß wie der normale Export. HDR-Helligkeitswerte werden weiterhin gemessen. HEVC oder AV1; vorhandener Projektton wird nicht erneut komprimiert. Ein fehlendes KI-Modul kannst du direkt beim Speichern herunterladen.", "Preparation follows the highest source resolution in the project. AI then enlarges the composed image to 4K, including text and effects. When resolution is already sufficient, the project renders directly to 4K without an AI pass. Mixed sources share this preparation; smaller sources are fitted normally within it. HDR uses the same SDR conversion and reference white as normal export. HDR light levels are still measured. HEVC or AV1; project audio is not recompressed. A missing AI module can be downloaded directly when saving."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });

        export.AddLabel("Skalierung · Bilder und Videos", "Scaling · images and video");
        var scaling = export.scaling = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[]
            {
                UiStrings.T("Bicubic · ausgewogen (Standard)", "Bicubic · balanced (default)"),
                UiStrings.T("Bilinear · weich, geringer Aufwand", "Bilinear · soft, low processing cost"),
                UiStrings.T("Lanczos · scharfe Konturen", "Lanczos · sharp edges")
            },
            SelectedIndex = Enum.IsDefined(saved.ScalingFilter) ? (int)saved.ScalingFilter : 0
        };
        dialog.Body.Children.Add(scaling);
        dialog.Text(UiStrings.T("Gilt beim Einpassen des Quellmaterials vor der optionalen KI-Vergrößerung, unabhängig von der Encoderqualität. Lanczos kann helle Säume an starken Kontrasten erzeugen. Texte und Formen werden für die unten angezeigte Vorbereitungsgröße gezeichnet, ohne KI direkt für die Zielauflösung. Die Arbeitsvorschau bleibt unverändert.", "Applies when fitting source material before optional AI upscaling, independently of encoding quality. Lanczos can produce bright halos at strong contrasts. Text and shapes use the preparation size shown below, or the target resolution without AI. Editing preview stays unchanged."));
        export.AddLabel("Bildformat", "Aspect ratio");
        // The four items are indexed by the enum value, so this opens on the item at Auto's value
        // because of the reset above.
        var aspect = export.aspect = new System.Windows.Controls.ComboBox { ItemsSource = new[] { UiStrings.T("Projektformat übernehmen", "Use project canvas"), UiStrings.T("16:9 · Querformat", "16:9 · Landscape"), UiStrings.T("9:16 · Hochkant / Shorts", "9:16 · Portrait / Shorts"), "Spotify Canvas · 576 × 1024" }, SelectedIndex = (int)saved.AspectRatio };
        dialog.Body.Children.Add(aspect);
        var canvasHint = export.canvasHint = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        dialog.Body.Children.Add(canvasHint);
        var scalingHint = export.scalingHint = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = ExportBackendNotice.PreparedColor };
        dialog.Body.Children.Add(scalingHint);
        aspect.SelectionChanged += (_, _) => export.UpdateResolutionHints();
        // Run once now so the hints are filled before the window is shown, not only after the
        // first aspect change.
        export.UpdateResolutionHints();
        dialog.Text(UiStrings.T("Spotify Canvas: exakt 9:16, 576 × 1024 Pixel, MP4/H.264 ohne Ton. Projektlänge 3–8 Sekunden; die Ausgabe endet spätestens ein Bild vor 8 Sekunden (bei 30 FPS: 7,967 s). Lange Projekte bitte vorher auf den gewünschten Ausschnitt kürzen.", "Spotify Canvas: exact 9:16, 576 × 1024 pixels, silent MP4/H.264. Project duration 3–8 seconds; output ends at least one frame before 8 seconds (30 FPS: 7.967 s). Trim long projects to the desired excerpt first."));
        // The Spotify Canvas help is the element the Text call above appended last to the body; it
        // stays visible only while the Canvas aspect is selected.
        var canvasHelp = export.canvasHelp = dialog.Body.Children[^1];
        canvasHelp.Visibility = export.IsSpotifyCanvas() ? Visibility.Visible : Visibility.Collapsed;
        aspect.SelectionChanged += (_, _) => canvasHelp.Visibility = export.IsSpotifyCanvas() ? Visibility.Visible : Visibility.Collapsed;

        export.AddLabel("Videoformat und Verarbeitung", "Video format and processing");
        var codec = export.codec = new System.Windows.Controls.ComboBox { ToolTip = UiStrings.T("Nur erfolgreich geprüfte Encoder sind auswählbar.", "Only encoders that pass the availability check can be selected.") };
        var choices = export.choices = new Dictionary<VideoEncoder, System.Windows.Controls.ComboBoxItem>();
        // One item per VideoEncoder value, all disabled and marked as checking; the choices map
        // lets the shared object find each item by its encoder.
        foreach (var encoder in Enum.GetValues<VideoEncoder>())
        {
            var item = new System.Windows.Controls.ComboBoxItem
            {
                Content = EncoderDescription(encoder) + UiStrings.T(" · wird geprüft", " · checking"),
                Tag = encoder,
                IsEnabled = false
            };
            // Lets a tooltip appear on the item even while it is disabled.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(item, true);
            codec.Items.Add(item);
            choices[encoder] = item;
        }
        dialog.Body.Children.Add(codec);

        var detection = export.detection = new System.Windows.Controls.TextBlock
        {
            Text = UiStrings.T("Verfügbare Encoder werden geprüft …", "Checking available encoders …"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        dialog.Body.Children.Add(detection);

        var compatibility = export.compatibility = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        dialog.Body.Children.Add(compatibility);

        export.AddLabel("Bildrate", "Frame rate");
        // Only 60 selects the second item; any other saved rate opens at 30 FPS.
        var rate = export.rate = new System.Windows.Controls.ComboBox { ItemsSource = new[] { "30 FPS", "60 FPS" }, SelectedIndex = saved.FramesPerSecond == 60 ? 1 : 0 };
        dialog.Body.Children.Add(rate);
        export.AddLabel("Qualität", "Quality");
        // The preset index comes from preferences rather than from the render record.
        var quality = export.quality = new System.Windows.Controls.ComboBox { ItemsSource = new[] { UiStrings.T("Sehr hoch · größere Datei", "Very high · larger file"), UiStrings.T("Hoch", "High"), UiStrings.T("Ausgewogen", "Balanced"), UiStrings.T("Kompakt · kleinere Datei", "Compact · smaller file"), UiStrings.T("Benutzerdefiniert", "Custom") }, SelectedIndex = preferences.QualityPreset };
        dialog.Body.Children.Add(quality);
        var qualityValue = export.qualityValue = new System.Windows.Controls.TextBox
        {
            IsReadOnly = true,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = UiStrings.T("Eigener Qualitätswert bei „Benutzerdefiniert“.", "Enter a quality value when Custom is selected.")
        };
        dialog.Body.Children.Add(qualityValue);
        var qualityHint = export.qualityHint = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        dialog.Body.Children.Add(qualityHint);
        export.AddLabel("Renderaufwand", "Encoding effort");
        var speed = export.speed = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { UiStrings.T("Schnell", "Fast"), UiStrings.T("Ausgewogen", "Balanced"), UiStrings.T("Gründlich · langsamer", "Thorough · slower") },
            SelectedIndex = (int)saved.Speed,
            ToolTip = UiStrings.T("Mehr Aufwand kann die Kompression verbessern. Die tatsächliche Geschwindigkeit hängt auch von Effekten und Quelldateien ab.", "More effort can improve compression. Actual speed also depends on effects and source files.")
        };
        dialog.Body.Children.Add(speed);

        // True only if some subtitle track has a clip with a cue. Without one, embedding opens
        // unchecked, the format opens on None, and the saved subtitle choices are kept on save.
        var hasSubtitles = export.hasSubtitles = timeline.Tracks.Any(t => t.Kind == TrackKind.Subtitle && t.Clips.Any(c => c.Cue is not null));
        // Marks the start of the subtitle section; everything added from here to the trailing help
        // text becomes subtitleControls.
        var fixedGeneralControlCount = dialog.Body.Children.Count;
        dialog.Text(UiStrings.T("Untertitelspuren werden separat ausgegeben. Für fest ins Bild gerenderten Text einschließlich Karaoke: vor dem Export Cues oder Spurname rechtsklicken → In Text-Cues umwandeln. SRT/VTT und abschaltbare MP4-Untertitel enthalten keine fließenden Karaoke-Füllungen.", "Subtitle tracks are exported separately. To render text including karaoke into the image, right-click cues or the track name before exporting → Convert to text cues. SRT/VTT and optional MP4 subtitles do not contain animated karaoke fills."));
        var embed = export.embed = new System.Windows.Controls.CheckBox
        {
            Content = UiStrings.T("Untertitel zusätzlich als abschaltbare MP4-Spuren einbetten", "Also embed subtitles as optional MP4 tracks"),
            IsChecked = hasSubtitles && saved.EmbedSubtitles,
            Margin = new Thickness(0, 14, 0, 14)
        };
        dialog.Body.Children.Add(embed);
        export.AddLabel("Separate Untertiteldatei", "Separate subtitle file");
        var subtitleFormat = export.subtitleFormat = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { UiStrings.T("Keine", "None"), "SRT", "VTT", UiStrings.T("SRT und VTT", "SRT and VTT") },
            SelectedIndex = hasSubtitles ? (int)saved.Subtitles : 0
        };
        dialog.Body.Children.Add(subtitleFormat);
        // Tracks with any clip count here, even when no clip has a cue.
        var positionableTracks = timeline.Tracks.Where(t => t.Kind == TrackKind.Subtitle && t.Clips.Count > 0).ToArray();
        // All is true for an empty set, so a project without such tracks still allows the YouTube
        // profile.
        var canNativeYouTube = positionableTracks.All(VideoExport.CanExportYouTube);
        var usesYouTubeAnchors = positionableTracks.SelectMany(t => t.Clips).Any(SubtitleAppearance.UsesYouTube);
        var subtitlePositioningControlsBefore = dialog.Body.Children.Count;
        export.AddLabel("VTT-Positionierung", "VTT positioning");
        var positioning = export.positioning = new System.Windows.Controls.ComboBox();
        positioning.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = UiStrings.T("Studio-Darstellung · WebVTT für Player", "Studio appearance · WebVTT for players") });
        positioning.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = UiStrings.T("Originalpositionen · für YouTube-Upload (Beta)", "Original positions · for YouTube upload (beta)"), IsEnabled = canNativeYouTube });
        // The YouTube profile is preselected only when every track allows it and either it was
        // saved explicitly or, with no saved choice, some clip uses YouTube anchors; e.g. saved
        // null plus an anchored clip gives 1, any other saved value gives 0.
        positioning.SelectedIndex = canNativeYouTube && (saved.VttPositioning == VttExportProfile.YouTube || saved.VttPositioning is null && usesYouTubeAnchors) ? 1 : 0;
        dialog.Body.Children.Add(positioning);
        YouTubeAnchorHelp(dialog);
        // This warning appears only in the case that also disables the YouTube item.
        if (!canNativeYouTube) dialog.Text(UiStrings.T("Diese Spuren enthalten bearbeitete Gestaltung oder freie VTT-Positionen. Exportiere sie als freies WebVTT, damit die Änderungen erhalten bleiben.", "These tracks contain edited styling or free VTT positioning. Use free WebVTT to preserve those edits."));
        var positioningHelp = export.positioningHelp = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        dialog.Body.Children.Add(positioningHelp);
        // Everything from the positioning label through the help text, including the anchor help
        // and the optional warning, becomes one group on the shared object.
        export.positioningControls = dialog.Body.Children.Cast<UIElement>().Skip(subtitlePositioningControlsBefore).ToArray();
        positioning.SelectionChanged += (_, _) => export.UpdatePositioning();
        subtitleFormat.SelectionChanged += (_, _) =>
        {
            // Choosing no separate file turns embedding on and choosing any file format turns it
            // off, steering towards one subtitle route; the box can still be changed afterwards.
            embed.IsChecked = subtitleFormat.SelectedIndex == 0;
            export.UpdatePositioning();
        };
        export.UpdatePositioning();
        dialog.Text(UiStrings.T("Eingebettete Untertitel sind im Player abschaltbar. Zusätzliche SRT/VTT-Dateien werden von manchen Playern automatisch als weitere Spuren geladen. Wähle nur Einbettung oder nur ein separates Format, wenn du doppelte Auswahl vermeiden möchtest. Gestaltung und Überblendungen hängen vom Player ab.", "Embedded subtitles can be toggled in the player. Some players also automatically load sidecar SRT/VTT files as extra tracks. Choose embedding only or one external format to avoid duplicate choices. Styling and fades depend on the player."));
        // From the subtitle mark to here, so the section's explanatory texts are grouped with its
        // inputs.
        var subtitleControls = export.subtitleControls = dialog.Body.Children.Cast<UIElement>().Skip(fixedGeneralControlCount).ToArray();
        // Spotify Canvas hides the subtitle controls and locks colour and encoder to SDR and H.264.
        aspect.SelectionChanged += export.OnSubtitleControlsChanged;
        // Local wrapper shared by the resolution and aspect handlers below.
        void RefreshPreparationHints() => export.UpdateResolutionHints();
        var estimate = export.estimate = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 14) };
        dialog.Body.Children.Add(estimate);
        dialog.Text(UiStrings.T("Eigene Texte werden fest ins Bild gerendert. Der Export enthält den Projektton unabhängig von der Vorschaulautstärke. Die Fortschrittsanzeige nennt den tatsächlich verwendeten CPU-/GPU-Pfad. Die Arbeitsvorschau bleibt zur Bearbeitung in SDR; Originaldateien werden nicht verändert.", "Custom text is burned into the image. Export includes project audio independently of preview volume. Progress shows the actual CPU/GPU route. The editing preview stays in SDR; original files remain unchanged."));
        // Again the element just appended by the Text call; unlike the Canvas help it is hidden
        // while Canvas is selected.
        var generalHelp = export.generalHelp = dialog.Body.Children[^1];
        generalHelp.Visibility = export.IsSpotifyCanvas() ? Visibility.Collapsed : Visibility.Visible;
        aspect.SelectionChanged += (_, _) => generalHelp.Visibility = export.IsSpotifyCanvas() ? Visibility.Collapsed : Visibility.Visible;
        // Resolution and aspect changes refresh the preparation hints first, then the AI options
        // that depend on them (no AI pass for Spotify Canvas; AI fixes 4K and 10 bits).
        resolution.SelectionChanged += (_, _) => { RefreshPreparationHints(); export.RefreshAiOptions(); };
        aspect.SelectionChanged += (_, _) =>
        {
            RefreshPreparationHints();
            export.RefreshAiOptions();
        };
        // Same pair of calls as the handlers above; it is attached to the aspect box only after
        // the AI state reset below.
        void RefreshPreparationSizesThenOfferUpscale()
        {
            RefreshPreparationHints();
            export.RefreshAiOptions();
        }
        // Any change in the quality text, rate, speed or scaling recalculates the size estimate.
        qualityValue.TextChanged += delegate { export.UpdateEstimate(); };
        rate.SelectionChanged += (_, _) => export.UpdateEstimate();
        speed.SelectionChanged += (_, _) => export.UpdateEstimate();
        scaling.SelectionChanged += (_, _) => export.UpdateEstimate();
        quality.SelectionChanged += (_, _) =>
        {
            // The suggestion depends on both the selected encoder and the preset index, so one
            // preset can give different values per encoder.
            var value = ExportEncoding.SuggestedQuality(export.SelectedEncoder(), quality.SelectedIndex);
            // Writing only when the text differs avoids a needless TextChanged; when it does
            // change, TextChanged already runs UpdateEstimate once before the explicit call.
            if (!Equals(qualityValue.Text, value.ToString(CultureInfo.InvariantCulture))) qualityValue.Text = value.ToString(CultureInfo.InvariantCulture);
            export.UpdateEstimate();
        };
        // Quality is refreshed before the estimate, in that order.
        codec.SelectionChanged += (_, _) => { export.UpdateQuality(); export.UpdateEstimate(); };
        export.UpdateQuality();
        // Cleared before the buttons exist, so a close without a result returns null.
        export.result = null;
        // These inputs start disabled; the encoder check only starts when the dialog loads.
        colour.IsEnabled = depth.IsEnabled = codec.IsEnabled = rate.IsEnabled = quality.IsEnabled = qualityValue.IsEnabled = speed.IsEnabled = false;
        export.next = dialog.Button(UiStrings.T("Datei speichern …", "Save file …"), export.Confirm);
        System.Windows.Controls.Button cancelButton = dialog.Button(UiStrings.T("Abbrechen", "Cancel"), dialog.Close, null, cancel: true);
        dialog.FixedActions(export.next, cancelButton);
        dialog.ScrollWheelThroughInputs();

        // Starts empty for each dialog, so no availability carries over from an earlier export.
        export.availability = new Dictionary<(VideoEncoder, int), EncoderAvailability>();
        colour.SelectionChanged += (_, _) => export.RefreshEncoderChoices();
        depth.SelectionChanged += (_, _) => export.RefreshEncoderChoices();
        // Colour and bit depth changes refresh the encoder list, and one refresh runs now for the
        // initial selection.
        export.RefreshEncoderChoices();
        // This is reset before the AI handlers are attached, so RefreshAiOptions starts from a
        // known state.
        export.updatingAi = false;
        ai.Checked += (_, _) => export.RefreshAiOptions();
        // Unchecking AI hides profile and strength and frees resolution and bit depth again.
        ai.Unchecked += (_, _) => export.RefreshAiOptions();
        // WPF raises handlers in subscription order, so this one runs after the earlier aspect
        // handlers.
        aspect.SelectionChanged += (_, _) => RefreshPreparationSizesThenOfferUpscale();
        // Initial pass so the AI panel matches the saved checkbox state before the dialog appears.
        export.RefreshAiOptions();

        // The source is owned here: Closed cancels it, and the finally block disposes it after
        // ShowDialog returns, which happens only once the window has closed.
        var cancel = export.cancel = new System.Threading.CancellationTokenSource();
        try
        {
            export.token = cancel.Token;
            dialog.Closed += (_, _) => cancel.Cancel();
            // The encoders are checked once the dialog is shown; the AI module is requested on
            // saving, when an upscale is actually needed.
            dialog.Loaded += export.OnLoaded;
            // Blocks until the window closes; ok is true only for a true dialog result.
            var ok = dialog.ShowDialog() == true;
            if (ok && export.result is not null)
            {
                // Starts from the timeline's current value, so an SDR result leaves reference
                // white unchanged; for HDR the typed value is written through the out parameter.
                var whiteNits = timeline.SdrReferenceWhiteNits;
                if (export.result.ColorMode == ExportColorMode.Hdr)
                    ReadReferenceWhite(referenceWhite, out whiteNits);
                // The timeline keeps its own colour mode; only the reference white changes.
                timeline.SetColorSettings(timeline.ColorMode, whiteNits);
            }
            // Preferences are saved even after cancelling, but only when the selected encoder item
            // is enabled and the quality text is an integer from 1 to that encoder's maximum; e.g.
            // "abc" or 0 skips saving.
            if (codec.SelectedItem is System.Windows.Controls.ComboBoxItem { IsEnabled: true } &&
                int.TryParse(qualityValue.Text, out var exportQuality) && exportQuality >= 1 && exportQuality <= ExportEncoding.MaximumQualityValue(export.SelectedEncoder()))
            {
                preferences = preferences with
                {
                    Render = export.WithAiSettings(new(rate.SelectedIndex == 1 ? 60 : 30, exportQuality, hasSubtitles ? embed.IsChecked == true : saved.EmbedSubtitles, export.SelectedEncoder(), (EncodingSpeed)speed.SelectedIndex,
                        hasSubtitles ? (SubtitleOutput)subtitleFormat.SelectedIndex : saved.Subtitles, (VttExportProfile)positioning.SelectedIndex, (VideoAspectRatio)aspect.SelectedIndex, resolution.SelectedIndex == 1 ? 2160 : 1080, export.IsHdr() ? ExportColorMode.Hdr : ExportColorMode.Sdr, export.SelectedDepth(), (VideoScalingFilter)scaling.SelectedIndex, false, 18u, .5f)),
                    QualityPreset = quality.SelectedIndex
                };
                SavePreferences();
            }
            // A cancelled dialog returns null even if a result was set.
            return ok ? export.result : null;
        }
        finally { cancel.Dispose(); }
    }
}
