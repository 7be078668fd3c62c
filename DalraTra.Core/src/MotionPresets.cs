/*
 * Builds the built-in animation library once, as a read-only list of assets grouped into entrance,
 * draw, emphasis and exit categories. Every preset starts at time 0 with rising frame times, runs
 * at speed 1 without reverse, and uses Smooth easing except Spin, which is Linear. Entrance
 * presets end on the default frame and exit presets start from it, so they hand over to a still
 * object without a jump. The looping emphasis presets return to their starting frame, or, for
 * Spin, to a full 360-degree turn.
 */
namespace DalraTra.Core;

public static class MotionPresets
{
	/// <summary>
	/// Builds a frame whose defaults form the resting state: centred, full size, unrotated, opaque,
	/// fully revealed, undissolved, and at normal brightness. A single scale fills both ScaleX and
	/// ScaleY, and arguments bind in order, so K(0,-1) sets x to -1 and K(0,0,-1) sets y to -1.
	/// Crumple &amp; Throw calls the constructor directly where it needs unequal ScaleX and ScaleY.
	/// </summary>
	static MotionKeyframe K(double t, double x = 0, double y = 0, double scale = 1, double rotation = 0, double opacity = 1, double reveal = 1, double dissolve = 0, double brightness = 1) => new(t, x, y, scale, scale, rotation, opacity, reveal, dissolve, brightness);
	/// <summary>
	/// Lengths follow the last frame time: most presets last 1, Shake lasts 0.4 and Flash lasts
	/// 0.2. Shrink's 0.001 scale sits exactly at the lowest scale Validate accepts. Fly Away's
	/// K(1,1,-1,.1,90,0) sets x 1, y -1, scale 0.1, rotation 90 and opacity 0.
	/// </summary>
	public static IReadOnlyList<AnimationAsset> All { get; } = new[]
	{
		new AnimationAsset(new("Fade In", [K(0,opacity:0),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Pop In", [K(0,scale:0.1,opacity:0),K(.75,scale:1.1),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Zoom In", [K(0,scale:0.4,opacity:0),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Slide Left", [K(0,-1),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Slide Right", [K(0,1),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Slide Top", [K(0,0,-1),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Slide Bottom", [K(0,0,1),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Bounce In", [K(0,0,-1),K(.6,0,.07),K(.8,0,-.03),K(1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Eingang / Entrance"),
		new AnimationAsset(new("Draw / Reveal", [K(0,reveal:0),K(1,reveal:1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Zeichnen / Draw"),
		new AnimationAsset(new("Pulse", [K(0),K(.5,scale:1.1),K(1)], 1, MotionRepeat.Loop, false, EffectEasing.Smooth), "Betonung / Emphasis"),
		new AnimationAsset(new("Shake", [K(0),K(.1,.015),K(.2,-.015),K(.3,.015),K(.4)], 1, MotionRepeat.Loop, false, EffectEasing.Smooth), "Betonung / Emphasis"),
		new AnimationAsset(new("Wiggle", [K(0),K(.25,rotation:-6),K(.75,rotation:6),K(1)], 1, MotionRepeat.Loop, false, EffectEasing.Smooth), "Betonung / Emphasis"),
		new AnimationAsset(new("Bounce", [K(0),K(.5,y:-.08),K(1)], 1, MotionRepeat.Loop, false, EffectEasing.Smooth), "Betonung / Emphasis"),
		new AnimationAsset(new("Glow Pulse", [K(0),K(.5,brightness:1.6),K(1)], 1, MotionRepeat.Loop, false, EffectEasing.Smooth), "Betonung / Emphasis"),
		new AnimationAsset(new("Spin", [K(0),K(1,rotation:360)], 1, MotionRepeat.Loop, false, EffectEasing.Linear), "Betonung / Emphasis"),
		new AnimationAsset(new("Flash", [K(0),K(.1,brightness:3),K(.2)], 1, MotionRepeat.Loop, false, EffectEasing.Smooth), "Betonung / Emphasis"),
		new AnimationAsset(new("Fade Out", [K(0),K(1,opacity:0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Pop Out", [K(0),K(.2,scale:1.1),K(1,scale:.05,opacity:0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Zoom Out", [K(0),K(1,scale:2,opacity:0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Slide Out Left", [K(0),K(1,-1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Slide Out Right", [K(0),K(1,1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Drop", [K(0),K(1,y:1,rotation:25,opacity:0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Fly Away", [K(0),K(1,1,-1,.1,90,0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Crumple & Throw", [K(0),new(.2,0,0,.8,.6,-12,1,1,0,1), new(.45,0,0,.18,.25,25,1,1,0,1), K(1,1,-.7,.08,240,0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Shrink", [K(0),K(1,scale:0.001,opacity:0)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit"),
		new AnimationAsset(new("Pixel Dissolve", [K(0),K(1,dissolve:1)], 1, MotionRepeat.Once, false, EffectEasing.Smooth), "Ausgang / Exit")
	};
}
