/*
 * Maps fade seconds onto handle pixels and back, with FadeDragIntent deciding when a press has
 * moved far enough to start dragging.
 */
namespace DalraTra.App;

/// <summary>Tracks when a fade-handle press becomes a real drag.</summary>
internal sealed class FadeDragIntent(double threshold)
{
    internal bool Active { get; private set; }

    internal bool Update(double displacement)
    {
        if (double.IsFinite(displacement) && Math.Abs(displacement) >= threshold)
            Active = true;
        return Active;
    }
}

/// <summary>Keeps the visual handle positions aligned with clip-relative fade times.</summary>
internal readonly struct FadeHandleGeometry(double width, double duration)
{
    internal double Travel => Math.Max(1, width - 11);
    internal double PixelsPerSecond => Travel / duration;

    internal double Position(double fade, bool incoming)
    {
        var value = Math.Clamp(fade / duration, 0, 1) * Travel;
        return incoming ? value : Travel - value;
    }

    internal double DragValue(double start, double displacement, bool incoming, double maximum)
    {
        var pointer = start * PixelsPerSecond + (incoming ? 1 : -1) * displacement;
        // Width 111 and duration 10 give 10 px/s, so start 2 s, incoming, +30 px gives 50 px,
        // which is 5 s.
        return pointer <= 1e-9 ? 0 : Math.Clamp(pointer / PixelsPerSecond, 0, maximum);
    }
}
