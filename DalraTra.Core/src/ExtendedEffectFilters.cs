/*
 * Turns a clip's appearance effect into per-channel expressions for the geq builder in
 * EffectFilters. Each expression first stores intensity times the clip envelope in register 0 and
 * reads it back as the effect amount, so every effect scales with the envelope. Geometric effects
 * rewrite the sample coordinates x and y, blur effects average seventeen samples, and colour
 * effects rework the source value. Every result is clipped to 0..255 except alpha.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalraTra.Core;

static class ExtendedEffectFilters
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator inside the expression; up to eight
    /// decimals are kept and trailing zeros are dropped.
    /// </summary>
    static string N(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);

    internal static string For(TimelineClip clip, double unit, bool wide = false)
    {
        var effect = clip.Appearance.Effect;
        var amount = "ld(0)";
        // Seconds since the clip start; phase multiplies this by Frequency and 2π, so Frequency
        // counts cycles per second.
        var timeline = $"(T-{N(clip.Start)})";
        var phase = $"({timeline}*{N(effect.Frequency)}*6.28318530718)";
        var prefix = $"st(0,{N(effect.Intensity)}*({EffectFilters.Envelope(clip)}));";
        var x = "X";
        var y = "Y";
        // Pixel offset from the effect centre, whose CenterX and CenterY are fractions of the
        // frame size.
        var dx = $"(X-W*{N(effect.CenterX)})";
        var dy = $"(Y-H*{N(effect.CenterY)})";
        var angle = N(effect.Angle * Math.PI / 180);
        var cell = N(effect.PixelSize * unit);
        var radiusX = $"{dx}/W";
        var radiusY = $"{dy}/H";
        // Distance from the centre in frame-relative units, so Radius is compared against a
        // fraction of width and height rather than pixels.
        var distance = $"hypot({radiusX},{radiusY})";
        // Hash of the cell position, the Frequency tick and Seed; the fractional part taken below
        // gives a value in 0..1 that stays constant within a cell for one tick.
        var noiseArgument = $"abs((floor(X/{cell})*.754877+floor(Y/{cell})*.56984+floor({timeline}*{N(effect.Frequency)})*.4389+{effect.Seed}*.123)*13.37)";
        var noise = $"(({noiseArgument})-floor({noiseArgument}))";
        // Zoom-like kinds sample at the centre plus the offset divided by scale. With PunchZoom at
        // amount 1 the scale is 1.5, so a pixel 30 px right of centre shows the source 20 px right
        // of it, magnifying the image.
        var scale = effect.Kind switch
        {
            EffectKind.PunchZoom => $"1+{amount}*.5",
            EffectKind.Pulse => $"1+{amount}*.08*(.5+.5*sin({phase}))",
            EffectKind.Bulge => $"1+{amount}*.6*max(0,1-{distance}/{N(effect.Radius)})",
            EffectKind.Pinch => $"max(.1,1-{amount}*.6*max(0,1-{distance}/{N(effect.Radius)}))",
            EffectKind.LensDistortion => $"max(.1,1+{amount}*{distance}*{distance})",
            _ => "1",
        };
        if (scale != "1")
        {
            x = $"W*{N(effect.CenterX)}+{dx}/({scale})";
            y = $"H*{N(effect.CenterY)}+{dy}/({scale})";
        }
        // Every kind handled here has scale 1, so it replaces the plain X and Y rather than a
        // zoomed mapping.
        switch (effect.Kind)
        {
            case EffectKind.Shake:
                x = $"X-sin({phase})*{amount}*W*.02";
                y = $"Y-cos({phase}*1.37)*{amount}*H*.02";
                break;
            case EffectKind.Bounce:
                y = $"Y+abs(sin({phase}/2))*{amount}*H*.12";
                break;
            case EffectKind.Pan:
                x = $"X-{amount}*W*.3*cos({angle})";
                y = $"Y-{amount}*H*.3*sin({angle})";
                break;
            case EffectKind.Rotate:
                // Rotates the sample point about the centre by Angle degrees times amount.
                x = $"W*{N(effect.CenterX)}+cos({angle}*{amount})*{dx}+sin({angle}*{amount})*{dy}";
                y = $"H*{N(effect.CenterY)}-sin({angle}*{amount})*{dx}+cos({angle}*{amount})*{dy}";
                break;
            case EffectKind.Ripple:
                var wave = $"(1+sin({distance}*40-{phase})*{amount}*.035)";
                x = $"W*{N(effect.CenterX)}+{dx}*{wave}";
                y = $"H*{N(effect.CenterY)}+{dy}*{wave}";
                break;
            case EffectKind.Pixelate:
                // Snaps toward the centre of a cell, blended by the clamped amount; with cell 8
                // and amount 1, X=13 reads X=12.
                x = $"X+((floor(X/{cell})+.5)*{cell}-X)*clip({amount},0,1)";
                y = $"Y+((floor(Y/{cell})+.5)*{cell}-Y)*clip({amount},0,1)";
                break;
            case EffectKind.Glitch:
                // Shifts whole bands of cell height sideways by an amount that changes once per
                // Frequency tick.
                x = $"X+sin(floor(Y/{cell})*15.1+floor({timeline}*{N(effect.Frequency)})*3.1+{effect.Seed})*{amount}*W*.04";
                break;
            case EffectKind.Vhs:
                x = $"X+sin(Y/H*150+{timeline}*12)*{amount}*W*.003";
                break;
        }
        return EffectFilters.Geq(c =>
        {
            var name = c == "a" ? "alpha" : c;
            var source = name + "(X,Y)";
            var value = $"{name}({x},{y})";
            // Any remapped sample that falls outside the frame reads 0 instead of an edge pixel.
            if (x != "X" || y != "Y") value = $"if(between({x},0,W-1)*between({y},0,H-1),{value},0)";
            if (effect.Kind is EffectKind.DirectionalBlur or EffectKind.RadialBlur or EffectKind.MotionBlur)
            {
                var samples = new List<string>();
                // Seventeen samples: DirectionalBlur offsets steps 0..16 to one side, MotionBlur
                // spreads -8..8 both ways, and RadialBlur moves along the line to the centre by up
                // to ±8/160 of the offset times amount.
                for (var step = -8; step <= 8; step++)
                {
                    var stepX = effect.Kind == EffectKind.RadialBlur ? $"X+{dx}*{amount}*{N(step / 160.0)}" : $"X+cos({angle})*{amount}*{N((effect.Kind == EffectKind.DirectionalBlur ? step + 8 : step) * 2 * unit)}";
                    var stepY = effect.Kind == EffectKind.RadialBlur ? $"Y+{dy}*{amount}*{N(step / 160.0)}" : $"Y+sin({angle})*{amount}*{N((effect.Kind == EffectKind.DirectionalBlur ? step + 8 : step) * 2 * unit)}";
                    // Colour samples are weighted by their alpha, so transparent pixels add no
                    // colour.
                    samples.Add(
                        c == "a"
                            ? $"alpha({stepX},{stepY})"
                            : $"{name}({stepX},{stepY})*alpha({stepX},{stepY})/255"
                    );
                }

                value = $"({string.Join('+', samples)})/17";
                if (c != "a")
                {
                    var coverage = string.Join('+', Enumerable.Range(-8, 17).Select(i => effect.Kind == EffectKind.RadialBlur ? $"alpha(X+{dx}*{amount}*{N(i / 160.0)},Y+{dy}*{amount}*{N(i / 160.0)})" : $"alpha(X+cos({angle})*{amount}*{N((effect.Kind == EffectKind.DirectionalBlur ? i + 8 : i) * 2 * unit)},Y+sin({angle})*{amount}*{N((effect.Kind == EffectKind.DirectionalBlur ? i + 8 : i) * 2 * unit)})"));
                    // Dividing by the mean alpha, at least 1, undoes that weighting: a pixel whose
                    // samples are all opaque keeps its plain average, and fully transparent areas
                    // avoid division by zero.
                    value = $"({value})*255/max(1,({coverage})/17)";
                }
            }
            // Alpha gets only the displacement or blur, never the colour grading or clipping
            // below.
            if (c == "a") return prefix + value;
            // Colour kinds read the unmoved pixel, while Vhs builds on the displaced value and
            // adds 25% darkening on odd rows plus noise. As a worked case, Posterize with
            // PixelSize 4 keeps 3 steps, so 100 becomes 85 at amount 1.
            value = effect.Kind switch
            {
                EffectKind.Brightness => $"{source}+{amount}*255",
                EffectKind.Exposure => $"{source}*pow(2,{amount}*2)",
                EffectKind.Gamma => $"255*pow({source}/255,pow(2,-{amount}))",
                EffectKind.Tint => $"{source}+{(c == "g" ? 38.25 : -19.125).ToString(CultureInfo.InvariantCulture)}*{amount}",
                EffectKind.Invert => $"{source}+(255-2*{source})*clip({amount},0,1)",
                EffectKind.Scanlines => $"{source}*(1-clip({amount},0,1)*mod(floor(Y/{N(unit)}),2)*.5)",
                EffectKind.Noise => $"{source}+({noise}-.5)*{amount}*100",
                EffectKind.Vhs => $"({value})*(1-clip({amount},0,1)*mod(floor(Y/{N(unit)}),2)*.25)+({noise}-.5)*{amount}*15",
                EffectKind.Flicker => $"{source}*(1-clip({amount},0,1)*(.5+.5*sin({phase}))*0.7)",
                EffectKind.HueShift => $"{source}*cos({amount}*3.14159265359)+((r(X,Y)+g(X,Y)+b(X,Y))/3)*(1-cos({amount}*3.14159265359))+({(c == "r" ? "b(X,Y)-g(X,Y)" : c == "g" ? "r(X,Y)-b(X,Y)" : "g(X,Y)-r(X,Y)")})*.57735026919*sin({amount}*3.14159265359)",
                EffectKind.Duotone => source + "+(" + N(HexChannel(effect.Color, c)) + "+" + ExtendedEffectFilters.Luminance() + "/255*" + N(HexChannel(effect.Color2, c) - HexChannel(effect.Color, c)) + "-" + source + ")*clip(" + amount + ",0,1)",
                EffectKind.Posterize => $"{source}+(floor({source}/255*{N(Math.Max(2, Math.Round(effect.PixelSize)) - 1)}+.5)/{N(Math.Max(2, Math.Round(effect.PixelSize)) - 1)}*255-{source})*clip({amount},0,1)",
                EffectKind.RgbSplit => c == "g" ? source : $"{name}(X+{(c == "r" ? 1 : -1)}*{amount}*{N(16 * unit)},Y)",
                EffectKind.ChromaticAberration => c == "g" ? source : $"{name}(X+{dx}*{amount}*{(c == "r" ? ".025" : "-.025")},Y+{dy}*{amount}*{(c == "r" ? ".025" : "-.025")})",
                _ => value,
            };
            return prefix + "clip(" + value + ",0,255)";
        }, EffectFilters.Enabled(clip, "t"), wide);
    }

    /// <summary>
    /// Rec. 709 luma weights applied to the current pixel.
    /// </summary>
    internal static string Luminance() => "(r(X,Y)*.2126+g(X,Y)*.7152+b(X,Y)*.0722)";

    internal static double HexChannel(string hex, string c)
    {
        hex = hex.TrimStart('#');
        // Eight digits drop the first pair, so "#FF336699" becomes "336699"; any c other than r or
        // g reads the blue pair, here 0x99 = 153. Fewer than six digits make Substring throw.
        if (hex.Length == 8) hex = hex[2..];
        return int.Parse(hex.Substring(c == "r" ? 0 : c == "g" ? 2 : 4, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
