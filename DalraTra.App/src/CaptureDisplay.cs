using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// One monitor as the capture sees it: bounds in physical desktop pixels and the HMONITOR that
/// Windows.Graphics.Capture records from.
/// </summary>
internal sealed record CaptureDisplay(string DeviceName, string Number, nint Handle, int X, int Y, int Width, int Height)
{
    /// <summary>Shown in the source pickers (DisplayMemberPath "Name").</summary>
    public string Name => UiStrings.T("Bildschirm ", "Display ") + Number + $" · {Width} × {Height}";

    /// <summary>
    /// The whole monitor, recorded through graphics capture on its HMONITOR; the same shape
    /// PickRegion builds for a region, without crop margins.
    /// </summary>
    public ScreenCaptureOptions Options(int fps, bool cursor) =>
        new(DeviceName, X, Y, Width, Height, fps, cursor, false, 0, Handle != 0, Handle);
}
