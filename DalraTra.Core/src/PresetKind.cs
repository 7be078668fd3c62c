/*
 * Names six preset kinds; Text is zero and therefore the default.
 */
namespace DalraTra.Core;

public enum PresetKind
{
    Text,
    VideoEffect,
    AudioEffect,
    Animation,
    Graphic,
    VideoAppearance
}
