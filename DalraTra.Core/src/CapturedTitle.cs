namespace DalraTra.Core;

/// <summary>One title shown during a live capture, from Start to End in capture seconds.</summary>
public sealed record CapturedTitle(double Start, double End, string Text);
