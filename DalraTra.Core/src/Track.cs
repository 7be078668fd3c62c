namespace DalraTra.Core;

/// <summary>A timeline lane holding clips, with its display height, fades, mute and
/// volume, an optional parent track, its effect order and an optional link id.</summary>
public sealed record ProjectTrack(
    TrackKind Kind,
    string Name,
    ProjectClip[] Clips,
    Guid Id = default,
    double Height = 48,
    double FadeIn = 0,
    double FadeOut = 0,
    bool IsMuted = false,
    double VolumeDb = 0,
    Guid? ParentId = null,
    int EffectOrder = 0,
    Guid? LinkId = null);
