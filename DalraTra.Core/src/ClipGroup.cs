/*
 * Immutable data records: a group of clips, each with its timing, row, track kind and optional
 * overrides, plus a paste check result reporting compatibility, text collision, trimming and the
 * next free position.
 */
namespace DalraTra.Core;

/// <summary>
/// Id and OriginalTrackId default to Guid.Empty when omitted.
/// </summary>
public sealed record GroupClip(
    MediaAsset Source, TextCue Cue, double Offset, double Duration, double SourceOffset, int Row, TrackKind Kind,
    string? TextOverride = null, CueStyle? StyleOverride = null, double? FadeIn = null, double? FadeOut = null,
    bool AudioOnly = false, VttPreviewProfile VttProfile = VttPreviewProfile.Auto,
    CueAppearance? Appearance = null, Guid? ParentId = null, int? ParentRow = null, Guid? SyncGroupId = null,
    Guid OriginalTrackId = default, double? CaptureTimeOrigin = null, Guid Id = default, Guid? LinkId = null);

public sealed record ClipGroup(GroupClip[] Clips);

public sealed record PasteCheck(bool Compatible, bool TextCollision, bool CanTrim, double? NextFree);
