/*
 * Records a Stopwatch reading and Unix wall-clock seconds at construction, so elapsed offsets can
 * map between both time bases.
 */
using System.Diagnostics;

namespace DalraTra.Core;

public sealed class CaptureClock
{
    public double QpcSeconds{get;}
    public double UnixSeconds{get;}
    public CaptureClock():this((double)Stopwatch.GetTimestamp()/Stopwatch.Frequency,
        (DateTime.UtcNow.Ticks-DateTime.UnixEpoch.Ticks)/10_000_000d){}
    private CaptureClock(double qpc,double unix){QpcSeconds=qpc;UnixSeconds=unix;}
    /// <summary>
    /// Shifts both readings equally; for example, At(2.5) adds 2.5 seconds to each.
    /// </summary>
    public CaptureClock At(double elapsed)=>new(QpcSeconds+elapsed,UnixSeconds+elapsed);
    public double Elapsed=>(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency-QpcSeconds;
}
