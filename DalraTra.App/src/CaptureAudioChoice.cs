/*
 * Shows a panel that lets the user attach an optional audio track to a picture source, then builds
 * that track as a new CaptureInput. The constructor fills the mode list according to the source
 * kind. SetContext supplies the chosen window and the candidate applications. Update refreshes the
 * application list's visibility and the hint whenever either combo box changes. CreateAudio turns
 * the final choice into a new source, or null when no audio is wanted. Duplicate warnings compare
 * the candidate source against a snapshot of the sources that existed when the panel was built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>Optional audio selector shared by screen and application sources.</summary>
internal sealed class CaptureAudioChoice : StackPanel {
    /// <summary>
    /// Snapshot taken once in the constructor; Update tests every candidate against it, so sources
    /// added later are not considered.
    /// </summary>
    private readonly CaptureInput[] existing;
    /// <summary>
    /// Window handed in by SetContext; until then it is null, and Window mode shows no duplicate
    /// warning.
    /// </summary>
    private CaptureWindow? window;

    /// <summary>Selects none, the picture process, another process, or the default output.</summary>
    internal ComboBox Mode { get; } = new() { DisplayMemberPath = nameof(Choice.Name), SelectedValuePath = nameof(Choice.Mode), Margin = new(0, 4, 0, 8) };

    /// <summary>Filtered visible applications for a full-screen or area source.</summary>
    internal ComboBox ApplicationChoice { get; } = new() { DisplayMemberPath = nameof(CaptureWindow.Title), Margin = new(0, 4, 0, 8) };

    /// <summary>Short explanation of meaning and privacy.</summary>
    internal TextBlock Hint { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };

    /// <param name="kind">Selected video source.</param>
    /// <param name="existing">Current sources to avoid duplicates.</param>
    /// <param name="includeApplicationAudio">Existing window setting.</param>
    internal CaptureAudioChoice(CaptureInputKind kind, IEnumerable<CaptureInput> existing, bool? includeApplicationAudio = null) {
        this.existing = [.. existing];
        Children.Add(new TextBlock { Text = kind == CaptureInputKind.Window ? UiStrings.T("Anwendungston mit erfassen · eigene Tonspur", "Include app audio · separate audio track") : UiStrings.T("Ton zu dieser Bildquelle · eigene Tonspur", "Audio for this picture source · separate audio track"), TextWrapping = TextWrapping.Wrap });
        // Window sources get "record this app" first, followed by None. Monitor sources get None,
        // Application and System. Any other kind gets None and Application only.
        var choices = new List<Choice> { new(CaptureAudioChoiceMode.None, UiStrings.T("Keine zusätzliche Tonspur", "No additional audio track")) };
        var window = kind is CaptureInputKind.Window;
        if (window) choices.Insert(0, new(CaptureAudioChoiceMode.Window, UiStrings.T("Ton dieser Anwendung aufnehmen", "Record this app's audio")));
        else {
            choices.Add(new(CaptureAudioChoiceMode.Application, UiStrings.T("Ton einer Anwendung auswählen …", "Choose an app's audio …")));
            if (kind == CaptureInputKind.Monitor) choices.Add(new(CaptureAudioChoiceMode.System, UiStrings.T("Gesamten PC-Ton aufnehmen (inkl. Benachrichtigungen)", "Record all PC audio (including notifications)")));
        }
        Mode.ItemsSource = choices;
        // A window source starts with app audio on unless the existing setting is explicitly
        // false, so null (a new source) counts as on; other kinds always start at None.
        Mode.SelectedValue = window && includeApplicationAudio != false ? CaptureAudioChoiceMode.Window : CaptureAudioChoiceMode.None;
        Children.Add(Mode);
        Children.Add(ApplicationChoice);
        Children.Add(Hint);
        Mode.SelectionChanged += (_, _) => Update();
        ApplicationChoice.SelectionChanged += (_, _) => Update();
        // Runs once so the initial hint and the application list's visibility match the
        // preselected mode before any event fires.
        Update();
    }

    /// <summary>Updates selectable applications for the current source.</summary>
    internal void SetContext(CaptureWindow? selectedWindow, ScreenCaptureOptions? area, IEnumerable<CaptureWindow> available) {
        window = selectedWindow;
        // Remembers the selected app's handle only while Application mode is active, so a
        // refreshed list can keep the user's pick.
        var selected = (Mode.SelectedValue as CaptureAudioChoiceMode?) == CaptureAudioChoiceMode.Application ? (ApplicationChoice.SelectedItem as CaptureWindow)?.Handle : null;
        var choices = OrderApplications(available, area);
        ApplicationChoice.ItemsSource = choices;
        // Falls back to the first (most overlapping) app, or null when no apps are available.
        ApplicationChoice.SelectedItem = choices.FirstOrDefault(w => w.Handle == selected) ?? choices.FirstOrDefault();
        Update();
    }

    /// <summary>Intersection-weighted, process-distinct application order.</summary>
    internal static CaptureWindow[] OrderApplications(IEnumerable<CaptureWindow> windows, ScreenCaptureOptions? area)
        => windows
            .OrderByDescending(w => area is null ? 0L : Math.Max(0L, Math.Min((long)w.X + w.Width, (long)area.X + area.Width) - Math.Max(w.X, area.X)) * Math.Max(0L, Math.Min((long)w.Y + w.Height, (long)area.Y + area.Height) - Math.Max(w.Y, area.Y)))
            .DistinctBy(w => (w.ProcessId, w.ExecutablePath))
            .ToArray();

    /// <summary>Updates advisory text and controls.</summary>
    private void Update() {
        // A missing selection is treated as None.
        var mode = (CaptureAudioChoiceMode)(Mode.SelectedValue ?? CaptureAudioChoiceMode.None);
        ApplicationChoice.Visibility = mode == CaptureAudioChoiceMode.Application ? Visibility.Visible : Visibility.Collapsed;
        if (mode == CaptureAudioChoiceMode.None) Hint.Text = UiStrings.T("Die Bildquelle allein nimmt keinen Ton auf. Bereits gewählte Tonspuren bleiben erhalten; ändere oder entferne sie in der Quellenliste.", "The picture source alone records no audio. Existing audio tracks stay selected; edit or remove them in the source list.");
        else if (mode == CaptureAudioChoiceMode.System) Hint.Text = UiStrings.T("Ton des Windows-Standardausgabegeräts, auch von anderen Bildschirmen und unsichtbaren Anwendungen. Mikrofon separat auswählen.", "Audio from the Windows default output, including other displays and hidden apps. Select the microphone separately.");
        else {
            // Window mode checks the window from SetContext, while Application mode checks the app
            // picked in the list.
            var target = mode == CaptureAudioChoiceMode.Window ? window : ApplicationChoice.SelectedItem as CaptureWindow;
            Hint.Text = UiStrings.T("Nur die gewählte Anwendung; andere PC-Geräusche bleiben draußen. Ton ist nicht auf den Bildausschnitt begrenzt. Bei Browsern können mehrere Tabs/Fenster enthalten sein.", "Only the chosen app; other PC sounds are left out. Audio is not restricted to the picture area. Browsers may include several tabs/windows.");
            // Builds the source CreateAudio would produce and asks whether any existing source
            // duplicates it; if so, the reuse notice replaces the generic text.
            if (target is not null && existing.Any(FromWindow(target).Duplicates)) Hint.Text = UiStrings.T("Für diese Anwendung ist bereits eine Tonspur gewählt. Sie wird weiterverwendet. Einstellungen und Entfernen findest du in der Quellenliste.", "An audio track for this app is already selected and will be reused. Edit or remove it in the source list.");
            // Assigned last, so the unsupported message overrides both texts above.
            if (!ProcessAudioActivation.Supported) Hint.Text = ProcessAudioActivation.Unsupported;
        }
    }

    /// <summary>Creates the additional source or null.</summary>
    internal CaptureInput? CreateAudio(CaptureInput picture, Func<CaptureAudioOutput?> defaultOutput) {
        var mode = (CaptureAudioChoiceMode)(Mode.SelectedValue ?? CaptureAudioChoiceMode.None);
        if (mode == CaptureAudioChoiceMode.None) return null;
        if (mode == CaptureAudioChoiceMode.System) {
            // The default output is resolved only now, at creation time; having none is reported
            // as an IOException rather than returning null.
            var output = defaultOutput() ?? throw new IOException(UiStrings.T("Kein Windows-Ausgabegerät verfügbar. Wähle eine andere Tonoption.", "No Windows output device is available. Choose another audio option."));
            return new(Guid.NewGuid(), CaptureInputKind.SystemAudio, output.Name, output.Id, null, null, null, null, null, null, new(CaptureAudioFormat.Flac), null, null, false, null, null, null);
        }
        // Both per-process modes need process audio activation, so the check comes after the None
        // and System branches.
        if (!ProcessAudioActivation.Supported) throw new IOException(ProcessAudioActivation.Unsupported);
        if (mode == CaptureAudioChoiceMode.Window) return FromPicture(picture);
        var target = ApplicationChoice.SelectedItem as CaptureWindow ?? throw new IOException(UiStrings.T("Bitte die Anwendung für den Ton auswählen.", "Please select the app whose audio to record."));
        return FromWindow(target);
    }

    /// <summary>
    /// Copies the picture source with a new id as an ApplicationAudio source. The window and path
    /// arrays are copied so the two sources don't share them. Video, layout, format and title
    /// fields are cleared, and FLAC audio is set.
    /// </summary>
    internal static CaptureInput FromPicture(CaptureInput picture) => picture with {
        Id = Guid.NewGuid(), Kind = CaptureInputKind.ApplicationAudio, Name = UiStrings.T("Anwendungston · ", "App audio · ") + picture.Name, ApprovedWindows = picture.ApprovedWindows?.ToArray(),
        WindowIdentities = picture.WindowIdentities?.ToArray(), ApplicationPaths = picture.ApplicationPaths?.ToArray(), VideoSettings = null, Layout = null, Format = null, TitleStyle = null,
        IncludeTitleArtist = false, IncludeApplicationAudio = null, AudioSettings = new(CaptureAudioFormat.Flac),
    };

    /// <summary>
    /// Builds a temporary Window-kind source for the chosen app and passes it through FromPicture,
    /// so both per-process modes yield sources of the same shape; Update uses the result only for
    /// its duplicate check.
    /// </summary>
    internal static CaptureInput FromWindow(CaptureWindow target) => FromPicture(new(Guid.NewGuid(), CaptureInputKind.Window, target.Title, "window:" + target.Handle, target.Options(30, false), null, [target.Handle],
        [new(target.Handle, target.ProcessId)], CaptureDesktop.SuggestedApplications(target.ExecutablePath)));

    /// <summary>One user-facing audio choice.</summary>
    private sealed record Choice(CaptureAudioChoiceMode Mode, string Name);
}
