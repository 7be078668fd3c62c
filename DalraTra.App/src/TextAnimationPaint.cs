/*
 * Computes the opacity of a timed text drawing at a source time.
 */
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed record TextAnimationPaint(
    DrawingGroup Drawing, LyricsSpan? Timing = null, bool Reveal = false, DrawingGroup? EndDrawing = null)
{
    internal float Opacity(double sourceTime)
    {
        if (Timing is null) return 1f;
        var frame = LyricsTiming.Frame(Timing.Start, Timing.End, sourceTime);
        // With Reveal, opacity stays 1 once sung and follows Progress while active. Otherwise it
        // is sin(π·Progress), which peaks at 1 when Progress is 0.5.
        return (float)(Reveal
            ? frame.Sung ? 1d : frame.Active ? frame.Progress : 0d
            : frame.Active ? Math.Sin(Math.PI * frame.Progress) : 0d);
    }
}
