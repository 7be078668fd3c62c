/*
 * Runs the main window's clipboard and context-menu actions on the timeline: copying and pasting
 * cues or whole tracks, copying cue properties onto matching cues, renaming tracks, and opening
 * the cue-properties and shortcut dialogs, plus default settings and labels for effects.
 * CopySelection fills either clipboardTracks or clipboardGroup and clears the other, and
 * PasteSelection checks clipboardTracks first, so the most recent kind of copy decides the paste
 * path. Both paste paths pause the preview, snapshot the project, set restoring while they edit,
 * call Remember only after a paste succeeds, and clear restoring and refresh Counts in a finally
 * block. ShowCueMenu reads the same clipboard fields to enable its entries and hands the clip,
 * tracks and sources it resolves to a TimelineContextMenu, whose handlers run later.
 */
using System.IO;
using System.IO.Packaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Picks one editor per cue, in this order: a cue on a capture layout track opens that layout,
    /// a cue whose effect has motion opens the animation editor, and only other cues get the modal
    /// properties dialog with their timing text and property fields.
    /// </summary>
    private void ShowCueProperties(TimelineClip clip)
    {
        var layoutTrack = timeline.CaptureLayoutTrack(clip);
        if (layoutTrack is not null) { SelectCaptureLayout(layoutTrack); return; }
        if (clip.Appearance?.Effect?.Motion is not null) { EditAnimation(clip); return; }
        var d = new StudioDialog(this, UiStrings.T("Cue-Eigenschaften", "Cue properties"), 490);
        d.Text(CueTimingText(clip));
        BuildCueProperties(d.Body, clip);
        d.Button(UiStrings.T("Schließen", "Close"), d.Close); d.ShowDialog();
    }

    /// <summary>
    /// Builds the starting settings for a new effect of the given kind: one base record with
    /// per-kind values, then timing changes for some groups of kinds. For example, Rotate gets
    /// speed 90, strength 2 and 24 samples; Strobe gets strength 8; Posterize gets 6 samples.
    /// </summary>
    private static EffectSettings DefaultEffect(EffectKind kind)
    {
        // Only Rotate gets a non-zero speed (90); every other kind starts at 0.
        var speed = kind == EffectKind.Rotate ? 90 : 0;
        // Strength is 8 for Strobe and 2 for all other kinds.
        var strength = kind == EffectKind.Strobe ? 8 : 2;
        // Sample count: 6 for Posterize, 1 for Noise and Vhs, 24 for the rest.
        var samples = kind == EffectKind.Posterize ? 6 : (kind is EffectKind.Noise or EffectKind.Vhs) ? 1 : 24;
        // The first value is the kind's amount: 0.5 for Opacity, 18 for Blur, otherwise 1.
        // ZoomOut swaps the two zoom scales, going from 1.3 to 1 instead of from 1 to 1.3.
        var e = new EffectSettings(kind, kind == EffectKind.Opacity ? 0.5 : kind == EffectKind.Blur ? 18 : 1, 0.3, 1.2, 0.4, EffectEasing.Smooth,
            kind == EffectKind.ZoomOut ? 1.3 : 1, kind == EffectKind.ZoomOut ? 1 : 1.3, 0.5, 0.5, 0.7, 0.4, strength, 0.25, 0, false, false, samples, 1, "#000000", null, false, speed, "#FFB45F", null, null);
        // Fade and slide kinds fade fully in, never fade out, and stay active after their hold.
        // The kind range relies on the declared order of EffectKind running from FadeIn to
        // SlideBottom.
        if (kind is >= EffectKind.FadeIn and <= EffectKind.SlideBottom) return e with { FadeIn = 1, FadeOut = 0, KeepActive = true };
        // Zoom kinds keep the base values apart from FadeIn 0.6 and FadeOut 0.4.
        if (kind is EffectKind.ZoomIn or EffectKind.ZoomOut) return e with { FadeIn = 0.6, FadeOut = 0.4 };
        // Flips and the metadata swap get zero FadeIn, Hold and FadeOut, so they have no timed
        // envelope.
        if (kind is EffectKind.FlipHorizontal or EffectKind.FlipVertical or EffectKind.MetadataSwap) return e with { FadeIn = 0, Hold = 0, FadeOut = 0 };
        // Any kind not matched above returns the base record unchanged.
        return e;
    }

    /// <summary>
    /// Some effect names stay in English in both languages. Any kind not listed here, including
    /// FlipVertical, falls through to the vertical flip label.
    /// </summary>
    private static string EffectLabel(EffectKind effect) => effect switch
    {
        EffectKind.FlashWhite => "Flash to White", EffectKind.DipBlack => "Dip to Black", EffectKind.Blur => UiStrings.T("Weichzeichnen", "Blur"),
        EffectKind.ZoomIn => "Zoom In", EffectKind.ZoomOut => "Zoom Out", EffectKind.Vignette => UiStrings.T("Vignette", "Vignette"),
        EffectKind.Strobe => "Techno Strobe", EffectKind.Twirl => UiStrings.T("Wirbel", "Twirl"), EffectKind.Distortion => UiStrings.T("Verzerrung · Welle", "Distortion · Wave"),
        EffectKind.PixelDissolve => UiStrings.T("Pixel-Auflösung", "Pixel dissolve"), EffectKind.Contrast => UiStrings.T("Kontrast", "Contrast"), EffectKind.Saturation => UiStrings.T("Sättigung", "Saturation"), EffectKind.Grayscale => UiStrings.T("Schwarzweiß", "Grayscale"), EffectKind.Sepia => "Sepia", EffectKind.Temperature => UiStrings.T("Farbtemperatur", "Temperature"), EffectKind.Opacity => UiStrings.T("Deckkraft", "Opacity"), EffectKind.Sharpen => UiStrings.T("Schärfen", "Sharpen"), EffectKind.FlipHorizontal => UiStrings.T("Horizontal spiegeln", "Flip horizontally"), EffectKind.FadeIn => UiStrings.T("Einblenden", "Fade in"), EffectKind.SlideLeft => UiStrings.T("Hereinfahren · von links", "Slide in · from left"), EffectKind.SlideRight => UiStrings.T("Hereinfahren · von rechts", "Slide in · from right"), EffectKind.SlideTop => UiStrings.T("Hereinfahren · von oben", "Slide in · from top"), EffectKind.SlideBottom => UiStrings.T("Hereinfahren · von unten", "Slide in · from bottom"), EffectKind.MetadataSwap => UiStrings.T("Metadaten-Swap", "Metadata swap"), EffectKind.Brightness => UiStrings.T("Helligkeit", "Brightness"), EffectKind.Exposure => UiStrings.T("Belichtung", "Exposure"), EffectKind.Gamma => UiStrings.T("Gamma", "Gamma"),
        EffectKind.Tint => UiStrings.T("Farbtönung", "Tint"), EffectKind.Invert => UiStrings.T("Farben umkehren", "Invert"), EffectKind.HueShift => UiStrings.T("Farbton verschieben", "Hue shift"), EffectKind.Duotone => UiStrings.T("Zweifarbig", "Duotone"), EffectKind.Posterize => UiStrings.T("Tontrennung", "Posterize"), EffectKind.MotionBlur => UiStrings.T("Bewegungsunschärfe", "Motion blur"), EffectKind.RadialBlur => UiStrings.T("Radiale Unschärfe", "Radial blur"), EffectKind.DirectionalBlur => UiStrings.T("Richtungsunschärfe", "Directional blur"), EffectKind.PunchZoom => UiStrings.T("Punch Zoom", "Punch zoom"), EffectKind.Pulse => UiStrings.T("Pulsieren", "Pulse"), EffectKind.Shake => UiStrings.T("Wackeln", "Shake"), EffectKind.Bounce => UiStrings.T("Hüpfen", "Bounce"), EffectKind.Pan => UiStrings.T("Schwenken", "Pan"), EffectKind.Rotate => UiStrings.T("Rotation", "Rotation"), EffectKind.Ripple => UiStrings.T("Kreiswellen", "Ripple"), EffectKind.Bulge => UiStrings.T("Wölben", "Bulge"), EffectKind.Pinch => UiStrings.T("Zusammenziehen", "Pinch"), EffectKind.LensDistortion => UiStrings.T("Linsenverzerrung", "Lens distortion"), EffectKind.RgbSplit => UiStrings.T("RGB-Versatz", "RGB split"), EffectKind.ChromaticAberration => UiStrings.T("Chromatische Aberration", "Chromatic aberration"), EffectKind.Glitch => UiStrings.T("Glitch", "Glitch"), EffectKind.Pixelate => UiStrings.T("Verpixeln", "Pixelate"), EffectKind.Scanlines => UiStrings.T("Scanlines", "Scanlines"), EffectKind.Noise => UiStrings.T("Rauschen", "Noise"), EffectKind.Vhs => UiStrings.T("VHS", "VHS"), EffectKind.Flicker => UiStrings.T("Flackern", "Flicker"), EffectKind.Animation => UiStrings.T("Animation", "Animation"), _ => UiStrings.T("Vertikal spiegeln", "Flip vertically")
    };

    /// <summary>
    /// Needs exactly one selected cue; with none or several, only the status message changes and
    /// any earlier copied properties stay.
    /// </summary>
    private void CopyCueMetadata()
    {
        if (Timeline.Selection.Count != 1) { Status = UiStrings.T("Zum Kopieren der Eigenschaften genau einen Cue wählen.", "Select exactly one cue to copy its properties."); return; }
        // The properties go to metadataClipboard, apart from clipboardGroup and clipboardTracks,
        // so copying properties does not replace copied cues or tracks.
        metadataClipboard = ProjectTimeline.CopyMetadata(Timeline.Selection.Single());
        Status = UiStrings.T("Cue-Eigenschaften kopiert. „Eigenschaften einfügen“ überträgt sie auf typgleiche Cues.", "Cue properties copied. “Paste properties” applies them to matching cue types.");
    }
    /// <summary>
    /// Does nothing until properties have been copied. The timeline applies them to the selected
    /// cues and reports counts, e.g. Edited 3 and Skipped 2 give "3 matching cues; 2 incompatible
    /// cues unchanged."
    /// </summary>
    private void PasteCueMetadata()
    {
        if (metadataClipboard is null) return;
        var r = timeline.PasteMetadata(metadataClipboard, Timeline.Selection);
        Status = UiStrings.T($"Eigenschaften: {r.Edited} passende Cues; {r.Skipped} unpassende Cues unverändert.", $"Properties: {r.Edited} matching cues; {r.Skipped} incompatible cues unchanged.");
    }

    /// <summary>
    /// Opens a modal dialog with the current track name, limited to 200 characters, and renames the
    /// track on Apply or Enter.
    /// </summary>
    private void RenameTrack(TimelineTrack track)
    {
        var d = new StudioDialog(this, UiStrings.T("Spur umbenennen", "Rename track"), 440);
        var input = new TextBox { Text = track.Name, MaxLength = 200, Margin = new Thickness(0, 0, 0, 12) };
        d.Body.Children.Add(input);
        var save = d.Button(UiStrings.T("Übernehmen", "Apply"), () =>
        {
            var name = input.Text.Trim();
            // An empty or unchanged name closes the dialog without calling the timeline, so no
            // rename is recorded.
            if (name.Length == 0 || name == track.Name) { d.Close(); return; }
            // The timeline records the undo step and redraws the track header.
            timeline.RenameTrack(track, name);
            Status = UiStrings.T($"Spur umbenannt: {name}", $"Track renamed: {name}");
            d.Close();
        });
        // Apply is enabled only for a trimmed name that is non-empty and differs from the current
        // one. The handler is attached after Text was set, so Apply starts enabled and the check
        // inside its action covers the unedited case.
        input.TextChanged += (_, _) => save.IsEnabled = input.Text.Trim().Length > 0 && input.Text.Trim() != track.Name;
        input.KeyDown += (_, args) =>
        {
            // Enter goes through the Apply button's Click event, so keyboard and mouse run the
            // same action; while Apply is disabled, Enter is left to the dialog.
            if (args.Key == Key.Enter && save.IsEnabled)
            {
                // Marking the key handled keeps other handlers from acting on the same Enter
                // press.
                args.Handled = true;
                save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };
        var cancel = d.Button(UiStrings.T("Abbrechen", "Cancel"), d.Close);
        d.InlineActions(save, cancel);
        // Focusing and selecting the text once the dialog has loaded lets typing replace the whole
        // old name.
        d.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        d.ShowDialog();
    }

    /// <summary>
    /// These click handlers only forward to the matching commands.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();
    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlayback();
    private void AddText_Click(object sender, RoutedEventArgs e) => AddText();

    /// <summary>
    /// A track selection takes priority over a cue selection. Each branch fills one clipboard and
    /// clears the other, which later decides how PasteSelection behaves.
    /// </summary>
    private void CopySelection()
    {
        if (Timeline.TrackSelection.Count > 0)
        {
            clipboardTracks = timeline.CopyTracks(Timeline.TrackSelection);
            clipboardGroup = null;
            Status = UiStrings.T($"{clipboardTracks.Tracks.Length} Spur(en) kopiert. Einfügen ergänzt zusätzliche Spuren mit unveränderten Cuezeiten.", $"{clipboardTracks.Tracks.Length} track(s) copied. Paste adds tracks with unchanged timing.");
            return;
        }
        // With nothing selected, both clipboards keep their earlier content.
        if (Timeline.Selection.Count == 0) return;
        clipboardTracks = null;
        clipboardGroup = timeline.CopyGroup(Timeline.Selection);
        Status = UiStrings.T($"{clipboardGroup.Clips.Length} Cue(s) kopiert. Einfügen setzt sie an den Zeitkopf.", $"{clipboardGroup.Clips.Length} cue(s) copied. Paste places them at the playhead.");
    }

    /// <summary>
    /// Pastes the copied tracks as new tracks with their cue times unchanged; it is reached through
    /// PasteSelection when clipboardTracks is set.
    /// </summary>
    private void PasteTrackSelection()
    {
        // Returns while the window is busy or before any tracks have been copied.
        if (clipboardTracks is null || IsBusy) return;
        Preview.Pause();
        // The snapshot taken before any change becomes the single undo step that Remember records
        // after the paste.
        var before = CaptureProject();
        // restoring stays set for the whole edit and is cleared in finally even when the paste
        // throws.
        restoring = true;
        try
        {
            // Collects each source file once across all clips of the copied tracks.
            var assets = clipboardTracks.Tracks.SelectMany(t => t.Clips).Select(c => c.Source).DistinctBy(s => s.FilePath);
            foreach (var asset in assets)
            {
                // Text and title sources are never added as media items, nor is a file the list
                // already holds. The path match ignores case, so a second path that differs only
                // in case is skipped once the first is added.
                if (asset.Kind is MediaKind.Text or MediaKind.Title || MediaItems.Any(m => m.FilePath.Equals(asset.FilePath, StringComparison.OrdinalIgnoreCase))) continue;
                MediaItems.Add(new MediaItem(asset));
            }
            // The translated word "Copy" is handed to the timeline with the copied tracks.
            var added = timeline.PasteTracks(clipboardTracks, UiStrings.T("Kopie", "Copy"));
            Remember(before);
            Timeline.SelectTracks(added);
            // The library is created on first use and then seeded with every media item's source,
            // including those just added.
            library ??= new MediaLibrary(new MediaInspector());
            library.Seed(MediaItems.Select(m => m.Source));
            Status = UiStrings.T($"{added.Length} Spur(en) mit unveränderten Zeiten eingefügt.", $"{added.Length} track(s) pasted with unchanged timing.");
        }
        finally { restoring = false; Notify(nameof(Counts)); }
    }

    /// <summary>
    /// Pastes copied tracks as additional tracks, or copied cues at the playhead from the active
    /// row down. When the cues do not fit unchanged, the user picks how to make room.
    /// </summary>
    private void PasteSelection()
    {
        // Copied tracks take precedence; in that case copied cues are ignored and the track paste
        // runs instead.
        if (clipboardTracks is not null) { PasteTrackSelection(); return; }
        if (clipboardGroup is null || IsBusy) return;
        Preview.Pause();
        // With no active row, e.g. ActiveRow -1, the paste targets row 0.
        var row = Math.Max(0, Timeline.ActiveRow);
        var check = timeline.CheckPaste(clipboardGroup, Timeline.Playhead, row);
        var mode = PasteMode.Unchanged;
        // The user is asked only when the cues do not fit the tracks or would collide with text at
        // the playhead; otherwise the paste is Unchanged.
        if (!check.Compatible || check.TextCollision)
        {
            var choice = new PasteModeDialog { dialog = new StudioDialog(this, UiStrings.T("Cues einfügen", "Paste cues"), 520) };
            choice.dialog.Text(check.Compatible
                ? UiStrings.T("Am Zeitkopf liegen bereits Cues. Wie soll eingefügt werden?", "Cues already sit at the playhead. How should the paste make room?")
                : UiStrings.T("Die kopierten Cues passen nicht auf diese Spuren.", "The copied cues do not fit these tracks."));
            // Each choice's last argument enables it. When the check reports the cues
            // incompatible, only "Paste as new tracks" stays enabled; trimming also needs CanTrim
            // and the next-free option needs a NextFree position.
            choice.AddChoice(PasteMode.TrimText, UiStrings.T("Eingefügte Cues kürzen", "Shorten pasted cues"), UiStrings.T("Endet jeweils dort, wo der nächste Cue beginnt.", "Each ends where the next cue begins."), check.Compatible && check.CanTrim);
            choice.AddChoice(PasteMode.NextFree, UiStrings.T("An nächster freier Stelle einfügen", "Paste at the next free position"), UiStrings.T("Verschiebt die Auswahl hinter die belegten Cues.", "Moves the selection past the occupied cues."), check.Compatible && check.NextFree is not null);
            choice.AddChoice(PasteMode.AllowTextOverlap, UiStrings.T("Überlappend einfügen", "Paste overlapping"), UiStrings.T("Texte dürfen sich überlagern.", "Texts may overlap."), check.Compatible);
            choice.AddChoice(PasteMode.NewTracks, UiStrings.T("Als neue Spuren einfügen", "Paste as new tracks"), UiStrings.T("Legt passende Spuren mit unveränderten Zeiten an.", "Adds matching tracks with unchanged timing."), true);
            choice.dialog.Button(UiStrings.T("Abbrechen", "Cancel"), choice.Cancel, secondary: true);
            // Cancelling or closing the dialog without a choice returns before the snapshot,
            // leaving the project and undo history untouched.
            if (choice.dialog.ShowDialog() != true || choice.selectedMode is not { } selected) return;
            mode = selected;
        }
        // One undo step covers the whole paste, as in PasteTrackSelection.
        var before = CaptureProject();
        restoring = true;
        try
        {
            // The timeline may throw InvalidOperationException; its message becomes the status
            // text and no undo step is recorded.
            var pasted = timeline.Paste(clipboardGroup, Timeline.Playhead, row, mode);
            // An empty result returns before Remember, so a paste that placed nothing adds no undo
            // step; the finally block still resets restoring.
            if (pasted.Length == 0) return;
            Remember(before);
            // The pasted cues become the new selection, so a copy right after copies them.
            Timeline.SelectClips(pasted);
            Status = UiStrings.T($"{pasted.Length} Cue(s) eingefügt.", $"{pasted.Length} cue(s) pasted.");
        }
        catch (InvalidOperationException error) { Status = error.Message; }
        finally { restoring = false; Notify(nameof(Counts)); }
    }

    private void ShowShortcuts()
    {
        // The shortcut table is validated before the help window is shown.
        StudioShortcuts.Validate();
        // Only one help window exists at a time; a second request brings the open one to the
        // front.
        if (shortcutWindow is not null) { shortcutWindow.Activate(); return; }
        var d = new StudioDialog(this, UiStrings.T("Tastaturbefehle und Mausbedienung", "Keyboard and mouse controls"), 780);
        d.Body.Children.Add(ShortcutHelp.Create());
        // After the shortcuts are changed, the help content is rebuilt so it shows the new key
        // gestures.
        d.Button(UiStrings.T("Tastaturbelegung ändern …", "Customize shortcuts …"), () =>
        {
            ConfigureShortcuts();
            d.Body.Children.Clear(); d.Body.Children.Add(ShortcutHelp.Create());
        });
        d.Button(UiStrings.T("Schließen", "Close"), d.Close);
        shortcutWindow = d;
        // Clearing the reference when the window closes lets the next call create a new one.
        d.Closed += (_, _) => shortcutWindow = null;
        // Show keeps the help window modeless, so the editor stays usable while it is open.
        d.Show();
    }

    /// <summary>Builds the cue/timeline context menu anchored to a track button or row.</summary>
    private void ShowCueMenu(FrameworkElement target, TimelineClip? clip)
    {
        // A cue that may not be edited because of its capture gets no menu at all.
        if (clip is not null && !timeline.CanEditCapture([clip]))
        {
            return;
        }
        // Without a cue, the active row's track is checked the same way; an active row outside the
        // track list skips this check.
        if (clip is null && Timeline.ActiveRow >= 0 && Timeline.ActiveRow < timeline.Tracks.Count && !timeline.CanEditCapture([timeline.Tracks[Timeline.ActiveRow]]))
        {
            return;
        }
        var menu = new ContextMenu { PlacementTarget = target };
        // The context object holds the clip and further values set below, which its menu handlers
        // use when an entry is clicked; clip is null for a menu opened on a track or row.
        var context = new TimelineContextMenu { menu = menu, window = this, clip = clip! };
        // Each entry goes through the menu's own AddItem, which sets the label, tooltip and the
        // command's current key gesture.
        void Menu(string de, string en, Action action, bool enabled = true, string? command = null) => context.AddItem(de, en, action, enabled, command);
        // Label and wording follow the selection: tracks when any track is selected, cues
        // otherwise.
        Menu(Timeline.TrackSelection.Count > 0 ? "Spuren kopieren" : "Cues kopieren", Timeline.TrackSelection.Count > 0 ? "Copy tracks" : "Copy cues", CopySelection, Timeline.Selection.Count > 0 || Timeline.TrackSelection.Count > 0, "Copy");
        Menu(clipboardTracks is not null ? "Als zusätzliche Spuren einfügen" : "Am Zeitkopf einfügen", clipboardTracks is not null ? "Paste as additional tracks" : "Paste at playhead", PasteSelection, clipboardGroup is not null || clipboardTracks is not null, "Paste");
        Menu("Ausgewählte Cues löschen", "Delete selected cues", Timeline.DeleteSelection, Timeline.Selection.Count > 0, "Delete");
        Menu("Cue-Eigenschaften kopieren", "Copy cue properties", CopyCueMetadata, Timeline.Selection.Count == 1, "CopyMetadata");
        Menu("Cue-Eigenschaften einfügen", "Paste cue properties", PasteCueMetadata, metadataClipboard is not null && Timeline.Selection.Count > 0, "PasteMetadata");
        // Link entries appear only for video cues or cues whose source has a capture.
        if (clip is not null && (clip.Source.Kind == MediaKind.Video || clip.Source.Capture is not null))
        {
            var linked = timeline.IsMediaLinked(clip);
            var partner = timeline.MatchingMediaPartner(clip);
            var capture = clip.Source.Capture is not null;
            // The entry is enabled when the cue is linked, so it can be unlinked, or when a
            // matching partner exists to link with.
            Menu(capture ? linked ? "Aufnahmespuren lösen" : "Zusammengehörige Aufnahmespuren verankern" : linked ? "Video und Ton lösen" : "Video und passenden Ton verankern", capture ? linked ? "Unlink recording tracks" : "Link matching recording tracks" : linked ? "Unlink video and audio" : "Link video and matching audio", new MediaLinkToggle { linked = linked, capture = capture, partner = partner!, context = context }.Toggle, linked || partner is not null);
            // When there is nothing to link, a disabled item explains why.
            if (!linked && partner is null) menu.Items.Add(new MenuItem { Header = UiStrings.T("Kein passender Ton-/Videoausschnitt vorhanden", "No matching audio/video segment available"), IsEnabled = false });
        }
        if (Timeline.TrackSelection.Count > 0)
        {
            Menu("Spur umbenennen …", "Rename track …", context.RenameSelectedTrack, Timeline.TrackSelection.Count == 1);
            Menu("Spurblenden …", "Track fades …", () => ConfigureTrack(Timeline.TrackSelection.First()), Timeline.TrackSelection.Count == 1);
            Menu("Spuren verankern / lösen", "Link / unlink tracks", ToggleSelectedTrackLinks, true, "LinkTracks");
        }
        // Audio tracks come from the track selection; failing that, from the right-clicked cue's
        // track when that track is audio.
        var audioTracks = Timeline.TrackSelection.Where(t => t.Kind == TrackKind.Audio).ToArray();
        if (audioTracks.Length == 0 && clip is not null)
        {
            var sourceRow = timeline.RowOf(clip);
            if (sourceRow >= 0 && timeline.Tracks[sourceRow].Kind == TrackKind.Audio) audioTracks = [timeline.Tracks[sourceRow]];
        }
        context.audioTracks = audioTracks;
        if (audioTracks.Length > 0)
        {
            // Mute is offered when any chosen audio track is still audible; Unmute only when all
            // of them are muted.
            var mute = audioTracks.Any(t => !t.IsMuted);
            Menu(mute ? "Audiospur stummschalten" : "Audiospur einschalten", mute ? "Mute audio track" : "Unmute audio track", new AudioTrackMute { mute = mute, context = context }.Apply);
            // The volume dialog edits every chosen track together; cancelling restores each one.
            Menu("Spurlautstärke (dB) …", "Track volume (dB) …", context.ChooseVolume);
        }
        // The separator splits the editing entries above from the cue-specific entries below.
        menu.Items.Add(new Separator());
        // Subtitle cues are gathered from all clips of the selected tracks, or from the selected
        // cues when no track is selected.
        var subtitleSelection = (Timeline.TrackSelection.Count > 0 ? Timeline.TrackSelection.SelectMany(t => t.Clips) : Timeline.Selection).Where(context.IsSubtitleCue).ToArray();
        context.subtitleSelection = subtitleSelection;
        if (subtitleSelection.Length > 0) Menu("In Text-Cues umwandeln", "Convert to text cues", context.ConvertSubtitlesToText);
        // The cue's own track is used when it has a row, otherwise the first selected track, which
        // may be null.
        var subtitleTrack = clip is not null && timeline.RowOf(clip) >= 0 ? timeline.Tracks[timeline.RowOf(clip)] : Timeline.TrackSelection.FirstOrDefault();
        context.subtitleTrack = subtitleTrack!;
        if (subtitleTrack?.Clips.Any(SubtitleAppearance.IsVtt) == true) Menu("VTT-Darstellung für diese Spur …", "VTT display for this track …", context.ChooseVttProfile, true);
        if (clip is not null) Menu("Cue-Eigenschaften …", "Cue properties …", () => ShowCueProperties(clip));
        // Playback speed is offered only for cues that have source bounds.
        if (clip is not null && ProjectTimeline.HasSourceBounds(clip)) Menu("Wiedergabegeschwindigkeit …", "Playback speed …", context.ChoosePlaybackRate);
        var fxParent = clip is not null && timeline.RowOf(clip) >= 0 ? timeline.Tracks[timeline.RowOf(clip)] : Timeline.TrackSelection.FirstOrDefault();
        // An FX lane resolves to the track it belongs to through its ParentId. "Add another FX
        // lane" is then offered for that parent track rather than for the effect lane itself.
        context.fxParent = fxParent!;
        if (fxParent?.Kind == TrackKind.Effect) fxParent = timeline.Tracks.FirstOrDefault(context.IsEffectParent);
        context.parent = fxParent!;
        // Another FX lane is offered only when the resolved parent is a video or text track.
        if (fxParent?.Kind is TrackKind.Video or TrackKind.Text) Menu("Weitere FX-Leiste hinzufügen", "Add another FX lane", context.AddEffectTrack);
        if (clip?.Cue is not null) Menu("Text, Schrift, Farbe und Position …", "Text, font, colour and position …", context.EditText);
        var sound = clip?.Source;
        context.sound = sound!;
        // Download entries appear only for an offline source that comes from the sound library.
        if (sound?.IsOffline == true && sound.LibrarySound is not null)
        {
            Menu("Sound herunterladen", "Download sound", context.DownloadSound);
            Menu("Alle fehlenden Vorlagen-Sounds herunterladen", "Download all missing template sounds", context.DownloadTemplateSounds);
        }
        if (clip?.Source.LibrarySound is { } librarySound) { context.librarySound = librarySound; Menu("Sound-Lizenz öffnen ↗", "Open sound licence ↗", context.OpenLicense); }
        // Any offline source can be relinked to a matching file, whether or not it comes from the
        // library.
        if (clip?.Source.IsOffline == true) Menu("Passende Quelldatei zuordnen …", "Relink matching source file …", context.Relink);
        Menu("Eigenen Text am Zeitkopf hinzufügen …", "Add custom text at playhead …", AddText);
        Menu("Tastaturbefehle", "Keyboard shortcuts", ShowShortcuts);
        // The menu is attached to the element it was built for and opened at once.
        target.ContextMenu = menu;
        menu.IsOpen = true;
    }
}
