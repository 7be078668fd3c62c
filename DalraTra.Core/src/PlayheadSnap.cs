/*
 * Snaps a moving playhead time to the nearest stored boundary when it is within ten pixels,
 * passing that candidate through a CueSnapHold. It also keeps a guide position visible for a short
 * time after a snap or a boundary crossing. Reset loads the boundaries and starting time, and each
 * Update compares against the time from the previous call.
 */
namespace DalraTra.Core;

public sealed class PlayheadSnap
{
    CueSnapHold hold=new();double[]targets=Array.Empty<double>();double previous;
    double guideUntil;
    double? guide;
    public void Reset(IEnumerable<double>boundaries,double time,double seconds){
        // Non-finite and out-of-range boundaries are dropped, and the rest are deduplicated and
        // sorted so that Update can binary search them.
        targets=boundaries.Where(double.IsFinite).Where(t=>t is>=0 and <=604800).Distinct().Order().ToArray();
        previous=time;guide=null;guideUntil=0;hold.Reset(time,seconds);
    }
    public PlayheadSnapResult Update(double time,double pixelsPerSecond,double seconds,bool enabled=true){
        time=Math.Clamp(double.IsFinite(time)?time:0,0,604800);
        double preferred=Math.Max(1,pixelsPerSecond);
        // BinarySearch returns the complement of the insertion point on a miss, so index becomes
        // the first target at or after time.
        int index=Array.BinarySearch(targets,time);if(index<0)index=~index;
        double?nearest=index<targets.Length?targets[index]:null;
        // The earlier target wins only when it is strictly closer, so a tie goes to the later one.
        if(index>0&&(nearest is null||time-targets[index-1]<Math.Abs(nearest.Value-time)))nearest=targets[index-1];
        // Distance is measured in pixels: at 100 pixels per second, a target 0.05 s away is 5
        // pixels off and qualifies, while one 0.2 s away is 20 pixels off and does not.
        TimelineSnap?candidate=nearest is double value&&Math.Abs(value-time)*preferred<=10?new(value,value):null;
        var candidateSnap=hold.Update(time,candidate,preferred,seconds,enabled);
        // A boundary counts as crossed when it lies between the previous and current time in the
        // direction of travel.
        double?crossed=time>previous&&index>0&&targets[index-1]>=previous?targets[index-1]:
            time<previous&&index<targets.Length&&targets[index]<=previous?targets[index]:null;
        double?display=candidateSnap?.TargetTime??candidate?.TargetTime??crossed;
        // The guide lasts until 0.1 s of the seconds clock after the last snap or crossing, and
        // disabling clears it at once.
        if(!enabled)guide=null;
        else if(display is not null){guide=display;guideUntil=seconds+0.1;}
        else if(seconds>=guideUntil)guide=null;
        previous=time;
        return new(candidateSnap?.Delta??time,guide,candidateSnap is not null);
    }
}
