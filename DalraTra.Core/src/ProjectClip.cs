/*
 * An immutable positional record for one clip: a source index, start and duration, an optional
 * cue, and optional overrides that default to null, zero, false or Auto.
 */
namespace DalraTra.Core;

/// <summary>
/// When omitted, Id is Guid.Empty, so callers that need distinct clip ids must supply one.
/// </summary>
public sealed record ProjectClip(
    int Source,
    double Start,
    double Duration,
    int? Cue,
    Guid Id = default,
    double SourceOffset = 0,
    string TextOverride = null,
    CueStyle StyleOverride = null,
    int Number = 0,
    double? FadeIn = null,
    double? FadeOut = null,
    bool AudioOnly = false,
    VttPreviewProfile VttProfile = VttPreviewProfile.Auto,
    CueAppearance Appearance = null,
    Guid? SyncGroupId = null,
    Guid? CaptureSessionId = null,
    double? CaptureTimeOrigin = null,
    StillInsertion Still = null);
