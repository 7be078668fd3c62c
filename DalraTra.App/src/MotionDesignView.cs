/*
 * Renders a pose preview and lets the user edit the pose with the mouse and keyboard. The view
 * draws either the Sample image or a placeholder slate into an offscreen visual and runs it
 * through a shader fed from Pose. It then draws a rotated control box on top. A left-button press
 * snapshots the pose into before, records down and picks a handle, and each move rebuilds Pose
 * from that snapshot. The wheel adjusts Pose in fixed steps, and every change raises Edited.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalraTra.Core;

namespace DalraTra.App;

// Direct motion authoring: interactively composites the subtitle/graphic content
// with the live motion-shader parameters, so the pose can be designed visually
// instead of by hand. Manipulation gestures (move/resize/rotate a control box)
// map pointer movement onto the pose.
internal sealed class MotionDesignView : FrameworkElement {
    // Center offset as a fraction of the control size.
    internal MotionKeyframe Pose { get; set; } = new(0, 0, 0, 1, 1, 0, 1, 1, 0, 1);
    internal ImageSource? Sample { get; set; }
    internal event Action<MotionKeyframe>? Edited;

    /// <summary>
    /// Pose as it was at the last press. Drags rebuild from it instead of adding up small steps,
    /// and Escape restores it.
    /// </summary>
    private MotionKeyframe before = new(0, 0, 0, 1, 1, 0, 1, 1, 0, 1);
    private Point down;
    private int handle; // 0 translate, 1 scale, 2 rotate

    internal MotionDesignView() { Height = 260; ClipToBounds = true; Focusable = true; Cursor = Cursors.SizeAll; }

    /// <summary>
    /// Example: Pose.X = 0.1 on a 400-wide view gives 400 * 0.6 = 240.
    /// </summary>
    private Point Center => new(ActualWidth * (0.5 + Pose.X), ActualHeight * (0.5 + Pose.Y));

    protected override void OnRender(DrawingContext dc) {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(8, 12, 24)), null, new Rect(RenderSize));
        // Compose transparent content, apply the motion shader on the composite,
        // and materialize it through a VisualBrush.
        var composite = new DrawingVisual();
        using (var content = composite.RenderOpen()) {
            // The transparent full-size rectangle makes the drawing cover the whole element, not
            // just the slate or image.
            content.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            if (Sample is not null) content.DrawImage(Sample, new Rect(RenderSize));
            else {
                // The 150x80 slate matches the control box's base size at scale 1, so the box
                // frames it when the pose is neutral.
                var slate = new Rect(ActualWidth / 2 - 75, ActualHeight / 2 - 40, 150, 80);
                content.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(194, 120, 55)), null, slate, 12, 12);
                var label = new FormattedText("Abc ✓", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 24, Brushes.White, 1);
                content.DrawText(label, new Point(ActualWidth / 2 - label.Width / 2, ActualHeight / 2 - label.Height / 2));
            }
        }
        // The pose is packed into three vectors, with rotation turned from degrees to radians (90
        // becomes π/2).
        composite.Effect = new StudioShader(54) {
            Settings = new Point4D(Pose.ScaleX, Pose.ScaleY, Pose.Rotation * Math.PI / 180, Pose.Opacity),
            Geometry = new Point4D(ActualWidth, ActualHeight, Pose.X, Pose.Y),
            Detail = new Point4D(Pose.Reveal, Pose.Dissolve, Pose.Brightness, 1) };
        // An absolute Viewbox of RenderSize with Fill maps the composite 1:1 onto the element.
        dc.DrawRectangle(new VisualBrush(composite) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(RenderSize), Stretch = Stretch.Fill }, null, new Rect(RenderSize));
        // Live-transform control overlay.
        var center = Center;
        // Box corners are computed unrotated, and the pushed rotation about the center turns them;
        // Pop at the end undoes it.
        var width = 150.0 * Pose.ScaleX; var height = 80.0 * Pose.ScaleY;
        dc.PushTransform(new RotateTransform(Pose.Rotation, center.X, center.Y));
        var box = new Rect(center.X - width / 2, center.Y - height / 2, width, height);
        var pen = new Pen(Brushes.LightGray, 1);
        dc.DrawRectangle(null, pen, box);
        foreach (var corner in new[] { box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight })
            dc.DrawRectangle(Brushes.White, null, new Rect(corner.X - 4, corner.Y - 4, 8, 8));
        // The rotate knob sits 20 px above the top edge, matching the hit test in
        // OnMouseLeftButtonDown.
        dc.DrawLine(pen, new Point(center.X, box.Top), new Point(center.X, box.Top - 20));
        dc.DrawEllipse(Brushes.White, null, new Point(center.X, box.Top - 20), 5, 5);
        dc.Pop();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        Focus(); down = e.GetPosition(this); before = Pose;
        var center = Center;
        // Rotating the pointer back by -Rotation puts it in the box's unrotated frame, so the
        // handle tests stay axis-aligned.
        var inverse = Matrix.Identity; inverse.RotateAt(-Pose.Rotation, center.X, center.Y);
        var pointer = inverse.Transform(down);
        var size = new Size(150 * Pose.ScaleX, 80 * Pose.ScaleY);
        // The rotate knob wins if within 12 px. Otherwise a point within 12 px of a corner on both
        // axes scales, and anything else translates. Example: center (200,130) at scale 1 has
        // corner (275,170); pointer (270,165) gives 5 and 5, so it scales.
        handle = (pointer - new Point(center.X, center.Y - size.Height / 2 - 20)).Length < 12 ? 2
            : Math.Abs(Math.Abs(pointer.X - center.X) - size.Width / 2) < 12
            && Math.Abs(Math.Abs(pointer.Y - center.Y) - size.Height / 2) < 12 ? 1 : 0;
        // Capture keeps move and up events arriving outside the bounds; OnMouseMove ignores input
        // without it.
        CaptureMouse(); e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        if (!IsMouseCaptured) return;
        var position = e.GetPosition(this);
        // The center comes from before so the scale and rotate reference stays fixed during the
        // drag.
        var center = new Point(ActualWidth * (0.5 + before.X), ActualHeight * (0.5 + before.Y));
        // Pixel delta over view size gives a fraction: a 40 px drag on a 400 px view adds 0.1.
        // Max(1) guards a zero size.
        if (handle == 0) Pose = before with {
            X = Math.Clamp(before.X + (position.X - down.X) / Math.Max(1, ActualWidth), -4, 4),
            Y = Math.Clamp(before.Y + (position.Y - down.Y) / Math.Max(1, ActualHeight), -4, 4) };
        else if (handle == 1) {
            // Factor is the ratio of distances from the center: pressing 50 px out and dragging to
            // 100 px doubles both scales.
            var factor = (position - center).Length / Math.Max(1, (down - center).Length);
            Pose = before with { ScaleX = Math.Clamp(before.ScaleX * factor, 0.001, 20), ScaleY = Math.Clamp(before.ScaleY * factor, 0.001, 20) };
        }
        else Pose = before with { Rotation = Math.Clamp(before.Rotation + (Math.Atan2(position.Y - center.Y, position.X - center.X) - Math.Atan2(down.Y - center.Y, down.X - center.X)) * 180 / Math.PI, -3600, 3600) };
        // Edited fires on every move, not just on release.
        InvalidateVisual(); Edited?.Invoke(Pose); e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { if (IsMouseCaptured) { ReleaseMouseCapture(); e.Handled = true; } }

    protected override void OnMouseWheel(MouseWheelEventArgs e) {
        // Only the sign of Delta counts, so each event steps a fixed amount: Alt changes opacity
        // by 0.05, Shift changes both scales by 0.05, and otherwise rotation changes by 5°.
        var direction = Math.Sign(e.Delta);
        Pose = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? Pose with { Opacity = Math.Clamp(Pose.Opacity + direction * 0.05, 0, 1) }
            : Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? Pose with { ScaleX = Math.Clamp(Pose.ScaleX + direction * 0.05, 0.001, 20), ScaleY = Math.Clamp(Pose.ScaleY + direction * 0.05, 0.001, 20) }
            : Pose with { Rotation = Math.Clamp(Pose.Rotation + direction * 5, -3600, 3600) };
        InvalidateVisual(); Edited?.Invoke(Pose); e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        // Escape cancels a drag in progress and raises Edited so listeners revert too.
        if (e.Key == Key.Escape && IsMouseCaptured) { Pose = before; ReleaseMouseCapture(); InvalidateVisual(); Edited?.Invoke(Pose); e.Handled = true; }
    }
}
