/*
 * Immutable records: a timed text span by offset, and a timed text interval.
 */
namespace DalraTra.Core;

// ===== src/DalraTra.Core/TextTiming.cs =====

public sealed record TextRelease(double Start, int Offset, int Length);
public sealed record TextInterval(double Start, double End, string Text);
