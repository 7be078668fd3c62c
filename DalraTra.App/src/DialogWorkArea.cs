using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DalraTra.App;

/// <summary>
/// The usable desktop area of one monitor, so a window restored from a larger screen is shrunk to
/// the screen it opens on.
/// </summary>
internal static class DialogWorkArea
{
    internal struct NativeBounds
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    internal struct NativeMonitorInfo
    {
        public int Size;
        public NativeBounds Monitor;
        public NativeBounds WorkArea;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    internal static extern bool GetMonitorInfo(IntPtr monitor, ref NativeMonitorInfo info);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// The work area of the monitor nearest to the owner, in the device-independent units of the
    /// window. Before the owner has a handle, or when the monitor cannot be read, the primary work
    /// area is used.
    /// </summary>
    public static Size AvailableSize(Window window, Window owner)
    {
        var handle = new WindowInteropHelper(owner).Handle;
        var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (handle == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToNearest), ref info))
            return new Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        var transform = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var size = transform.Transform(new Vector(info.WorkArea.Right - info.WorkArea.Left, info.WorkArea.Bottom - info.WorkArea.Top));
        return new Size(size.X, size.Y);
    }
}
