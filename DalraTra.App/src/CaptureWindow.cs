/*
 * Describes a window by handle, process, bounds and state, and builds capture options for it.
 */
using DalraTra.Core;

namespace DalraTra.App;

internal sealed record CaptureWindow(
    long Handle,
    string Title,
    int ProcessId,
    int X,
    int Y,
    int Width,
    int Height,
    string? ExecutablePath = null,
    bool Minimized = false)
{
    /// <summary>
    /// Keys the source as "window:{Handle}" and sizes it to Width by Height from origin 0,0.
    /// </summary>
    public ScreenCaptureOptions Options(int fps, bool cursor) => new(
        $"window:{Handle}",
        0,
        0,
        Width,
        Height,
        fps,
        cursor,
        false,
        Handle,
        true,
        0L,
        0,
        0,
        0,
        0);
}
