/*
 * EffectEnvelope splits a cue's effect duration into fade-in, hold and fade-out phases, and
 * computes the effect's weight and zoom scale at a given time. EffectFilters builds FFmpeg
 * filter-graph text that reproduces the same curves per frame from the timestamp T. Both classes
 * share Timing, so the preview values and the exported frames follow the same envelope. Base
 * builds the static transform, crop, brightness and opacity filters, and For dispatches on the
 * effect kind. The generated geq expressions use registers through st/ld: register 0 holds the
 * envelope weight, register 1 holds intensity times weight, and registers 2 to 6 are per-kind
 * scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTra.Core;

public static class EffectEnvelope
{
    /// <summary>
    /// The start is inclusive and the end exclusive, but KeepActive leaves the effect on for any
    /// time after the start.
    /// </summary>
    public static bool Active(TimelineClip cue,double time)=>time>=cue.Start&&(time<cue.End||cue.Appearance?.Effect?.KeepActive==true);
    public static EffectSettings Fit(EffectSettings effect,double duration)
    {
        (var fade,var hold,var tail)=Timing(effect,duration);
        return effect with { FadeIn=fade,Hold=hold,FadeOut=tail };
    }
    /// <summary>
    /// Fades are scaled down proportionally when they don't fit. For example, FadeIn 1 and FadeOut
    /// 1 over a duration of 1 give scale 0.5 and the result (0.5, 0, 0.5). With zero requested
    /// fades, the whole duration is hold. KeepActive has no fade-out, and its fade-in is capped at
    /// the duration.
    /// </summary>
    public static (double In,double Hold,double Out) Timing(EffectSettings effect,double duration)
    {
        if(effect.Kind==EffectKind.MetadataSwap)return(0,duration,0);
        if(effect.KeepActive){var fade=Math.Min(duration,effect.FadeIn);return(fade,Math.Max(0,duration-fade),0);}
        var requested=effect.FadeIn+effect.FadeOut;var scale=requested>0?Math.Min(1,duration/requested):1;
        var fadeIn=effect.FadeIn*scale;var fadeOut=effect.FadeOut*scale;
        return(fadeIn,Math.Max(0,duration-fadeIn-fadeOut),fadeOut);
    }
    /// <summary>
    /// Progress is clamped to 0..1. EaseIn is quadratic, EaseOut is its mirror and Smooth is
    /// smoothstep, while any other value is linear. At p=0.5 these give 0.25, 0.75 and 0.5.
    /// </summary>
    public static double Ease(double value,EffectEasing easing)
    {
        var p=Math.Clamp(value,0,1);
        return easing==EffectEasing.EaseIn?p*p:easing==EffectEasing.EaseOut?1-(1-p)*(1-p):easing==EffectEasing.Smooth?p*p*(3-2*p):p;
    }
    /// <summary>
    /// The weight rises 0→1 over the fade, stays at 1 through the hold and falls to 0 over the
    /// tail. It is 0 before the start, and also from the duration onward unless KeepActive is set.
    /// For example, with duration 4, a tail of 1 and linear easing, elapsed 3.5 gives 1-0.5=0.5.
    /// </summary>
    public static double Weight(EffectSettings effect,double elapsed,double duration)
    {
        if(elapsed<0||!effect.KeepActive&&elapsed>=duration)return 0;
        (var fade,_,var tail)=Timing(effect,duration);
        if(fade>0&&elapsed<fade)return Ease(elapsed/fade,effect.Easing);
        if(tail>0&&elapsed>duration-tail)return 1-Ease((elapsed-(duration-tail))/tail,effect.Easing);
        return 1;
    }
    /// <summary>
    /// The scale moves from StartScale to EndScale during the fade, holds at EndScale, then returns
    /// to 1 over the tail. Outside the active span the scale is 1.
    /// </summary>
    public static double ZoomScale(EffectSettings effect,double elapsed,double duration)
    {
        if(elapsed<0||!effect.KeepActive&&elapsed>=duration)return 1;
        (var fade,_,var tail)=Timing(effect,duration);
        if(fade>0&&elapsed<fade)return effect.StartScale+(effect.EndScale-effect.StartScale)*Ease(elapsed/fade,effect.Easing);
        if(tail>0&&elapsed>duration-tail)return effect.EndScale+(1-effect.EndScale)*Ease((elapsed-(duration-tail))/tail,effect.Easing);
        return effect.EndScale;
    }
}

public static class EffectFilters
{
    /// <summary>
    /// Both comparisons add 1e-7 to the time, so a timestamp up to 1e-7 before a boundary already
    /// counts as having reached it.
    /// </summary>
    internal static string Enabled(TimelineClip cue,string time="t")=>
        $"gte({time}+0.0000001,{N(cue.Start)})"+(cue.Appearance?.Effect?.KeepActive==true?"":$"*lt({time}+0.0000001,{N(cue.End)})");
    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator in filter text, with at most
    /// eight decimals: 1/3 becomes "0.33333333".
    /// </summary>
    static string N(double number)=>number.ToString("0.########",System.Globalization.CultureInfo.InvariantCulture);
    static string Ease(string p,EffectEasing easing)=>easing==EffectEasing.EaseIn?$"pow({p},2)":easing==EffectEasing.EaseOut?$"1-pow(1-({p}),2)":easing==EffectEasing.Smooth?$"pow({p},2)*(3-2*({p}))":p;
    /// <summary>
    /// Mirrors EffectEnvelope.Weight in terms of T. The tail test is built first and the fade test
    /// wraps it, so the fade branch wins while local time is below the fade length. When there are
    /// no ramps, the result is the constant "1".
    /// </summary>
    public static string Envelope(TimelineClip clip)
    {
        var effect=clip.Appearance.Effect;(var fade,_,var tail)=EffectEnvelope.Timing(effect,clip.Duration);
        if(fade+tail<=0)return "1";var local="(T-"+N(clip.Start)+")";var value="1";
        if(tail>0)value=$"if(gt({local},{N(clip.Duration-tail)}),1-({Ease($"clip(({local}-{N(clip.Duration-tail)})/{N(tail)},0,1)",effect.Easing)}),1)";
        if(fade>0)value=$"if(lt({local},{N(fade)}),{Ease($"clip({local}/{N(fade)},0,1)",effect.Easing)},{value})";
        return value;
    }
    /// <summary>
    /// Uses the same nesting as Envelope, then gates the result with Enabled on T so that frames
    /// outside the cue get scale 1.
    /// </summary>
    public static string ZoomScale(TimelineClip clip)
    {
        var effect=clip.Appearance.Effect;(var fade,_,var tail)=EffectEnvelope.Timing(effect,clip.Duration);
        var local="(T-"+N(clip.Start)+")";var value=N(effect.EndScale);
        if(tail>0)value=$"if(gt({local},{N(clip.Duration-tail)}),{N(effect.EndScale)}+({N(1-effect.EndScale)})*({Ease($"clip(({local}-{N(clip.Duration-tail)})/{N(tail)},0,1)",effect.Easing)}),{value})";
        if(fade>0)value=$"if(lt({local},{N(fade)}),{N(effect.StartScale)}+({N(effect.EndScale-effect.StartScale)})*({Ease($"clip({local}/{N(fade)},0,1)",effect.Easing)}),{value})";
        return $"if({Enabled(clip,"T")},{value},1)";
    }
    /// <summary>
    /// The output starts with a comma so it can be appended to an existing chain. It converts to
    /// planar RGBA (16-bit when wide, with each expression rewritten by ExportColor.WideExpression)
    /// and emits one geq expression per channel, with an optional enable gate.
    /// </summary>
    internal static string Geq(Func<string,string> expression,string enabled=null,bool wide=false)=>
        ",format="+(wide?"gbrap16le":"gbrap")+",geq="+string.Join(":",new[]{"r","g","b","a"}.Select(c=>c+"='"+(wide?ExportColor.WideExpression(expression(c)):expression(c))+"'"))+(enabled==null?"":":enable='"+enabled+"'");
    /// <summary>
    /// geq names its alpha sampling function "alpha", while the option key is "a".
    /// </summary>
    static string Channel(string channel)=>channel=="a"?"alpha":channel;
    /// <summary>
    /// Returns an empty string for null or default appearances. For each output pixel it computes
    /// the source position: the offset from the shifted centre is rotated by minus the rotation and
    /// divided by the scale. Pixels landing outside the crop rectangle become 0 in every channel,
    /// including alpha. Brightness and opacity are then applied by lutrgb as multipliers.
    /// </summary>
    public static string Base(CueAppearance a,double unit=1,bool wide=false)
    {
        if(a==null||a==AppearanceRules.Default)return "";AppearanceRules.Validate(a);
        var transforms=a.X!=0||a.Y!=0||a.ScaleX!=1||a.ScaleY!=1||a.Rotation!=0||a.CropLeft!=0||a.CropTop!=0||a.CropRight!=0||a.CropBottom!=0;
        var result="";
        if(transforms)
        {
            var r=a.Rotation*Math.PI/180;var dx="(X-W/2-"+N(a.X*unit)+")";var dy="(Y-H/2-"+N(a.Y*unit)+")";
            var x=$"({N(Math.Cos(r))}*{dx}+{N(Math.Sin(r))}*{dy})/{N(a.ScaleX)}+W/2";
            var y=$"(-{N(Math.Sin(r))}*{dx}+{N(Math.Cos(r))}*{dy})/{N(a.ScaleY)}+H/2";
            result=Geq(c=>$"st(0,{x});st(1,{y});if(between(ld(0),W*{N(a.CropLeft)},W*{N(1-a.CropRight)}-1)*between(ld(1),H*{N(a.CropTop)},H*{N(1-a.CropBottom)}-1),{Channel(c)}(ld(0),ld(1)),0)",null,wide);
        }
        if(a.Brightness!=1||a.Opacity!=1)result+=$",format={(wide?"rgba64le":"rgba")},lutrgb=r='val*{N(a.Brightness)}':g='val*{N(a.Brightness)}':b='val*{N(a.Brightness)}':a='val*{N(a.Opacity)}'";
        return result;
    }
    public static string For(TimelineClip clip,double unit=1,VideoFrameSize canvas=null,bool wide=false)
    {
        var effect=clip.Appearance?.Effect??throw new InvalidOperationException("Effektparameter fehlen.");
        var settings=effect;
        AppearanceRules.Validate(clip.Appearance);
        if(settings.Kind==EffectKind.MetadataSwap)return "";
        if(settings.Kind==EffectKind.Blur)return GaussianBlur(clip,settings,unit,wide);
        if(settings.Kind==EffectKind.Animation)return MotionFilters.For(clip,canvas,wide);
        // Relies on the enum ordering: every kind from Brightness upward goes to
        // ExtendedEffectFilters.
        if(settings.Kind>=EffectKind.Brightness)return ExtendedEffectFilters.For(clip,unit,wide);
        var local="(T-"+N(clip.Start)+")";var w=Envelope(clip);
        // value is the unclamped intensity times weight, and amount is that value clamped to 0..1
        // for mix factors.
        var prefix=$"st(0,{w});st(1,{N(settings.Intensity)}*ld(0));";var value="ld(1)";var amount="clip(ld(1),0,1)";
        // The radius and softness floors keep the vignette division away from zero.
        var x="X";var y="Y";var alpha="1";var radius=Math.Max(.01,settings.Radius);var softness=Math.Max(.01,settings.Softness);
        // Dividing the offset from the centre by the current scale makes scale 2 sample half as
        // far out, which magnifies the image. The scale is floored at 0.01.
        if(settings.Kind==EffectKind.ZoomIn||settings.Kind==EffectKind.ZoomOut){prefix+="st(2,"+ZoomScale(clip)+");";x=$"W*{N(settings.CenterX)}+(X-W*{N(settings.CenterX)})/max(0.01,ld(2))";y=$"H*{N(settings.CenterY)}+(Y-H*{N(settings.CenterY)})/max(0.01,ld(2))";}
        // Offsets are measured in frame heights, with x corrected by the aspect ratio, so the
        // swirl is round. The angle is value times (1 - 2·distance) and is zero beyond half a
        // height; the offset is rotated by that angle.
        if(settings.Kind==EffectKind.Twirl){var dx="(X/W-"+N(settings.CenterX)+")*W/H";var dy="Y/H-"+N(settings.CenterY);prefix+=$"st(2,({dx}));st(3,({dy}));st(4,{value}*max(0,1-hypot(ld(2),ld(3))*2));";x="W*"+N(settings.CenterX)+"+(cos(ld(4))*ld(2)-sin(ld(4))*ld(3))*H";y="H*"+N(settings.CenterY)+"+(sin(ld(4))*ld(2)+cos(ld(4))*ld(3))*H";}
        // Each row shifts horizontally by a sine of its vertical position and local time, scaled
        // by value·0.04·W.
        if(settings.Kind==EffectKind.Distortion)x=$"X+sin(Y/H*25.132741+{local}*3)*{value}*0.04*W";
        // Coordinates move toward their block centre by amount. Each block gets a pseudo-random
        // fraction from a sine hash, and the block stays visible only while that fraction is at
        // least amount, so more blocks vanish as the weight grows.
        if(settings.Kind==EffectKind.PixelDissolve)
        {
            x=$"X+((floor(X/{N(settings.PixelSize*unit)})+0.5)*{N(settings.PixelSize*unit)}-X)*{amount}";y=$"Y+((floor(Y/{N(settings.PixelSize*unit)})+0.5)*{N(settings.PixelSize*unit)}-Y)*{amount}";
            var hash=$"sin(floor(X/{N(settings.PixelSize*unit)})*12.9898+floor(Y/{N(settings.PixelSize*unit)})*78.233+{settings.Seed})*43758.5453";prefix+="st(5,"+hash+");";alpha="gte(ld(5)-floor(ld(5))," +amount+")";
        }
        // Flips are all-or-nothing and switch once value exceeds 0.5.
        if(settings.Kind==EffectKind.FlipHorizontal)x="if(gt("+value+",0.5),W-1-X,X)";
        if(settings.Kind==EffectKind.FlipVertical)y="if(gt("+value+",0.5),H-1-Y,Y)";
        if(settings.Kind==EffectKind.Strobe)
        {
            // Register 2 counts cycles and register 3 holds the fraction within the current cycle.
            // The pulse ramps up over DutyCycle·Softness/2, then ramps down before DutyCycle. For
            // example, DutyCycle 0.5, Softness 0.4 and fraction 0.05 give min(0.5, 4.5)=0.5. A
            // positive Pulses count stops the effect after that many cycles.
            var phase=local+"*"+N(settings.Frequency);prefix+=$"st(2,{phase});st(3,ld(2)-floor(ld(2)));st(1,ld(1)*clip(min(ld(3)/{N(settings.DutyCycle*settings.Softness/2)},({N(settings.DutyCycle)}-ld(3))/{N(settings.DutyCycle*settings.Softness/2)}),0,1)"+(settings.Pulses>0?$"*lt(ld(2),{settings.Pulses})":"")+");";
        }
        // Alpha moves from 1 toward Intensity as the weight rises.
        if(settings.Kind==EffectKind.Opacity)alpha="clip(1+"+N(settings.Intensity-1)+"*ld(0),0,1)";
        if(settings.Kind==EffectKind.FadeIn)alpha="ld(0)";
        // Slides start offset by one full frame and settle at zero offset when the weight reaches
        // 1.
        if(settings.Kind==EffectKind.SlideLeft)x="X+W*(1-ld(0))";if(settings.Kind==EffectKind.SlideRight)x="X-W*(1-ld(0))";if(settings.Kind==EffectKind.SlideTop)y="Y+H*(1-ld(0))";if(settings.Kind==EffectKind.SlideBottom)y="Y-H*(1-ld(0))";
        // Uses the Rec. 709 luma coefficients.
        var gray="(r(X,Y)*0.2126+g(X,Y)*0.7152+b(X,Y)*0.0722)";
        return Geq(c=>
        {
            var plane=Channel(c);var center=plane+"(X,Y)";var tap=$"{plane}({x},{y})";
            // Moved samples that fall outside the frame read as 0.
            if(x!="X"||y!="Y")tap=$"if(between({x},0,W-1)*between({y},0,H-1),{tap},0)";
            // Alpha receives only the geometric sample times the alpha factor; the colour kinds
            // below touch only r, g and b.
            if(c=="a")return prefix+$"({tap})*({alpha})";
            switch(settings.Kind)
            {
                case EffectKind.FlashWhite:tap=$"{center}+(255-{center})*{amount}";break;
                case EffectKind.DipBlack:tap=center+"*(1-"+amount+")";break;
                case EffectKind.Strobe:
                    // Alternate switches between white and black on each whole cycle; otherwise
                    // the flash is black or white.
                    var phase=settings.Alternate?"1-mod(floor(ld(2)),2)":settings.Black?"0":"1";
                    tap=$"{center}+(255*({phase})-{center})*{amount}";break;
                case EffectKind.Vignette:
                    var distance=$"hypot((X/W-{N(settings.CenterX)})*2,(Y/H-{N(settings.CenterY)})*2)";
                    var local=$"clip(({distance}-{N(radius)})/{N(softness)},0,1)";
                    // An 8-digit colour takes its first byte as opacity. A channel is parsed only
                    // from 6 remaining digits, so any other length leaves the tint black.
                    // Smoothstep fades the tint in between the radius and radius plus softness,
                    // with distance doubled so that 1 reaches the frame edge.
                    var hex=settings.Color.TrimStart('#');double opacity=1;
                    if(hex.Length==8){opacity=int.Parse(hex[..2],System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture)/255.0;hex=hex[2..];}
                    int rgb=0;
                    if(hex.Length==6)_=int.TryParse(hex.Substring(c=="r"?0:c=="g"?2:4,2),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out rgb);
                    tap=$"st(6,{local});{center}+({rgb}-{center})*clip({value}*{N(opacity)}*ld(6)*ld(6)*(3-2*ld(6)),0,1)";break;
                // Contrast scales around mid-grey, and value 0 leaves pixels unchanged.
                case EffectKind.Contrast:tap=$"({center}-127.5)*(1+{value})+127.5";break;
                case EffectKind.Saturation:tap=$"{gray}+({center}-{gray})*(1+{value})";break;
                case EffectKind.Grayscale:tap=$"{center}+({gray}-{center})*{amount}";break;
                case EffectKind.Sepia:
                    var sepia=c=="r"?$"r(X,Y)*0.393+g(X,Y)*0.769+b(X,Y)*0.189":c=="g"?$"r(X,Y)*0.349+g(X,Y)*0.686+b(X,Y)*0.168":$"r(X,Y)*0.272+g(X,Y)*0.534+b(X,Y)*0.131";
                    tap=$"{center}+(({sepia})-{center})*{amount}";break;
                case EffectKind.Temperature:
                    // Adds to red and subtracts from blue by the same amount, leaving green
                    // unchanged.
                    var warm=c=="r"?1:c=="b"?-1:0;tap=$"{center}+{warm}*{value}*38.25";break;
                case EffectKind.Sharpen:
                    var blurred=$"({plane}(X-1,Y)+{plane}(X+1,Y)+{plane}(X,Y-1)+{plane}(X,Y+1))";
                    // Subtracts value times the four-neighbour sum from the centre scaled by
                    // 1+4·value, so value 0 is the identity.
                    tap=$"{center}*(1+4*{value})-{value}*{blurred}";break;
            }
            return prefix+"clip("+tap+",0,255)";
        },Enabled(clip),wide);
    }
    /// <summary>
    /// Intensity is clamped to 0..100 and zero yields no filter. The sigma is radius·unit/3 times
    /// the envelope weight and is sent by sendcmd at sorted key times: the phase boundaries plus
    /// min(ceil(length·60), ceil(radius·4))-1 interior points per ramp. For example, a 0.5 s fade
    /// with radius 10 adds 29 points. Naming the blur instance after the clip id gives each clip
    /// its own command target. The blur runs on premultiplied alpha.
    /// </summary>
    static string GaussianBlur(TimelineClip clip,EffectSettings settings,double unit,bool wide=false)
    {
        var radius=Math.Clamp(settings.Intensity,0,100);if(radius==0)return "";
        var target="gblur@blur"+clip.Id.ToString("N");
        var (fade,_,tail)=EffectEnvelope.Timing(settings,clip.Duration);
        var times=new SortedSet<double>{0,fade,clip.Duration-tail,clip.Duration};
        void add(double start,double length){for(int i=(int)Math.Min(Math.Ceiling(length*60),Math.Ceiling(radius*4)),n=1;n<i;n++)times.Add(start+length*n/i);}add(0,fade);add(clip.Duration-tail,tail);
        string C(double t)=>$"{N(clip.Start+t)} {target} sigma {N(radius*unit/3*EffectEnvelope.Weight(settings,t,clip.Duration))}";
        var current=Enabled(clip);
        var whole=$",format={(wide?"gbrap16le":"gbrap")},premultiply=inplace=1:enable='{current}',sendcmd=commands='{string.Join(';',times.Select(C))}',{target}=sigma=0:steps=3:enable='{current}',unpremultiply=inplace=1:enable='{current}'";
        // With a region, the frame is split into three copies: the original, a blurred copy and a
        // mask that is full-value inside the fractional rectangle and 0 outside. maskedmerge on
        // all four planes then takes blurred pixels inside the rectangle and original pixels
        // elsewhere.
        var region=settings.Region;if(region==null)return whole;
        var id="region"+clip.Id.ToString("N");var format=wide?"gbrap16le":"gbrap";var max=wide?65535:255;
        var mask=$"gte(X,W*{N(region.X)})*lt(X,W*{N(region.X+region.Width)})*gte(Y,H*{N(region.Y)})*lt(Y,H*{N(region.Y+region.Height)})*{max}";
        return $",format={format},split=3[{id}original][{id}source][{id}mask];[{id}source]null{whole}[{id}blurred];"+
            $"[{id}mask]geq=r='{mask}':g='{mask}':b='{mask}':a='{mask}'[{id}area];"+
            $"[{id}original][{id}blurred][{id}area]maskedmerge=planes=15";
    }
}
