/*
 * Turns a motion's timing and keyframe values into text expressions built from max, mod, min,
 * clip, if and lt. These expressions mirror the numeric evaluation in MotionAnimation.
 * AnimationClock holds both the numeric clock behind MotionAnimation.AtTime and its textual twin,
 * so the two formulas must change together. KeyframeExpression turns a frame array into nested
 * conditionals ending in eased interpolation.
 */
using System.Globalization;

namespace DalraTra.Core;

public static class MotionExpressions
{
	/// <summary>
	/// Invariant culture keeps the decimal point a dot in any locale, and at most eight decimals
	/// are written.
	/// </summary>
	static string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
	public static string Time(MotionAnimation motion, string elapsed) => AnimationClock.Expression(elapsed, motion.Duration, motion.Speed, motion.Repeat, motion.Reverse);
	public static string Value(MotionAnimation motion, string time, Func<MotionKeyframe, double> get) => KeyframeExpression.Value(motion.Frames, time, f => f.Time, get, motion.Easing);
}

internal static class AnimationClock
{
	static string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
	internal static double At(double elapsed, double duration, double speed, MotionRepeat repeat, bool reverse)
	{
		double t = Math.Max(0, elapsed * speed);
		t = repeat switch
		{
			MotionRepeat.Loop => t % duration,
			MotionRepeat.PingPong => duration - Math.Abs(t % (duration * 2) - duration),
			_ => Math.Min(t, duration)
		};
		return reverse ? duration - t : t;
	}
	internal static string Expression(string elapsed, double length, double speed, MotionRepeat repeat, bool reverse)
	{
		string t = $"max(0,({elapsed})*{N(speed)})";
		string d = N(length);
		string normal = repeat switch
		{
			MotionRepeat.Loop => $"mod({t},{d})",
			MotionRepeat.PingPong => $"{d}-abs(mod({t},2*{d})-{d})",
			_ => $"min({t},{d})"
		};
		return reverse ? $"{d}-({normal})" : normal;
	}
}

internal static class KeyframeExpression
{
	static string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
	internal static string Value<T>(T[] frames, string time, Func<T, double> at, Func<T, double> get, EffectEasing easing)
	{
		string Build(int lo, int hi)
		{
			static string Ease(string s, EffectEasing easing) => easing switch { EffectEasing.EaseIn => $"pow({s},2)", EffectEasing.EaseOut => $"1-pow(1-({s}),2)", EffectEasing.Smooth => $"pow({s},2)*(3-2*({s}))", _ => s };
			double from = get(frames[lo]), to = get(frames[hi]);
			// A run of equal values collapses to a constant, with no time test.
			if (Enumerable.Range(lo, hi - lo + 1).All(i => get(frames[i]) == from)) return N(from);
			if (hi - lo > 1)
			{
				// Splitting at the middle frame's time gives a binary tree of if/lt tests, and
				// both halves share that frame. Five frames split as (0,2) and (2,4), then down to
				// single segments.
				int mid = (lo + hi) / 2;
				return $"if(lt(({time}),{N(at(frames[mid]))}),{Build(lo, mid)},{Build(mid, hi)})";
			}
			double a = at(frames[lo]), b = at(frames[hi]);
			// Progress is clipped to 0..1, so the segment holds its end values outside its time
			// range.
			string p = $"clip((({time})-{N(a)})/{N(b - a)},0,1)";
			p = Ease(p, easing);
			return $"{N(from)}+{N(to - from)}*({p})";
		}
		return Build(0, frames.Length - 1);
	}
}
