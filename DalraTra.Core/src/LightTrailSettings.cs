/*
 * Describes a light trail as a cubic Bézier path in 0–1 coordinates, with tail, glow and end-scale
 * limits; Opacity fades points behind an eased head that moves along that path.
 */
using System.IO;

namespace DalraTra.Core;

public sealed record LightTrailSettings(
    double StartX = .15,double StartY = .75,double Control1X = .15,double Control1Y = .05,
    double Control2X = .85,double Control2Y = .05,double EndX = .85,double EndY = .75,
    double Tail = .28,double Glow = 22,double EndScale = 1)
{
    public static void Validate(LightTrailSettings? value)
    {
        // Null settings pass validation.
        if (value is null) return;
        if (new[]{value.StartX,value.StartY,value.Control1X,value.Control1Y,value.Control2X,value.Control2Y,value.EndX,value.EndY}.Any(x=>!InRange(x,0,1)) ||
            !InRange(value.Tail,.02,1) || !InRange(value.Glow,0,100) || !InRange(value.EndScale,.1,12))
            throw new InvalidDataException("Invalid light trail path or paint settings.");
    }
    /// <summary>
    /// Evaluates the cubic Bézier at t, so t=0 gives the start point and t=1 gives the end point.
    /// </summary>
    public (double X,double Y) Point(double t)
    {
        double inverse=1-t;
        double x=inverse*inverse*inverse*StartX+3*inverse*inverse*t*Control1X+
            3*inverse*t*t*Control2X+t*t*t*EndX;
        double y=inverse*inverse*inverse*StartY+3*inverse*inverse*t*Control1Y+
            3*inverse*t*t*Control2Y+t*t*t*EndY;
        return(x,y);
    }
    public float Opacity(double position,double elapsed,GraphicSettings graphic)
    {
        double progress=EffectEnvelope.Ease(Math.Max(0,elapsed)*graphic.AnimationRate/
            graphic.AnimationDuration,graphic.AnimationEasing);
        // Progress is scaled by 1+Tail so the tail can fully leave the path: at progress 1 with
        // Tail .28, position 1 has age .28 and returns 0.
        double age=progress*(1+Tail)-position;
        if(elapsed<0||age<0||age>=Tail) return 0;
        double value=1-age/Tail;
        return (float)(value*value);
    }
    internal static bool InRange(double x,double a,double b)=>double.IsFinite(x)&&x>=a&&x<=b;
}
