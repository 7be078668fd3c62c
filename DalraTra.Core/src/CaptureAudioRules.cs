namespace DalraTra.Core;

/// <summary>
/// Rules for combining PC-audio sources so no sound is recorded twice. System audio holds every
/// application; an OtherAudio source records all PC audio except one application, which an
/// ApplicationAudio source may record separately.
/// </summary>
public static class CaptureAudioRules
{
    public static CaptureAudioConflict Conflict(IEnumerable<CaptureInput> sources)
    {
        var all = sources.ToArray();
        var apps = all.Where(s => s.Kind == CaptureInputKind.ApplicationAudio).ToArray();
        var remaining = all.Where(s => s.Kind == CaptureInputKind.OtherAudio).ToArray();
        if (all.Any(s => s.Kind == CaptureInputKind.SystemAudio) && (apps.Length > 0 || remaining.Length > 0))
            return CaptureAudioConflict.MixedSystem;
        if (remaining.Length > 1) return CaptureAudioConflict.MultipleRemaining;
        if (remaining.Length == 1 && apps.Length > 1) return CaptureAudioConflict.MultipleAppsWithRemaining;
        // The remaining audio must leave out exactly the application recorded on its own.
        if (remaining.Length == 1 && apps.Length == 1 && !remaining[0].UsesSameApplicationGroup(apps[0]))
            return CaptureAudioConflict.MismatchedRemaining;
        return CaptureAudioConflict.None;
    }

    /// <summary>German and English text in one line, as Core's validation messages carry them.</summary>
    public static string Message(CaptureAudioConflict conflict) => conflict == CaptureAudioConflict.None ? "" : Message(conflict, false) + " / " + Message(conflict, true);

    public static string Message(CaptureAudioConflict conflict, bool english) => conflict switch
    {
        CaptureAudioConflict.MixedSystem => english
            ? "System audio already contains every app. Record either system audio or separate app audio."
            : "Der Systemton enthält bereits alle Anwendungen. Entweder Systemton oder getrennten Anwendungston aufnehmen.",
        CaptureAudioConflict.MultipleRemaining => english
            ? "Only one source may record the remaining PC audio."
            : "Nur eine Quelle darf den übrigen PC-Ton aufnehmen.",
        CaptureAudioConflict.MultipleAppsWithRemaining => english
            ? "The remaining PC audio can leave out only one app. Record a single app separately."
            : "Der übrige PC-Ton kann nur eine Anwendung ausschließen. Nur eine Anwendung separat aufnehmen.",
        CaptureAudioConflict.MismatchedRemaining => english
            ? "The remaining PC audio must exclude the app that is recorded separately."
            : "Der übrige PC-Ton muss die separat aufgenommene Anwendung ausschließen.",
        _ => ""
    };
}
