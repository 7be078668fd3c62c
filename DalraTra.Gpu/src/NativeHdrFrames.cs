/*
 * Captures a window or monitor as half-float RGBA frames through Windows Graphics Capture and
 * copies a cropped, frame-rate-limited region into a caller's byte buffer. The constructor builds
 * the capture item, a Direct3D device with its WinRT wrapper, a free-threaded frame pool and a
 * session. Pool and item events only signal a shared wait handle under a lock. Read polls the
 * pool, copies the chosen frame through a CPU-readable staging texture and returns its time.
 * Dispose sets a flag under the same lock, so later events stop signalling before the handle is
 * released.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using DalraTra.Core;
using WinRT;
using WinRT.Interop;

namespace DalraTra.Gpu;

public sealed class NativeHdrFrames : ICaptureHdrFrames
{
    readonly ScreenCaptureOptions screen;
    readonly CaptureClock clock;
    bool disposed;
    GpuHardware? hardware;
    IDirect3DDevice? device;
    GraphicsCaptureItem? item;
    Direct3D11CaptureFramePool? pool;
    GraphicsCaptureSession? session;
    ID3D11Texture2D? staging;
    /// <summary>
    /// Set by the frame and close events to wake a waiting Read early.
    /// </summary>
    readonly AutoResetEvent arrived = new(false);
    /// <summary>
    /// Guards the disposed check against event handlers, so none of them signals the event after
    /// Dispose has released it.
    /// </summary>
    readonly object eventGate = new();
    /// <summary>
    /// Written on the event thread and read by Read without the lock, hence volatile.
    /// </summary>
    volatile bool closed;
    int surfaceWidth;
    int surfaceHeight;
    /// <summary>
    /// Owner process of the window at construction; Read ends capture if the handle later reports
    /// no owner or a different one.
    /// </summary>
    uint sourceProcess;
    /// <summary>
    /// Earliest time, in seconds, a frame may be returned. Negative infinity lets the first frame
    /// through.
    /// </summary>
    double nextTime = double.NegativeInfinity;
    /// <summary>
    /// Content size seen on the last returned frame when it differed from the pool's size; the pool
    /// is rebuilt to it at the start of the next Read.
    /// </summary>
    Windows.Graphics.SizeInt32? pendingSize;

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICaptureItemInterop
    {
        [PreserveSig] int CreateForWindow(IntPtr window, in Guid iid, out IntPtr item);
        [PreserveSig] int CreateForMonitor(IntPtr monitor, in Guid iid, out IntPtr item);
    }

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string value, int length, out IntPtr result);

    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(IntPtr value);

    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(IntPtr name, in Guid iid, out IntPtr factory);

    [DllImport("d3d11.dll")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgi, out IntPtr device);

    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref Point point);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out Rect rect, int bytes);

    [StructLayout(LayoutKind.Sequential)]
    struct Point(int x, int y) { public int X = x, Y = y; }

    [StructLayout(LayoutKind.Sequential)]
    struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDxgiAccess
    {
        [PreserveSig] int GetInterface(in Guid iid, out IntPtr result);
    }

    [ComImport, Guid("F2CDD966-22AE-5EA1-9596-3A289344C3BE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISessionBorder
    {
        [PreserveSig] int GetIids(out uint count, out IntPtr ids);
        [PreserveSig] int GetRuntimeClassName(out IntPtr name);
        [PreserveSig] int GetTrustLevel(out int level);
        [PreserveSig] int GetBorder(out byte enabled);
        [PreserveSig] int SetBorder(byte enabled);
    }

    [ComImport, Guid("67C0EA62-1F85-5061-925A-239BE0AC09CB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISessionInterval
    {
        [PreserveSig] int GetIids(out uint count, out IntPtr ids);
        [PreserveSig] int GetRuntimeClassName(out IntPtr name);
        [PreserveSig] int GetTrustLevel(out int level);
        [PreserveSig] int GetInterval(out long ticks);
        [PreserveSig] int SetInterval(long ticks);
    }

    public NativeHdrFrames(ScreenCaptureOptions screen, CaptureClock clock)
    {
        this.screen = screen;
        this.clock = clock;
        screen.Validate();
        try
        {
            if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Windows Graphics Capture is unavailable.");
            // A window handle takes precedence over a monitor handle when both are set.
            item = CreateItem(screen);
            item.Closed += OnClosed;
            if (screen.WindowHandle != 0) GetWindowThreadProcessId((nint)screen.WindowHandle, out sourceProcess);
            var monitor = screen.WindowHandle != 0 ? MonitorFromWindow((nint)screen.WindowHandle, 2) : (nint)screen.MonitorHandle;
            // Picks hardware by the monitor showing the window, or by the given monitor; a zero
            // monitor passes null.
            hardware = GpuHardware.Open(null, monitor != 0 ? monitor : null);
            // Turns on multithread protection, since the capture runtime also uses this device
            // through the wrapper created below.
            using (var multithread = hardware.Device.QueryInterface<ID3D11Multithread>()) multithread.SetMultithreadProtected(true);
            using (var dxgi = hardware.Device.QueryInterface<IDXGIDevice>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var devicePtr));
                try { device = MarshalInterface<IDirect3DDevice>.FromAbi(devicePtr); }
                finally { Marshal.Release(devicePtr); }
            }
            var size = item.Size;
            surfaceWidth = size.Width;
            surfaceHeight = size.Height;
            // Three buffers of four 16-bit float channels, sized to the item's current size.
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.R16G16B16A16Float, 3, size);
            pool.FrameArrived += OnFrame;
            session = pool.CreateCaptureSession(item);
            session.IsCursorCaptureEnabled = screen.Cursor;
            // These optional session settings are best effort; a session without these interfaces
            // still starts capturing.
            try { session.As<ISessionBorder>().SetBorder(0); } catch (Exception ex) when (ex is COMException or InvalidCastException) { }
            try { session.As<ISessionInterval>().SetInterval(41_666); } catch (Exception ex) when (ex is COMException or InvalidCastException) { }
            session.StartCapture();
        }
        catch { Dispose(); throw; }
    }

    static GraphicsCaptureItem CreateItem(ScreenCaptureOptions options)
    {
        // The class name is passed as a native string, deleted in the finally block whether or not
        // activation succeeds.
        Marshal.ThrowExceptionForHR(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out var className));
        IntPtr factoryPtr = 0, itemPtr = 0; object? factory = null;
        try
        {
            var iid = typeof(ICaptureItemInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(className, in iid, out factoryPtr));
            factory = Marshal.GetObjectForIUnknown(factoryPtr);
            var interop = (ICaptureItemInterop)factory;
            var itemIid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
            Marshal.ThrowExceptionForHR(options.WindowHandle != 0 ? interop.CreateForWindow((nint)options.WindowHandle, in itemIid, out itemPtr) : interop.CreateForMonitor((nint)options.MonitorHandle, in itemIid, out itemPtr));
            return MarshalInspectable<GraphicsCaptureItem>.FromAbi(itemPtr);
        }
        finally
        {
            // Releases the raw pointers and factory object on success and failure alike.
            if (itemPtr != 0) Marshal.Release(itemPtr);
            if (factory != null) Marshal.ReleaseComObject(factory);
            if (factoryPtr != 0) Marshal.Release(factoryPtr);
            WindowsDeleteString(className);
        }
    }

    void OnFrame(Direct3D11CaptureFramePool sender, object args)
    {
        lock (eventGate) if (!disposed) arrived.Set();
    }

    void OnClosed(GraphicsCaptureItem sender, object args)
    {
        lock (eventGate)
        {
            closed = true;
            if (!disposed) arrived.Set();
        }
    }

    public unsafe double? Read(byte[] pixels, CancellationToken token)
    {
        // Eight bytes per pixel, four 16-bit channels; an overflowing product throws instead of
        // wrapping.
        if (pixels.Length != checked(screen.Width * screen.Height * 8)) throw new ArgumentException("Invalid HDR frame buffer.");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (closed) return null;
            // A window with no owner, or with an owner other than the one recorded at
            // construction, ends capture with null as if closed.
            if (screen.WindowHandle != 0 && (GetWindowThreadProcessId((nint)screen.WindowHandle, out var process) == 0 || process != sourceProcess)) return null;
            if (pendingSize is { } size)
            {
                // Applied here, before taking a frame, so the resize happens on the reading
                // thread.
                pool!.Recreate(device!, DirectXPixelFormat.R16G16B16A16Float, 3, size);
                pendingSize = null;
            }
            var frame = pool!.TryGetNextFrame();
            try
            {
                // With no frame ready, waits up to 250 ms for a frame, close or cancellation, then
                // repeats the checks above.
                if (frame == null) { WaitHandle.WaitAny([arrived, token.WaitHandle], 250); continue; }
                if (frame.ContentSize.Width <= 0 || frame.ContentSize.Height <= 0) continue;
                // Converts the frame's time to seconds relative to the capture clock.
                var seconds = frame.SystemRelativeTime.TotalSeconds - clock.QpcSeconds;
                // Drops frames from before the clock's start and frames before the next slot. The
                // 0.00005 s tolerance keeps frames landing on the slot boundary.
                if (seconds < 0 || seconds < nextTime - .00005) continue;
                var step = 1 / (double)screen.Fps;
                // Moves the next slot past this frame. With Fps 30 and seconds 1.01:
                // floor(30.3)=30, so nextTime = 31/30 ≈ 1.0333, and a frame at 1.02 is then
                // skipped.
                nextTime = (Math.Floor(seconds / step) + 1) * step;
                var access = frame.Surface.As<IDxgiAccess>();
                var iid = typeof(ID3D11Texture2D).GUID;
                Marshal.ThrowExceptionForHR(access.GetInterface(in iid, out var texturePtr));
                using var texture = new ID3D11Texture2D(texturePtr);
                var desc = texture.Description;
                if (desc.Format != Format.R16G16B16A16_Float) throw new IOException("Windows returned a non-HDR capture surface.");
                // The staging texture is reused while the surface size stays the same, and
                // replaced otherwise.
                if (staging == null || staging.Description.Width != desc.Width || staging.Description.Height != desc.Height)
                {
                    staging?.Dispose();
                    staging = hardware!.Device.CreateTexture2D(new(desc.Format, desc.Width, desc.Height, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                }
                // For a window, the crop is relative to its client area, so the client area's
                // offset within the captured frame is added below.
                int sourceX = screen.CropX, sourceY = screen.CropY;
                if (screen.WindowHandle != 0)
                {
                    // Switches the thread's DPI awareness context for these queries and restores
                    // the previous one afterwards; zero means there is nothing to restore.
                    var old = SetThreadDpiAwarenessContext(-4);
                    try
                    {
                        var point = new Point(0, 0);
                        if (GetClientRect((nint)screen.WindowHandle, out var client) && ClientToScreen((nint)screen.WindowHandle, ref point) && DwmGetWindowAttribute((nint)screen.WindowHandle, 9, out var bounds, Marshal.SizeOf<Rect>()) == 0)
                        {
                            // When the content differs from the DWM rectangle in both width and
                            // height but matches the outer window rectangle in either one, the
                            // outer rectangle is used as the frame's origin instead.
                            if (frame.ContentSize.Width != bounds.Right - bounds.Left && frame.ContentSize.Height != bounds.Bottom - bounds.Top && GetWindowRect((nint)screen.WindowHandle, out var outer) && (frame.ContentSize.Width == outer.Right - outer.Left || frame.ContentSize.Height == outer.Bottom - outer.Top)) bounds = outer;
                            // Client origin minus frame origin gives the client area's position
                            // inside the frame, clamped at zero.
                            sourceX += Math.Max(0, point.X - bounds.Left);
                            sourceY += Math.Max(0, point.Y - bounds.Top);
                        }
                    }
                    finally
                    {
                        if (old != 0) SetThreadDpiAwarenessContext(old);
                    }
                }
                // Limits the copy to the requested width and to what lies right of the crop. With
                // Width 1920, content 1930, texture 2048 and sourceX 8: min(1930, 2048) − 8 =
                // 1922, so 1920 columns are copied. A crop past the edge gives zero.
                int copyWidth = Math.Max(0, Math.Min(screen.Width, Math.Min(frame.ContentSize.Width, (int)desc.Width) - sourceX));
                int copyHeight = Math.Max(0, Math.Min(screen.Height, Math.Min(frame.ContentSize.Height, (int)desc.Height) - sourceY));
                // Zeroes the buffer when the copy is partial, so uncovered pixels are black
                // instead of left over from the last frame.
                if (copyWidth != screen.Width || copyHeight != screen.Height) Array.Clear(pixels);
                hardware!.Context.CopyResource(staging, texture);
                var mapped = hardware.Context.Map(staging, 0, MapMode.Read);
                try
                {
                    // Source rows start at (row + sourceY) × RowPitch + sourceX × 8, with the row
                    // offset computed in long. Destination rows are packed at Width × 8 bytes.
                    for (int row = 0; row < copyHeight; row++) new ReadOnlySpan<byte>((void*)(mapped.DataPointer + (nint)((row + sourceY) * (long)mapped.RowPitch) + sourceX * 8), copyWidth * 8).CopyTo(pixels.AsSpan(row * screen.Width * 8));
                }
                finally { hardware.Context.Unmap(staging, 0); }
                // The frame is still copied at its current size; only the pool is resized, on the
                // next call.
                if (frame.ContentSize.Width != surfaceWidth || frame.ContentSize.Height != surfaceHeight) { surfaceWidth = frame.ContentSize.Width; surfaceHeight = frame.ContentSize.Height; pendingSize = frame.ContentSize; }
                return seconds;
            }
            finally { frame?.Dispose(); }
        }
    }

    public void Dispose()
    {
        lock (eventGate)
        {
            if (disposed) return;
            disposed = true;
        }
        // Handlers are detached before the objects they are attached to are disposed.
        if (pool != null) pool.FrameArrived -= OnFrame;
        if (item != null) item.Closed -= OnClosed;
        session?.Dispose();
        pool?.Dispose();
        staging?.Dispose();
        (device as IDisposable)?.Dispose();
        hardware?.Dispose();
        session = null; pool = null; staging = null; device = null; hardware = null; item = null;
        // Safe against late events: handlers check disposed under eventGate, which is already set.
        arrived.Dispose();
    }
}
