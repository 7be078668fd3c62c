/*
 * Computes a deterministic path in camera space and per-particle clocks for a kinetic animation.
 * GetPass builds and caches timed glides from KineticSettings and seeded noise. PathAt picks a
 * segment by time: a lead-in before pass zero, a glide along the current pass, or a two-part
 * Bézier arc through a near apex between passes. World lifts canvas points to a depth, and
 * Velocity supplies glide tangents so the segments join without kinks. ParticleTime shifts and
 * wobbles each particle's clock around the shared timeline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using DalraTra.Core;

namespace DalraTra.App;

/// Shared analytic motion: a lead-in before the first pass, timed glides across the canvas and arcs between passes.
sealed class PixelFlightPlan
{
    internal readonly record struct Pass(int Index,Vector2 Direction,double Center,double Duration,double Skew,
        double Depth,double Travel)
    {
        internal double Start=>Center-Duration/2.0;internal double End=>Center+Duration/2.0;
        /// <summary>
        /// Eased progress maps to ±0.9·Travel. At u=0 the distance is -0.9·Travel, at 0.5 it is 0,
        /// and at 1 it is +0.9·Travel. Times outside the pass clamp to its ends.
        /// </summary>
        internal double Distance(double time){var u=Math.Clamp((time-Start)/Duration,0,1);
            return((u+Skew*u*(1-u)*(2*u-1))*2-1)*.9*Travel;}
        internal Vector2 Screen(double time)=>new Vector2(.5f)+(float)Distance(time)*Direction;

        /// Canvas-aligned wake using this pass's animation timing.
        /// It contains the same direction/pace/acceleration as Distance.
        internal string WakeShader(double delay=.75)=>$$"""
            // Canvas-aligned wake: cue begins at the matching pass start.
            // Direction, pace and acceleration are copied from that pass, never random per frame.
            float4 StudioText(float2 uv,float4 color,float time,float duration)
            {
                float2 screen = (uv * studioBounds.zw + studioBounds.xy) / studioClock.zw - 0.5;
                float coordinate = dot(screen,float2({{D(Direction.X)}},{{D(Direction.Y)}}));
                float u = saturate((time - {{D(delay)}}) / {{D(Duration)}});
                float p = u + {{D(Skew)}} * u * (1-u) * (2*u-1);
                float edge = (p*2-1) * {{D(.9*Travel)}};
                float reveal = smoothstep(coordinate-.004,coordinate+.004,edge);
                float shine = saturate(1-abs(coordinate-edge)*70);
                return float4(lerp(color.rgb,float3(.75,.96,1),shine),color.a*reveal);
            }
            """;
        /// <summary>
        /// The invariant culture keeps a dot decimal separator in the shader text whatever the
        /// locale.
        /// </summary>
        static string D(double n)=>n.ToString("0.########",CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Passes are cached so repeated lookups from PathAt return identical values.
    /// </summary>
    readonly KineticSettings settings;readonly float aspect;readonly Dictionary<int,Pass> passes=[];
    internal PixelFlightPlan(KineticSettings settings,int width,int height){this.settings=settings;aspect=(float)height/width;}
    double Noise(int i,int offset=0)=>KineticSettings.Noise(i+offset,settings.Seed);

    internal Pass GetPass(int index)
    {
        // Negative indices resolve to pass zero. The directions and speeds each cycle every six
        // passes.
        index=Math.Max(0,index);if(passes.TryGetValue(index,out var pass))return pass;
        var directions=new[]{new Vector2(1,0),new Vector2(-1,0),new Vector2(0,1),new Vector2(0,-1),
            Vector2.Normalize(new(1,.55f)),Vector2.Normalize(new(-1,.6f))};
        // Example: with PassInterval 6 and noise 0.5, pass 0 lasts 1.95·1.0·6/6 = 1.95.
        var baseSpeed=new double[]{1.95,3.1,2.45,2.75,2.1,3.0};
        // Duration scales with the pass interval.
        var duration=baseSpeed[index%baseSpeed.Length]*(.94+.12*Noise(index,731))*settings.PassInterval/6;
        pass=new(index,directions[index%directions.Length],
            settings.FirstPass+index*settings.PassInterval,duration,(Noise(index,173)-.5)*.9,
            (3+Noise(index,317)*.8)*settings.Depth,settings.Travel);
        passes[index]=pass;return pass;
    }

    /// <summary>
    /// Scaling by depth means x/z and y/z give back the canvas offset, so a point projects to the
    /// same spot at any depth.
    /// </summary>
    Vector3 World(Vector2 uv,double depth)
        =>new((float)(uv.X-.5)/.95f*(float)depth,((float)uv.Y-.5f)*aspect/.95f*(float)depth,(float)depth);
    Vector3 Point(Pass pass,double time)=>World(pass.Screen(time),pass.Depth);
    Vector3 Velocity(Pass pass)
    {
        // This is Distance's slope at either end of the pass. The ease has slope 1-Skew at u=0 and
        // at u=1, and the ±0.9 mapping adds a factor of 1.8. Depth stays fixed during a glide, so
        // z is zero.
        var speed=(float)(1.8*pass.Travel*(1-pass.Skew)/pass.Duration);
        return new(pass.Direction.X/.95f*(float)pass.Depth*speed,pass.Direction.Y*aspect/.95f*(float)pass.Depth*speed,0);
    }
    static Vector3 Curve(Vector3 a,Vector3 b,Vector3 c,Vector3 d,double t)
    {
        var u=(float)Math.Clamp(t,0,1);var r=1-u;
        return r*r*r*a+3*r*r*u*b+3*r*u*u*c+u*u*u*d;
    }

    /// The visible body travels on the canvas and unfolds toward the camera.
    internal Vector3 PathAt(double time)
    {
        var first=GetPass(0);
        if(time<first.Start)
        {
            var end=Point(first,first.Start);
            // The floor of 0.1 avoids dividing by zero when the first pass starts at or before
            // time zero.
            var duration=Math.Max(.1,first.Start);
            var earlyA=World(new(.48f,1.5f),.7*settings.Depth);
            var earlyB=World(new(.82f,.78f),1.1*settings.Depth);
            if(time<0)
            {
                // Before time zero the projected position moves linearly while depth changes
                // exponentially, so position and derivative match the entry curve at zero.
                var velocity=(earlyB-earlyA)*(float)(3/duration);
                var initial=new Vector2(earlyA.X/earlyA.Z,earlyA.Y/earlyA.Z);
                // The slope of x/z is (vx-(x/z)·vz)/z. With z=z0·exp(vz/z0·t), the derivative at
                // zero equals vx, matching the curve's start velocity.
                var acceleration=new Vector2(velocity.X-initial.X*velocity.Z,velocity.Y-initial.Y*velocity.Z)
                    /earlyA.Z;
                var depth=earlyA.Z*(float)Math.Exp(velocity.Z/earlyA.Z*time);
                return new((initial+acceleration*(float)time)*depth,depth);
            }
            // Enter from below the frame and arrive at the first pass start with its glide velocity.
            return Curve(earlyA,earlyB,end-Velocity(first)*(float)(duration/3),end,time/duration);
        }

        // Pass b starts before its centre, so time may already lie inside it. Example: FirstPass
        // 0, interval 6, b duration 2 gives b.Start=5, and time 5.5 yields index 0.
        var index=Math.Max(0,(int)Math.Floor((time-settings.FirstPass)/settings.PassInterval));
        var a=GetPass(index);var b=GetPass(index+1);
        if(time>=b.Start){a=b;b=GetPass(index+2);}
        if(time<=a.End)return Point(a,time);

        var gap=b.Start-a.End;
        var offset=.48+.08*Noise(a.Index,83);
        var pending=a.End+gap*offset;
        var anchors=new[]{new Vector2(.22f,.76f),new Vector2(.78f,.26f),
            new Vector2(.2f,.22f),new Vector2(.82f,.77f),new Vector2(.5f,.14f),new Vector2(.14f,.5f)};
        var anchor=anchors[a.Index%anchors.Length]+
            new Vector2((float)(Noise(a.Index,59)-.5)*.09f,(float)(Noise(a.Index,111)-.5)*.09f);
        // The apex depth factor of about 0.67 sits well below a pass's factor of 3 or more, so the
        // arc swings toward the camera.
        var apex=World(anchor,(.67+.16*Noise(a.Index,511))*settings.Depth);
        var away=World(anchor+new Vector2(a.Index%2==0?-.45f:.45f,a.Index%3==0?.35f:-.35f),apex.Z)-apex;
        var gapA=pending-a.End;var gapB=b.Start-pending;
        var startB=Point(b,b.Start);
        var endA=Point(a,a.End);
        if(time<pending)
        {
            // Both halves have tangent away at the apex, so velocity is continuous there. The
            // outer controls match the glide Velocity of each pass.
            var p2=apex-away*(float)(gapA/3);
            return Curve(endA,endA+Velocity(a)*(float)(gapA/3),p2,apex,(time-a.End)/gapA);
        }
        var p=apex+away*(float)(gapB/3);
        return Curve(apex,p,startB-Velocity(b)*(float)(gapB/3),startB,(time-pending)/gapB);
    }

    internal double ParticleTime(int index,double time)
    {
        var delay=Noise(index)*.62;
        // Index 0 is checked first because it is a multiple of both 47 and 9.
        if(index==0)delay=-1.35;
        else if(index%47==0)delay=-.7-Noise(index,76)*.35;
        else if(index%9==0)delay=.9+Noise(index,487)*.4;
        var phase=(time-settings.FirstPass)*2*Math.PI/settings.PassInterval+Noise(index,31)*Math.PI*2;
        // Dividing by 2π/PassInterval makes the clock's rate swing by about
        // SpeedSpread·(0.3+0.32·noise) around 1.
        var spread=settings.SpeedSpread*settings.PassInterval/(2*Math.PI)*(.3+.32*Noise(index,43));
        return time-delay+spread*Math.Sin(phase);
    }
}
