/*
 * Maps a cue's scale, rotation and offset onto the preview frame, and turns pointer drags back
 * into new appearance values. MatrixFor builds the forward transform. Resize and Rotate compute a
 * new scale or angle, and KeepAnchor then shifts X/Y so that a chosen local point stays where it
 * was on screen.
 */
using System.Windows;
using System.Windows.Media;
using DalraTra.Core;

namespace DalraTra.App;

internal static class PreviewTransform
{
    /// <summary>
    /// Scaling and rotation both happen about the frame centre, applied in that order before the
    /// translation, so X = 0 and Y = 0 leave the centre fixed.
    /// </summary>
    public static Matrix MatrixFor(CueAppearance a, Size frame)
    {
        Matrix matrix = Matrix.Identity;
        matrix.ScaleAt(a.ScaleX, a.ScaleY, frame.Width / 2, frame.Height / 2);
        matrix.RotateAt(a.Rotation, frame.Width / 2, frame.Height / 2);
        matrix.Translate(a.X, a.Y);
        return matrix;
    }

    public static Point[] Corners(Rect bounds) => [bounds.TopLeft, bounds.TopRight, bounds.BottomRight, bounds.BottomLeft];

    /// <summary>
    /// Adds the gap between where local now lands and target to X and Y; for example, if local
    /// lands at (110, 50) and target is (100, 50), X drops by 10.
    /// </summary>
    public static CueAppearance KeepAnchor(CueAppearance a, Size frame, Point local, Point target)
    {
        Point current = MatrixFor(a, frame).Transform(local);
        return a with
        {
            X = Math.Clamp(a.X + target.X - current.X, -19200, 19200),
            Y = Math.Clamp(a.Y + target.Y - current.Y, -19200, 19200)
        };
    }

    public static CueAppearance Resize(CueAppearance original, Size frame, Rect bounds, int corner, Point pointer, bool stretch)
    {
        Point[] local = Corners(bounds);
        // The opposite corner is the anchor: Corners lists the corners clockwise, so corner 0
        // pairs with corner 2.
        Point anchorLocal = local[(corner + 2) % 4];
        Matrix matrix = MatrixFor(original, frame);
        Point anchor = matrix.Transform(anchorLocal);
        Vector diagonal = matrix.Transform(local[corner]) - anchor;
        Vector pointerDelta = pointer - anchor;
        double scaleX;
        double scaleY;
        if (stretch)
        {
            Matrix inverseRotation = Matrix.Identity;
            inverseRotation.Rotate(-original.Rotation);
            // Un-rotating the pointer offset gives per-axis extents in frame orientation; dividing
            // them by the unscaled corner offset yields absolute scales.
            Vector frameDelta = inverseRotation.Transform(pointerDelta);
            Vector originalDelta = local[corner] - anchorLocal;
            scaleX = Math.Clamp(frameDelta.X / originalDelta.X, .01, 20);
            scaleY = Math.Clamp(frameDelta.Y / originalDelta.Y, .01, 20);
        }
        else
        {
            // Projects the pointer onto the current diagonal, so dragging to twice its length
            // gives a ratio of 2; the clamp keeps both resulting scales within 0.01 to 20.
            double ratio = Vector.Multiply(pointerDelta, diagonal) / Math.Max(.0001, diagonal.LengthSquared);
            ratio = Math.Clamp(ratio, Math.Max(.01 / original.ScaleX, .01 / original.ScaleY),
                Math.Min(20 / original.ScaleX, 20 / original.ScaleY));
            scaleX = original.ScaleX * ratio;
            scaleY = original.ScaleY * ratio;
        }
        return KeepAnchor(original with { ScaleX = scaleX, ScaleY = scaleY }, frame, anchorLocal, anchor);
    }

    public static CueAppearance Rotate(CueAppearance original, Size frame, Rect bounds, Point start, Point pointer, bool snap)
    {
        Point center = new(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        Point target = MatrixFor(original, frame).Transform(center);
        double rotation = original.Rotation + Vector.AngleBetween(start - target, pointer - target);
        if (snap) rotation = Math.Round(rotation / 15) * 15;
        return KeepAnchor(original with { Rotation = Math.Clamp(rotation, -3600, 3600) }, frame, center, target);
    }
}
