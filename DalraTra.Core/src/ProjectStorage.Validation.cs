namespace DalraTra.Core;

public static partial class ProjectStorage
{
    /// <summary>
    /// Checks the project and each of its undo and redo states before it is saved, after it is
    /// read and before it is restored, so later code may index sources and cues without checks:
    /// every clip points at an existing source (and cue), lies within one week and carries valid
    /// styling; source paths are unique, because MapSources keys them by path; enums are defined
    /// and text cues pass their own lyrics and style rules.
    /// </summary>
    public static void Validate(StudioProject project)
    {
        foreach (var state in States(project))
        {
            if (state?.Sources is null || state.Tracks is null || !Enum.IsDefined(state.AspectRatio) ||
                state.ColorMode is { } mode && !Enum.IsDefined(mode) || !ExportColor.ValidReferenceWhite(state.SdrReferenceWhiteNits) ||
                state.Sources.Any(s => s is null || string.IsNullOrWhiteSpace(s.FilePath) || !Enum.IsDefined(s.Kind)) ||
                state.Sources.DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase).Count() != state.Sources.Length)
                throw new InvalidDataException("Die Projektdatei ist ungültig.");
            foreach (var source in state.Sources)
            {
                LibrarySoundReference.Validate(source);
                foreach (var cue in source.TextDocument?.Cues ?? [])
                {
                    if (cue is null || cue.Text is null) throw new InvalidDataException("Die Projektdatei enthält einen ungültigen Text-Cue.");
                    LyricsTiming.Validate(cue);
                    AppearanceRules.ValidateStyle(cue.Style);
                }
            }
            foreach (var track in state.Tracks)
            {
                if (track?.Clips is null || track.Name is null || !Enum.IsDefined(track.Kind) ||
                    !StudioPreferences.Finite(track.Height, track.FadeIn, track.FadeOut, track.VolumeDb))
                    throw new InvalidDataException("Die Projektdatei enthält eine ungültige Spur.");
                foreach (var clip in track.Clips)
                {
                    if (clip is null || clip.Source < 0 || clip.Source >= state.Sources.Length ||
                        clip.Cue is { } cue && (state.Sources[clip.Source].TextDocument is not { } text || cue < 0 || cue >= text.Cues.Count) ||
                        !StudioPreferences.Finite(clip.Start, clip.Duration, clip.SourceOffset, clip.FadeIn ?? 0, clip.FadeOut ?? 0) ||
                        clip.Start < 0 || clip.Duration <= 0 || clip.Start + clip.Duration > 604800 || !Enum.IsDefined(clip.VttProfile))
                        throw new InvalidDataException("Die Projektdatei enthält einen ungültigen Clip.");
                    AppearanceRules.Validate(clip.Appearance);
                    AppearanceRules.ValidateStyle(clip.StyleOverride);
                }
            }
        }
    }
}
