namespace DalraTra.Core;

/// <summary>
/// One saved personal preset. Libraries are read with unknown members disallowed, so these
/// property names are the file format. Each kind carries only the parts it applies (see
/// PersonalLibrary.Validate); Duration, when set, is the length a placed preset gets.
/// </summary>
public sealed record StudioPreset(
    Guid Id,
    string Name,
    PresetKind Kind,
    DateTimeOffset SavedAt,
    string[] Tags,
    CueAppearance? Appearance = null,
    CueStyle? Style = null,
    string? Text = null,
    PlaybackSettings? Audio = null,
    MotionAnimation? Motion = null,
    double? Duration = null);
