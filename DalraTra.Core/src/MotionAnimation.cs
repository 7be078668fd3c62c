/*
 * Holds a keyframed motion and evaluates it. Validate enforces the rules the other members rely
 * on: at least two frames, strictly rising times, and a first frame at zero. At maps elapsed time
 * through AnimationClock to an interpolated frame. TrimIdle and Resize return edited copies.
 */
namespace DalraTra.Core;

public sealed record MotionAnimation(string Name, MotionKeyframe[] Frames, double Speed = 1, MotionRepeat Repeat = MotionRepeat.Once, bool Reverse = false, EffectEasing Easing = EffectEasing.Smooth)
{
	/// <summary>
	/// Valid frames start at zero, so the last frame's time is the whole length; an empty array
	/// gives 0.
	/// </summary>
	public double Duration => Frames.Length != 0 ? Frames[^1].Time : 0;

	public static void Validate(MotionAnimation? motion)
	{
		if (motion == null) return;
		static bool In(double v, double min, double max) => double.IsFinite(v) && v >= min && v <= max;
		if (string.IsNullOrWhiteSpace(motion.Name) || motion.Name.Length > 160 || motion.Frames == null || motion.Frames.Length < 2 || motion.Frames.Length > 2000 || !In(motion.Speed, 0.1, 8) ||
			!Enum.IsDefined(motion.Repeat) || !Enum.IsDefined(motion.Easing)) throw new InvalidDataException("Ungültige Animation / Invalid animation.");
		// Starting below zero lets a first frame at time 0 pass the strictly-rising check, while
		// equal times are rejected.
		double previous = -1;
		foreach (var f in motion.Frames) {
			if (f == null || !In(f.Time, 0, 604800) || f.Time <= previous || !In(f.X, -4, 4) || !In(f.Y, -4, 4) || !In(f.ScaleX, 0.001, 20) || !In(f.ScaleY, 0.001, 20) || !In(f.Rotation, -3600, 3600) || !In(f.Opacity, 0, 1) || !In(f.Reveal, 0, 1) || !In(f.Dissolve, 0, 1) || !In(f.Brightness, 0, 4)) throw new InvalidDataException("Animationspunkte müssen gültige, aufsteigende Zeiten und Werte haben / Invalid animation keyframes.");
			previous = f.Time;
		}
		if (motion.Frames[0].Time != 0) throw new InvalidDataException("Animation must begin at time zero.");
	}

	public double AtTime(double elapsed) => AnimationClock.At(elapsed, Duration, Speed, Repeat, Reverse);

	public MotionKeyframe At(double elapsed)
	{
		double time = AtTime(elapsed);
		// Index 0 means the clock time is at or before the first frame, and -1 means it is past
		// the last frame; both cases return an existing frame unchanged.
		int next = Array.FindIndex(Frames, f => f.Time >= time);
		if (next <= 0) return next == 0 ? Frames[0] : Frames[^1];
		var a = Frames[next - 1]; var b = Frames[next];
		// Eased progress between the two surrounding frames drives a linear blend of every field;
		// frames at 1 and 3 with time 1.5 give raw progress 0.25 before easing.
		double p = EffectEnvelope.Ease((time - a.Time) / (b.Time - a.Time), Easing);
		double L(double x, double y) => x + (y - x) * p;
		return new MotionKeyframe(time, L(a.X, b.X), L(a.Y, b.Y), L(a.ScaleX, b.ScaleX), L(a.ScaleY, b.ScaleY), L(a.Rotation, b.Rotation), L(a.Opacity, b.Opacity), L(a.Reveal, b.Reveal), L(a.Dissolve, b.Dissolve), L(a.Brightness, b.Brightness));
	}

	public MotionAnimation TrimIdle()
	{
		static bool Same(MotionKeyframe a, MotionKeyframe d) => a with { Time = 0 } == d with { Time = 0 };
		// Drops leading and trailing frames that equal their neighbour apart from time, keeping at
		// least two, then shifts times so the first kept frame is at 0. For example, frames at 0,
		// 0.5 and 2, where the first two are equal, become frames at 0 and 1.5.
		int start = 0, end = Frames.Length - 1;
		while (start < end - 1 && Same(Frames[start], Frames[start + 1])) start++;
		while (end > start + 1 && Same(Frames[end], Frames[end - 1])) end--;
		double origin = Frames[start].Time;
		return this with { Frames = Frames[start..(end + 1)].Select(f => f with { Time = f.Time - origin }).ToArray() };
	}

	public MotionAnimation Resize(double duration)
	{
		if (!double.IsFinite(duration) || duration is < 0.01 or > 604800) throw new InvalidDataException("Invalid animation duration.");
		// Scales each time by duration/Duration, so a 2-second motion resized to 1 moves a frame
		// at 1.5 to 0.75.
		return this with { Frames = Frames.Select(f => f with { Time = f.Time / Duration * duration }).ToArray() };
	}
}
