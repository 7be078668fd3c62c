/*
 * Shows capture setup status and audio-conflict guidance with one-click remedies. SourceChanged
 * recomputes the conflict from the current sources, caches the first application-audio and
 * other-audio inputs, shows the matching remedy button and sets the message. The buttons then
 * raise AudioMatched or AudioRemoved from that cached state, so SourceChanged must have run for a
 * click to do anything. Suggest and MatchTarget derive a complementary audio input from an
 * existing one.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed class CaptureSetupFeedback : StackPanel
{
    /// <summary>
    /// First ApplicationAudio and OtherAudio inputs from the last SourceChanged. The MatchAudio
    /// handler dereferences both while the conflict is MismatchedRemaining.
    /// </summary>
    private CaptureInput? app, other;
    private CaptureInput[] selected = [];
    /// <summary>
    /// Conflict decides which button is shown: MismatchedRemaining offers matching, any other conflict
    /// offers removal.
    /// </summary>
    private CaptureAudioConflict conflict;
    private bool Mismatch => conflict == CaptureAudioConflict.MismatchedRemaining;
    internal TextBlock Message { get; } = new() { TextWrapping = TextWrapping.Wrap };
    internal Button MatchAudio { get; } = new() { Content = UiStrings.T("Separat aufgenommenen Ton hier ausschließen", "Exclude the separately recorded app here"), Margin = new(0, 8, 0, 0), Padding = new(10, 7, 10, 7), Visibility = Visibility.Collapsed };
    internal Button RemovePcAudio { get; } = new() { Content = UiStrings.T("Zusätzlichen PC-Ton entfernen", "Remove additional PC audio"), Margin = new(0, 8, 0, 0), Padding = new(10, 7, 10, 7), Visibility = Visibility.Collapsed };
    internal event Action<CaptureInput>? AudioMatched;
    internal event Action<Guid[]>? AudioRemoved;

    internal CaptureSetupFeedback()
    {
        Children.Add(Message);
        Children.Add(MatchAudio);
        Children.Add(RemovePcAudio);
        AutomationProperties.SetLiveSetting(Message, AutomationLiveSetting.Assertive);
        // Mismatch is checked again at click time. The event carries a copy of the other-audio
        // input retargeted to the app input's device, screen, windows and paths.
        MatchAudio.Click += (_, _) => { if (Mismatch) AudioMatched?.Invoke(MatchTarget(other!, app!)); };
        RemovePcAudio.Click += (_, _) =>
        {
            // With MixedSystem the full system capture is dropped and the app source is kept;
            // other conflicts drop the excluding-apps sources. Every matching id is removed, not
            // just the first.
            var kind = conflict == CaptureAudioConflict.MixedSystem ? CaptureInputKind.SystemAudio : CaptureInputKind.OtherAudio;
            if (conflict != CaptureAudioConflict.None) AudioRemoved?.Invoke(selected.Where(s => s.Kind == kind).Select(s => s.Id).ToArray());
        };
    }

    internal void SourceChanged(IEnumerable<CaptureInput> sources)
    {
        selected = sources.ToArray();
        conflict = CaptureAudioRules.Conflict(selected);
        app = selected.FirstOrDefault(s => s.Kind == CaptureInputKind.ApplicationAudio);
        other = selected.FirstOrDefault(s => s.Kind == CaptureInputKind.OtherAudio);
        MatchAudio.Visibility = Mismatch ? Visibility.Visible : Visibility.Collapsed;
        RemovePcAudio.Visibility = conflict != CaptureAudioConflict.None && !Mismatch ? Visibility.Visible : Visibility.Collapsed;
        // Any conflict replaces the informational texts. Passing null makes ShowError fall back to
        // the conflict's rule message.
        if (conflict != CaptureAudioConflict.None) ShowError(null);
        else if (app is not null && other is null) Information(UiStrings.T("Nur die ausgewählten Anwendungen werden als PC-Ton aufgenommen. Andere PC-Geräusche bleiben draußen. Aktivieren schaltet Start/Pause frei.", "Only the selected apps are recorded as PC audio. Other PC sounds are left out. Arm Live Capture to enable start/pause."));
        else Information(UiStrings.T("Noch nicht aktiviert. PC-Ton ist optional. Start/Pause per Tastenkürzel ist nach dem Aktivieren verfügbar.", "Not armed yet. The start/pause shortcut becomes available after arming."));
    }

    internal bool Validate(CaptureConfiguration configuration)
    {
        // Refreshes the conflict from the configuration first, so the catch below knows whether a
        // conflict explanation applies.
        SourceChanged(configuration.Sources);
        try { configuration.Validate(); return true; }
        catch (InvalidDataException exception) { ShowError(conflict == CaptureAudioConflict.None ? exception.Message : null); return false; }
    }

    internal void Information(string message) { Message.Text = message; Message.ClearValue(TextBlock.ForegroundProperty); }
    /// <summary>
    /// The two CaptureAudioRules.Message calls fill the two language slots of UiStrings.T, like the
    /// literal pairs elsewhere.
    /// </summary>
    internal void ShowError(string? message) { Message.Foreground = ExportBackendNotice.CpuColor; Message.Text = UiStrings.T("Live Capture wurde nicht aktiviert. ", "Live Capture was not armed. ") + (message ?? UiStrings.T(CaptureAudioRules.Message(conflict, false), CaptureAudioRules.Message(conflict, true))); }

    internal static CaptureInput? Suggest(CaptureInputKind kind, IEnumerable<CaptureInput> sources)
    {
        // Only the two audio kinds get a suggestion; every other kind returns null.
        if (kind is not (CaptureInputKind.ApplicationAudio or CaptureInputKind.OtherAudio)) return null;
        var complements = sources.Where(s => s.Kind == (kind == CaptureInputKind.OtherAudio ? CaptureInputKind.ApplicationAudio : CaptureInputKind.OtherAudio)).ToArray();
        // A suggestion needs exactly one complementary source. With none or several, for example
        // two app-audio sources when OtherAudio is requested, the result is null.
        var app = complements.Length == 1 ? complements[0] : null;
        // The complement is cloned with a fresh Id and the requested kind, then takes over the
        // complement's targeting data and a renamed label.
        return app is null ? null : MatchTarget(app with { Id = Guid.NewGuid(), Kind = kind }, app);
    }
    private static CaptureInput MatchTarget(CaptureInput input, CaptureInput target)
    {
        var name = target.Name;
        // Strips at most one known German or English label prefix so prefixes don't stack. For
        // example, "App audio · Game" becomes "Game" before the prefix for the input's kind is
        // added.
        foreach (var prefix in new[] { "Anwendungston · ", "App audio · ", "Übriger PC-Ton ohne · ", "Remaining PC audio excluding · ", "PC-Ton ohne · ", "PC audio excluding · " }) if (name.StartsWith(prefix, StringComparison.Ordinal)) { name = name[prefix.Length..]; break; }
        // ToArray copies the lists so the result doesn't share arrays with the target; null
        // collections stay null.
        return input with { DeviceId = target.DeviceId, Screen = target.Screen, ApprovedWindows = target.ApprovedWindows?.ToArray(), WindowIdentities = target.WindowIdentities?.ToArray(), ApplicationPaths = target.ApplicationPaths?.ToArray(), Name = (input.Kind == CaptureInputKind.OtherAudio ? UiStrings.T("PC-Ton ohne · ", "PC audio excluding · ") : UiStrings.T("Anwendungston · ", "App audio · ")) + name };
    }
}
