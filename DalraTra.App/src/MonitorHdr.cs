/*
 * Finds the Windows device name of the monitor a capture input records from, then asks the display
 * configuration API for that monitor's advanced-colour state. Display and region sources carry the
 * device name themselves. A window source is mapped to a monitor handle, which is matched against
 * the listed capture displays. Read walks the active display paths to the one whose source device
 * name matches, then queries advanced-colour info on that path's target. Every failed call or
 * missing match yields (false, null).
 */
using System.Runtime.InteropServices;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>Reads whether the monitor a picture source records from has Windows HDR available and switched on.</summary>
internal static class MonitorHdr
{
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths, ref uint modeCount, [Out] byte[] modes, nint topology);
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref SourceName request);
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref AdvancedColor request);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    /// <summary>
    /// These are QDC_ONLY_ACTIVE_PATHS and the device-info request types for the source name (1)
    /// and advanced colour info (9).
    /// </summary>
    private const uint ActivePaths = 2, SourceNameRequest = 1, AdvancedColorRequest = 9;
    /// <summary>
    /// ERROR_INSUFFICIENT_BUFFER, returned when the buffers sized beforehand have become too small.
    /// </summary>
    private const int InsufficientBuffer = 122;
    /// <summary>DISPLAYCONFIG_MODE_INFO is only passed through, never read.</summary>
    private const int ModeInfoSize = 64;

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)]
    private struct PathSource { public Luid Adapter; public uint Id, ModeIndex, Status; }
    /// <summary>
    /// Marshalled by field order, so the field order must match DISPLAYCONFIG_PATH_TARGET_INFO
    /// exactly or every later field is read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PathTarget
    {
        public Luid Adapter;
        public uint Id, ModeIndex, Technology, Rotation, Scaling, RefreshNumerator, RefreshDenominator, ScanLine;
        public int Available;
        public uint Status;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo { public PathSource Source; public PathTarget Target; public uint Flags; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Header { public uint Type, Size; public Luid Adapter; public uint Id; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SourceName
    {
        /// <summary>
        /// The API checks Header.Size against the whole structure, so Read fills it from
        /// Marshal.SizeOf.
        /// </summary>
        public Header Header;
        /// <summary>
        /// 32 wide characters, the fixed length of a GDI device name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct AdvancedColor { public Header Header; public uint Value, Encoding, Bits; }

    /// <summary>
    /// The monitor is the chosen display for displays and regions and the one showing most of
    /// the window for window sources.
    /// </summary>
    internal static MonitorHdrState ReadCapture(CaptureInput input)
    {
        // Flag 2 makes MonitorFromWindow fall back to the nearest monitor. A handle that matches
        // no listed display still leaves the device null.
        string? device = input.Screen is not { } screen ? null
            : screen.WindowHandle == 0 ? screen.DeviceName
            : MonitorFromWindow((nint)screen.WindowHandle, 2) is var monitor and not 0
                ? CaptureDisplays.List().FirstOrDefault(d => d.Handle == monitor)?.DeviceName
                : null;
        return device is null ? new(false, null) : Read(device);
    }

    private static MonitorHdrState Read(string device)
    {
        PathInfo[] paths;
        uint pathCount;
        int result;
        // The path count can grow between the size query and the query itself, for example when
        // a monitor is plugged in; the pair is then repeated.
        do
        {
            if (GetDisplayConfigBufferSizes(ActivePaths, out pathCount, out uint modeCount) != 0) return new(false, null);
            paths = new PathInfo[pathCount];
            // The mode buffer is only sized so the call succeeds; its contents are ignored.
            var modes = new byte[modeCount * ModeInfoSize];
            result = QueryDisplayConfig(ActivePaths, ref pathCount, paths, ref modeCount, modes, 0);
        } while (result == InsufficientBuffer);
        if (result != 0) return new(false, null);
        // QueryDisplayConfig may return fewer paths than were allocated, so only the filled
        // entries are walked.
        foreach (var path in paths.Take((int)pathCount))
        {
            var name = new SourceName { Header = new() { Type = SourceNameRequest, Size = (uint)Marshal.SizeOf<SourceName>(), Adapter = path.Source.Adapter, Id = path.Source.Id } };
            if (DisplayConfigGetDeviceInfo(ref name) != 0 || !string.Equals(name.Device, device, StringComparison.OrdinalIgnoreCase)) continue;
            // Colour state belongs to the monitor, so the target's adapter and id are used, not
            // the source's.
            var colour = new AdvancedColor { Header = new() { Type = AdvancedColorRequest, Size = (uint)Marshal.SizeOf<AdvancedColor>(), Adapter = path.Target.Adapter, Id = path.Target.Id } };
            // A matching path whose colour cannot be read ends the search instead of trying other
            // paths.
            if (DisplayConfigGetDeviceInfo(ref colour) != 0) return new(false, null);
            // Bit 0 is advancedColorSupported, bit 1 advancedColorEnabled.
            return new((colour.Value & 1) != 0, (colour.Value & 2) != 0);
        }
        return new(false, null);
    }
}
