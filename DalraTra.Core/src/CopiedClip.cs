using System;

namespace DalraTra.Core;

/// <summary>
/// Snapshot of one track for the clipboard; Id stays null when the source id is not
/// recorded.
/// </summary>
public sealed record CopiedTrack(TrackKind Kind, string Name, GroupClip[] Clips, double Height = 48, double FadeIn = 0, double FadeOut = 0, bool IsMuted = false, double VolumeDb = 0, Guid? ParentId = null, int EffectOrder = 0, Guid? LinkId = null, Guid? Id = null);
public sealed record TrackGroup(CopiedTrack[] Tracks);
