namespace DalraTra.Core;

/// <summary>Tolerances for comparing positions on the timeline.</summary>
public static class TimelineGeometry
{
    /// <summary>One microsecond: edges closer than this only touch, as in CheckPaste and the range merge.</summary>
    public const double TimeEpsilon = .000001;
}
