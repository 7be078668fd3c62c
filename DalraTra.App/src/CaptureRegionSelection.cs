/*
 * Draws a dimmed overlay for picking a capture region. Selection holds the rectangle in physical
 * monitor pixels, and rendering maps it onto the element's own size through DisplayRect, outlines
 * it in orange and prints its pixel size. Rectangle clamps the two drag points to the monitor
 * bounds to build that selection.
 */
using System.Windows;
using System.Windows.Media;

namespace DalraTra.App;

internal sealed class CaptureRegionSelection : FrameworkElement
{
    internal Rect? Selection { get; set; }
    internal Size PhysicalSize { get; init; }

    internal static Rect Rectangle(Point start, Point end, Rect monitor)
    {
        // Each point is clamped on its own, so a drag past an edge stops at that edge. Rect built
        // from two points orders them, so dragging up-left still gives a positive size.
        Point Clamp(Point p) => new(Math.Clamp(p.X, monitor.Left, monitor.Right), Math.Clamp(p.Y, monitor.Top, monitor.Bottom));
        return new(Clamp(start), Clamp(end));
    }
    /// <summary>
    /// Scales each coordinate by view over monitor on its axis. For example, (960,540,480,270) on a
    /// 1920×1080 monitor shown in a 960×540 view becomes (240,135,120,67.5).
    /// </summary>
    internal static Rect DisplayRect(Rect physical, Size monitor, Size view) =>
        new(physical.X * view.Width / monitor.Width, physical.Y * view.Height / monitor.Height, physical.Width * view.Width / monitor.Width, physical.Height * view.Height / monitor.Height);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null, new Rect(RenderSize));
        var text = UiStrings.T("Bereich ziehen · Enter bestätigen · Esc abbrechen", "Drag a region · Enter to confirm · Esc to cancel");
        if (Selection is { } rect)
        {
            var display = DisplayRect(rect, PhysicalSize, RenderSize);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), new Pen(Brushes.Orange, 2), display);
            text += $" · {rect.Width:0} × {rect.Height:0} px";
            // A selection under 2 px in either direction is still drawn, only flagged.
            if (rect.Width < 2 || rect.Height < 2) text += UiStrings.T(" · mindestens 2 × 2 px", " · minimum 2 × 2 px");
        }
        var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 14, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The label background is capped at ActualWidth - 24 so it stays within the 12 px margins.
        dc.DrawRectangle(Brushes.Black, null, new Rect(12, 12, Math.Min(ActualWidth - 24, label.Width + 24), label.Height + 20));
        dc.DrawText(label, new(24, 22));
    }
}
