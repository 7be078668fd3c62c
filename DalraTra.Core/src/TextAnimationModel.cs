/*
 * Declares text animation kinds and levels, which default to None and Line.
 */
namespace DalraTra.Core;

public enum TextAnimationKind { None, Pop, Scale, Glow, Color, Shake, Reveal }

public enum TextAnimationLevel { Line, Word, Character }
