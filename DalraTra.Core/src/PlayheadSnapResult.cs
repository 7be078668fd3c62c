/*
 * Holds a playhead time, an optional guide time and a snapped flag.
 */
namespace DalraTra.Core;
public readonly record struct PlayheadSnapResult(double Time, double? GuideTime, bool IsSnapped);
