/*
 * Declares graphic kinds plus motion repeat and graphic animation enums; each defaults to its
 * first member, Heart, Once and None.
 */
namespace DalraTra.Core;

public enum GraphicKind
{
    Heart, Smiley, Star, Arrow, Circle, Rectangle, SpeechBubble, ThoughtBubble,
    Checkmark, Cross, DrawCircle, DrawArrow, Underline, Marker,
    Handwrite, LightTrail, Spotlight, KineticText, EnergyOrbit
}

public enum MotionRepeat { Once, Loop, PingPong }

public enum GraphicAnimation { None, Reveal, Pop, Pulse, Draw }
