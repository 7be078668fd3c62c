using System.Globalization;

namespace DalraTra.Core;

internal static class MotionFilters
{
    /// <summary>
    /// Formats with the invariant culture so a decimal comma never reaches the filter text, and
    /// drops trailing zeros: 0.5 gives "0.5" and 2.0 gives "2".
    /// </summary>
    private static string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);

    // The single key-framed FFmpeg formula for a clip's motion, or "" when the
    // clip has no effective animation (the export then keeps its plain format).
    internal static string For(
        TimelineClip clip,
        VideoFrameSize? canvas = null,
        bool wide = false)
    {
        var motion = clip.Appearance.Effect.Motion;
        // Clip time is built from the filter's T: the clip start is taken off and the source
        // offset added, so a clip at 10 s with offset 2 evaluates its keyframes at T-10+2.
        var time = MotionExpressions.Time(
            motion, $"T-{N(clip.Start)}+{N(clip.SourceOffset)}");
        string Value(Func<MotionKeyframe, double> field) =>
            MotionExpressions.Value(motion, time, field);
        bool Constant(Func<MotionKeyframe, double> field, double value) =>
            motion.Frames.All(f => field(f) == value);

        // Without any geometric change or dissolve, no pixel needs to be
        // resampled from another position.
        if (Constant(f => f.X, 0) && Constant(f => f.Y, 0)
            && Constant(f => f.ScaleX, 1) && Constant(f => f.ScaleY, 1)
            && Constant(f => f.Rotation, 0) && Constant(f => f.Dissolve, 0))
        {
            // What is left is a reveal, an opacity fade and/or a brightness change.
            var reveal = !Constant(f => f.Reveal, 1);
            var opacity = !Constant(f => f.Opacity, 1);
            var brightness = !Constant(f => f.Brightness, 1);
            if (!reveal && !opacity && !brightness) return "";

            // A pure reveal outside the wide graph is a transparent drawbox
            // whose left edge is moved every frame by sendcmd.
            if (!wide && reveal && !opacity && !brightness && canvas is not null)
            {
                var id = "drawbox@reveal" + clip.Id.ToString("N");
                // The box width is one pixel more than the revealed part of the canvas. Commas are
                // escaped because the expression sits inside a sendcmd command.
                var width = $"(floor({canvas.Width}*({Value(f => f.Reveal)}))+1)".Replace(",", "\\\\,");
                return $",format=rgba,sendcmd=commands='0 [expr] {id} x {width};'," +
                       $"{id}=x=iw:y=0:w=iw:h=ih:t=fill:c=black@0:replace=1:enable='{EffectFilters.Enabled(clip, "t")}'";
            }
            // The reveal edge and the fade factor are stored once at the start
            // of each row and reused for the rest of it.
            string Channel(string c)
            {
                var fade = c == "a" ? opacity : brightness;
                var reveals = reveal ? $"st(0,W*({Value(f => f.Reveal)}));" : "";
                var scales = fade ? $"st(1,{(c == "a" ? Value(f => f.Opacity) : Value(f => f.Brightness))});" : "";
                var colour = $"{(c == "a" ? "alpha" : c)}(X,Y){(fade ? "*ld(1)" : "")}";
                // The stores run only for X equal to 0, and the if yields 0 there, so the added
                // term changes no pixel value.
                return (reveals.Length + scales.Length > 0 ? $"if(eq(X,0),{reveals}{scales}0,0);" : "") +
                       (reveal ? $"if(lte(X,ld(0)),{colour},0)" : colour);
            }

            return EffectFilters.Geq(Channel, EffectFilters.Enabled(clip, "t"), wide);
        }

        // ld 0/1 hold the pan, ld 2/3 the scale and ld 4 the rotation in
        // radians. ld 5/6 then receive the source position of each output pixel.
        var prefix =
            $"st(0,{Value(f => f.X)});st(1,{Value(f => f.Y)});" +
            $"st(2,{Value(f => f.ScaleX)});st(3,{Value(f => f.ScaleY)});" +
            $"st(4,({Value(f => f.Rotation)})*0.01745329252);";
        var dx = "(X-W/2-W*ld(0))";
        var dy = "(Y-H/2-H*ld(1))";
        // This maps the output pixel back to the source: it takes off the centre and pan, rotates
        // by the stored angle and divides by the scale. A scale of 0 is not guarded here.
        var ix = $"(cos(ld(4))*{dx}+sin(ld(4))*{dy})/ld(2)+W/2";
        var iy = $"(-sin(ld(4))*{dx}+cos(ld(4))*{dy})/ld(3)+H/2";
        prefix += $"st(5,{ix});st(6,{iy});";
        // Blocky hash noise over 8x8 source cells for the dissolve.
        var noise = "abs((floor(ld(5)/8)*.754877+floor(ld(6)/8)*.56984+.123)*13.37)";
        // Pixels that map outside the source frame, or right of the reveal edge, or into a
        // dissolved cell, are set to 0 in every channel.
        var visible =
            $"between(ld(5),0,W-1)*between(ld(6),0,H-1)" +
            $"*lte(ld(5),W*({Value(f => f.Reveal)}))" +
            $"*gte(({noise})-floor({noise}),{Value(f => f.Dissolve)})";

        return EffectFilters.Geq(c => prefix + $"if({visible}," +
            (c == "a" ? "alpha" : c) + $"(ld(5),ld(6))*(" +
            (c == "a" ? Value(f => f.Opacity) : Value(f => f.Brightness)) + "),0)",
            EffectFilters.Enabled(clip, "t"), wide);
    }
}
