/*
 * Declares the effect kinds and a four-value easing enum. EffectKind values are implicit and
 * follow declaration order, so FlashWhite is zero and Animation is last; inserting or reordering a
 * member renumbers every later one. EffectEasing defaults to Linear.
 */
namespace DalraTra.Core;

public enum EffectKind
{
    FlashWhite, DipBlack, Blur,
    ZoomIn, ZoomOut, Vignette, Strobe,
    Twirl, Distortion, PixelDissolve,
    Contrast, Saturation, Grayscale, Sepia, Temperature,
    Opacity, Sharpen, FlipHorizontal, FlipVertical,
    MetadataSwap,
    FadeIn, SlideLeft, SlideRight, SlideTop, SlideBottom,
    Brightness, Exposure, Gamma, Tint, Invert, HueShift,
    Duotone, Posterize, MotionBlur, RadialBlur, DirectionalBlur,
    PunchZoom, Pulse, Shake, Bounce, Pan, Rotate,
    Ripple, Bulge, Pinch, LensDistortion, RgbSplit, ChromaticAberration,
    Glitch, Pixelate, Scanlines, Noise, Vhs, Flicker,
    Animation
}

public enum EffectEasing { Linear, EaseIn, EaseOut, Smooth }
