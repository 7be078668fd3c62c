using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// What a preview player was built from for one media clip. Records compare by value, so a clip whose
/// state differs from the last capture is an edit that touches its decoder; Offset is in source
/// seconds and Duration in timeline seconds, as on the clip.
/// </summary>
internal sealed record PreviewMediaState(Guid Id, MediaAsset Source, double Offset, double Duration, PlaybackSettings Playback)
{
    internal static PreviewMediaState Of(TimelineClip clip) =>
        new(clip.Id, clip.Source, clip.SourceOffset, clip.Duration, clip.Appearance?.Playback ?? PlaybackSettings.Default);

    /// <summary>Only video and audio clips get players, so only their states are captured; text, graphic
    /// and effect edits never count as decoder changes.</summary>
    internal static PreviewMediaState[] Capture(ProjectTimeline project) =>
        project.AllClips.Where(c => c.Source.Kind is MediaKind.Video or MediaKind.Audio).Select(Of).ToArray();

    /// <summary>
    /// A decoder plays one source with one set of playback settings, so another clip with the same
    /// source and settings can take it over. A reversed clip plays a copy made for its own range, so
    /// that range must match as well.
    /// </summary>
    internal bool CanReuseDecoder(PreviewMediaState next) =>
        Source == next.Source && Playback == next.Playback &&
        (!Playback.Reverse || (Offset == next.Offset && Duration == next.Duration));
}
