/*
 * Holds a cue's visual settings, whose defaults leave the image unchanged: full brightness and
 * opacity, unit scale, and no offset, rotation or crop.
 */
using System.Text.Json.Serialization;

namespace DalraTra.Core;

/// <summary>
/// Only the three HDR values carry a per-property rule that leaves them out of written JSON when
/// they are null.
/// </summary>
public sealed record CueAppearance(
    double Brightness = 1,
    double Opacity = 1,
    double X = 0,
    double Y = 0,
    double ScaleX = 1,
    double ScaleY = 1,
    double Rotation = 0,
    double CropLeft = 0,
    double CropTop = 0,
    double CropRight = 0,
    double CropBottom = 0,
    EffectSettings? Effect = null,
    GraphicSettings? Graphic = null,
    PlaybackSettings? Playback = null,
    bool KeepInsideFrame = false,
    BackgroundRemoval? BackgroundRemoval = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? HdrWhiteNits = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] HdrLightAnimation? HdrLight = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LocalHdrLight? LocalLight = null);
