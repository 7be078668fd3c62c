/*
 * Lists top-level desktop windows for capture, matches them against a saved capture selection, and
 * shows overlays for picking a window or a screen region. Windows feeds ResolveWindow,
 * WindowSnapshot and PickWindowAsync, while RestoreSelection and ChooseWindow match those results
 * against the handles, process ids and executable paths stored on a CaptureInput. Calls that read
 * or set window positions first switch the thread to per-monitor DPI awareness and restore the
 * previous context afterwards, so coordinates stay in physical pixels. Every overlay is created by
 * Overlay and must pass Place, which excludes it from capture and makes it topmost; if that fails,
 * the overlay is not shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DalraTra.Core;
namespace DalraTra.App;
internal static class CaptureDesktop
{
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, IntPtr data);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, System.Text.StringBuilder text, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, System.Text.StringBuilder text, int count);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool GetPhysicalCursorPos(out NativePoint point);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, System.Text.StringBuilder path, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Opens the process with limited query access (0x1000) and reads its full image path into a
    /// 32768-character buffer. Returns null when the process cannot be opened or the query fails,
    /// and closes the handle in every case once it was opened.
    /// </summary>
    private static string? Executable(uint pid)
    {
        IntPtr process = OpenProcess(0x1000, false, pid); if (process == IntPtr.Zero) return null;
        try { var path = new System.Text.StringBuilder(32768); int size = path.Capacity; return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null; }
        finally { CloseHandle(process); }
    }
    /// <summary>
    /// Returns the given path plus any sibling executables of the same install that exist on disk,
    /// so approving the client or the game process also covers the other. For a game executable
    /// inside a "Game" folder, the siblings are looked up one directory higher. Duplicates are
    /// removed case-insensitively with the input path kept first, and empty input gives an empty
    /// array.
    /// </summary>
    internal static string[] SuggestedApplications(string path)
    {
        if (string.IsNullOrEmpty(path)) return Array.Empty<string>();
        var candidates = new List<string> { path };
        string executable = Path.GetFileName(path), directory = Path.GetDirectoryName(path)!;
        if (executable.Equals("LeagueClientUx.exe", StringComparison.OrdinalIgnoreCase) || executable.Equals("LeagueClient.exe", StringComparison.OrdinalIgnoreCase))
            candidates.AddRange(new[] { Path.Combine(directory, "LeagueClientUx.exe"), Path.Combine(directory, "LeagueClient.exe"), Path.Combine(directory, "Game", "League of Legends.exe") }.Where(File.Exists)!);
        if (executable.Equals("League of Legends.exe", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(directory).Equals("Game", StringComparison.OrdinalIgnoreCase))
            candidates.AddRange(new[] { Path.Combine(Path.GetDirectoryName(directory)!, "LeagueClientUx.exe"), Path.Combine(Path.GetDirectoryName(directory)!, "LeagueClient.exe") }.Where(File.Exists)!);
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Rejects this process, hidden or minimized windows, and anything under 16 pixels on either
    /// side. For example, a 15x400 window is dropped, and an untitled window is kept only when
    /// includeUntitled is set.
    /// </summary>
    internal static bool IncludeWindow(bool visible, bool minimized, int processId, string title, int width, int height, bool includeUntitled) =>
        processId != Environment.ProcessId && visible && !minimized && width >= 16 && height >= 16 && (includeUntitled || title.Length > 0);
    /// <summary>
    /// Rejects cloaked windows, windows with the transparent bit (0x20), and desktop or taskbar
    /// shell classes. Of the tool-window and no-activate pair (0x08000080), a window is dropped
    /// only when both bits are set, so a tool window that can be activated stays selectable.
    /// </summary>
    internal static bool IsSelectableSurface(int extendedStyle, bool cloaked, string windowClass) =>
        !cloaked && (extendedStyle & 0x00000020) == 0 && (extendedStyle & 0x08000080) != 0x08000080 &&
        windowClass is not "Progman" and not "WorkerW" and not "Shell_TrayWnd" and not "Shell_SecondaryTrayWnd";
    public static CaptureWindow[] Windows(bool includeUntitled = false, bool includeMinimized = false)
    {
        var result = new List<CaptureWindow>();
        var paths = new Dictionary<uint, string?>();
        // -4 is the per-monitor-aware-v2 context, so window rects come back in physical pixels;
        // the finally block restores the thread's previous context.
        IntPtr previous = SetThreadDpiAwarenessContext(new IntPtr(-4));
        try { EnumWindows((window, _) =>
        {
            // The callback returns true even for skipped windows, because returning false would
            // stop the enumeration.
            GetWindowThreadProcessId(window, out uint pid); if (pid == Environment.ProcessId || !IsWindowVisible(window) || (!includeMinimized && IsIconic(window))) return true;
            var className = new System.Text.StringBuilder(256); GetClassName(window, className, className.Capacity);
            // DWM attribute 14 is the cloaked state; if the query fails, the window counts as not
            // cloaked.
            bool cloaked = DwmGetWindowAttribute(window, 14, out int cloak, 4) == 0 && cloak != 0;
            if (!IsSelectableSurface(GetWindowLong(window, -20), cloaked, className.ToString())) return true;
            var text = new System.Text.StringBuilder(512); GetWindowText(window, text, text.Capacity);
            // The client rect always starts at 0,0, so its Right and Bottom are the width and
            // height. Position comes from the outer window rect. Minimized filtering already
            // happened above, so IncludeWindow is told visible and not minimized.
            if (!GetWindowRect(window, out Rect rect) || !GetClientRect(window, out Rect client) || !IncludeWindow(true, false, (int)pid, text.ToString(), client.Right, client.Bottom, includeUntitled)) return true;
            // Caches the path lookup per process for this enumeration, including a null result, so
            // windows of one process open the process only once.
            if (!paths.ContainsKey(pid)) paths[pid] = Executable(pid);
            // IsIconic is recorded because includeMinimized may have let a minimized window
            // through.
            result.Add(new CaptureWindow(window.ToInt64(), text.ToString(), (int)pid, rect.Left, rect.Top, client.Right, client.Bottom, paths[pid], IsIconic(window)));
            return true;
        }, IntPtr.Zero); }
        finally { if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous); }
        return result.ToArray();
    }
    /// <summary>
    /// Includes untitled windows always and minimized ones only for process-audio inputs; the
    /// foreground window is passed so ChooseWindow can prefer it.
    /// </summary>
    public static CaptureWindow? ResolveWindow(CaptureInput input) => ChooseWindow(input, Windows(true, input.IsProcessAudio), GetForegroundWindow().ToInt64());
    internal static CaptureInput? RestoreSelection(CaptureInput input, IReadOnlyList<CaptureWindow> windows)
    {
        // Inputs that do not follow a window are copied unchanged apart from a fresh Id.
        if (!input.FollowsWindow) return input with { Id = Guid.NewGuid() };
        // A direct match needs the saved handle, that handle and process id among the stored
        // identities, and, when a path was saved, the same executable path.
        CaptureWindow? current = windows.FirstOrDefault(w => w.Handle == input.Screen?.WindowHandle &&
            (input.WindowIdentities?.Contains(new CaptureWindowIdentity(w.Handle, w.ProcessId)) ?? false) &&
            (input.SelectedApplicationPath is null || string.Equals(w.ExecutablePath, input.SelectedApplicationPath, StringComparison.OrdinalIgnoreCase)));
        if (current is null)
        {
            // A matching HWND is the strongest proof; otherwise fall back to the executable identity and unique title.
            CaptureWindow[] samePath = windows.Where(w => w.ExecutablePath is not null &&
                (string.Equals(w.ExecutablePath, input.SelectedApplicationPath, StringComparison.OrdinalIgnoreCase) ||
                 input.ApplicationPaths?.Contains(w.ExecutablePath, StringComparer.OrdinalIgnoreCase) == true)).ToArray();
            // A title matches when it equals the saved name or the name ends with " · " and the
            // title, allowing a prefixed display name.
            CaptureWindow[] sameTitle = samePath.Where(w => input.Name == w.Title || input.Name.EndsWith(" · " + w.Title, StringComparison.Ordinal)).ToArray();
            // A unique title match wins; otherwise the match must be the only window of that
            // executable. Example: three windows of the same executable with two titles matching
            // gives no unique title, and three path matches also fail, so the result is null.
            current = sameTitle.Length == 1 ? sameTitle[0] : samePath.Length == 1 ? samePath[0] : null;
        }
        if (current is null) return null;
        // The new approved set holds previously approved identities that still exist plus the
        // chosen window, de-duplicated by handle.
        CaptureWindow[] approved = windows.Where(w => input.WindowIdentities?.Contains(new CaptureWindowIdentity(w.Handle, w.ProcessId)) == true)
            .Append(current).DistinctBy(w => w.Handle).ToArray();
        // Without saved screen options, the refreshed options default to 30 fps with no cursor.
        return input with { Id = Guid.NewGuid(), DeviceId = $"window:{current.Handle}",
            Screen = current.Options(input.Screen?.Fps ?? 30, input.Screen?.Cursor ?? false),
            SelectedApplicationPath = current.ExecutablePath, ApprovedWindows = approved.Select(w => w.Handle).ToArray(),
            WindowIdentities = approved.Select(w => new CaptureWindowIdentity(w.Handle, w.ProcessId)).ToArray() };
    }
    /// <summary>
    /// The snapshot includes untitled and minimized windows, together with the current foreground
    /// handle.
    /// </summary>
    internal static (CaptureWindow[] Windows, long Foreground) WindowSnapshot() => (Windows(true, true), GetForegroundWindow().ToInt64());
    /// <summary>
    /// A window counts as approved when its handle and process id were stored or its executable is
    /// in ApplicationPaths. The choice order is the foreground window, then the saved handle, then
    /// the first approved window in enumeration order.
    /// </summary>
    internal static CaptureWindow? ChooseWindow(CaptureInput input, IEnumerable<CaptureWindow> windows, long foreground)
    {
        var approved = windows.Where(w => input.WindowIdentities?.Any(i => i.Handle == w.Handle && i.ProcessId == w.ProcessId) == true ||
            (w.ExecutablePath is not null && input.ApplicationPaths?.Contains(w.ExecutablePath, StringComparer.OrdinalIgnoreCase) == true)).ToArray();
        // Prefer the approved foreground surface: games typically split client/render/helper HWNDs.
        return approved.FirstOrDefault(w => w.Handle == foreground) ?? approved.FirstOrDefault(w => w.Handle == input.Screen?.WindowHandle) ?? approved.FirstOrDefault();
    }
    /// <summary>
    /// Window inputs are re-resolved on every refresh and throw IOException when no approved window
    /// is found; every other kind is refreshed through CaptureDisplays.
    /// </summary>
    public static ScreenCaptureOptions Refresh(CaptureInput input)
    {
        if (input.Kind == CaptureInputKind.Window)
        {
            // Deliberately do not fall back to its aspect/title: an executable may own multiple
            // surfaces, and aspect-only matching can retarget a minimized result to another UI.
            return (ResolveWindow(input) ?? throw new IOException(UiStrings.T("Das freigegebene Fenster ist nicht verfügbar oder minimiert.", "The approved window is unavailable or minimized."))).Options(input.Screen.Fps, input.Screen.Cursor);
        }
        return CaptureDisplays.Refresh(input.Screen);
    }
    /// <summary>
    /// Clamps the physical cursor to the monitor, with the right and bottom edge (X + Width)
    /// allowed, so a drag that leaves the monitor stops at its border.
    /// </summary>
    private static NativePoint Cursor(CaptureDisplay monitor)
    {
        GetPhysicalCursorPos(out NativePoint point);
        point.X = Math.Clamp(point.X, monitor.X, monitor.X + monitor.Width);
        point.Y = Math.Clamp(point.Y, monitor.Y, monitor.Y + monitor.Height);
        return point;
    }
    /// <summary>
    /// Shows an interactive overlay over the whole monitor for a left-button drag. Enter confirms a
    /// valid selection and Escape cancels. Returns null on cancel, on failed placement, or when the
    /// selection is smaller than 2x2.
    /// </summary>
    public static ScreenCaptureOptions PickRegion(CaptureDisplay monitor, int fps, bool cursor, Window? owner = null)
    {
        Window window = Overlay(true);
        window.Owner = owner;
        window.Width = monitor.Width; window.Height = monitor.Height;
        var canvas = new CaptureRegionSelection { PhysicalSize = new System.Windows.Size(monitor.Width, monitor.Height) };
        window.Content = canvas;
        // Shared state read and written by the event handlers below.
        NativePoint? anchor = null; ScreenCaptureOptions? result = null; bool dragging = false;

        void update()
        {
            if (anchor is null) return;
            NativePoint now = Cursor(monitor), start = anchor.Value;
            var virtualFrame = new System.Windows.Rect(monitor.X, monitor.Y, monitor.Width, monitor.Height);
            // The rectangle is computed in virtual-desktop coordinates and then shifted to
            // monitor-local coordinates for the canvas.
            System.Windows.Rect bounds = CaptureRegionSelection.Rectangle(new Point(start.X, start.Y), new Point(now.X, now.Y), virtualFrame);
            int left = (int)bounds.X, top = (int)bounds.Y, width = (int)bounds.Width, height = (int)bounds.Height;
            canvas.Selection = new System.Windows.Rect(left - monitor.X, top - monitor.Y, width, height);
            canvas.InvalidateVisual();
            // The options carry absolute coordinates plus insets from each monitor edge. Example:
            // monitor X=1920, Width=2560, left=2020, width=400 gives a left inset of 100 and a
            // right inset of 1920+2560-2020-400 = 2060.
            result = width >= 2 && height >= 2 ? new ScreenCaptureOptions(
                monitor.DeviceName, left, top, width, height, fps, cursor, true, 0, monitor.Handle != 0,
                monitor.Handle, left - monitor.X, top - monitor.Y,
                monitor.X + monitor.Width - left - width, monitor.Y + monitor.Height - top - height) : null;
        }

        // The anchor comes from the physical cursor, not the event position, and mouse capture
        // keeps move events arriving during the drag.
        canvas.MouseLeftButtonDown += (_, e) => { anchor = Cursor(monitor); dragging = true; canvas.CaptureMouse(); update(); e.Handled = true; };
        canvas.MouseMove += (_, _) => { if (dragging) update(); };
        // A release without a preceding press on the canvas is ignored apart from releasing
        // capture.
        canvas.MouseLeftButtonUp += (_, _) => { if (dragging) update(); dragging = false; canvas.ReleaseMouseCapture(); };
        // Enter closes the dialog only once a valid selection exists.
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) { result = null; window.DialogResult = false; } else if (e.Key == Key.Enter && result is not null) window.DialogResult = true; };
        window.Loaded += (_, _) =>
        {
            // The overlay is placed again after loading, and a failure there cancels the dialog.
            if (!Place(window, monitor.X, monitor.Y, monitor.Width, monitor.Height, false)) { result = null; window.DialogResult = false; return; }
            window.Activate();
        };
        // The overlay is placed before it is shown, so capture exclusion is applied first; on
        // failure the window is closed and null returned.
        if (!Place(window, monitor.X, monitor.Y, monitor.Width, monitor.Height, false)) { window.Close(); return null; }
        try { return window.ShowDialog() == true ? result : null; }
        finally { if (owner?.IsVisible == true) owner.Activate(); }
    }
    /// <summary>
    /// Reads the window rect under per-monitor DPI awareness so it compares directly with
    /// GetPhysicalCursorPos.
    /// </summary>
    private static bool PhysicalBounds(IntPtr handle, out Rect rect)
    {
        IntPtr previous = SetThreadDpiAwarenessContext(new IntPtr(-4));
        try { return GetWindowRect(handle, out rect); }
        finally { if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous); }
    }
    /// <summary>
    /// Polls every 35 ms and outlines the titled, non-minimized window under the cursor. A new left
    /// click returns that window, while Escape, cancellation or a placement failure returns null.
    /// </summary>
    public static async Task<CaptureWindow?> PickWindowAsync(CancellationToken token)
    {
        Window outline = Overlay();
        outline.Content = new System.Windows.Controls.Border { BorderBrush = System.Windows.Media.Brushes.Orange, BorderThickness = new Thickness(4) };
        outline.Width = 100; outline.Height = 100;
        try
        {
            // Selection needs the button seen released at least once, so a button already held
            // when picking starts does not choose a window.
            bool released = false;
            while (!token.IsCancellationRequested)
            {
                if ((GetAsyncKeyState(27) & 0x8000) != 0) return null;
                GetPhysicalCursorPos(out NativePoint point);
                // Picks the first window in enumeration order whose physical rect contains the
                // cursor; right and bottom edges are exclusive.
                CaptureWindow? candidate = Windows()
                    .FirstOrDefault(w => PhysicalBounds(new IntPtr(w.Handle), out Rect r) && point.X >= r.Left && point.X < r.Right && point.Y >= r.Top && point.Y < r.Bottom);
                if (candidate is not null && PhysicalBounds(new IntPtr(candidate.Handle), out Rect bounds))
                {
                    if (!Place(outline, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, true)) return null;
                    // After the first Show, the overlay is placed again with the same bounds.
                    if (!outline.IsVisible) { outline.Show(); Place(outline, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, true); }
                }
                else outline.Hide();
                bool down = (GetAsyncKeyState(1) & 0x8000) != 0;
                if (!down) released = true;
                if (released && down)
                {
                    while ((GetAsyncKeyState(1) & 0x8000) != 0) await Task.Delay(15, token);
                    return candidate;
                }
                // Cancellation during either delay throws OperationCanceledException, which is
                // caught below and turned into null.
                await Task.Delay(35, token);
            }
            return null;
        }
        catch (OperationCanceledException) { return null; }
        finally { outline.Close(); }
    }
    /// <summary>
    /// Field order matches the native POINT layout that GetPhysicalCursorPos writes.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
    /// <summary>
    /// Field order matches the native RECT layout used by GetWindowRect and GetClientRect.
    /// </summary>
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    private delegate bool WindowCallback(IntPtr window, IntPtr data);
    /// <summary>
    /// Closes every overlay in the group on Dispose and empties the list.
    /// </summary>
    private sealed class OverlayGroup : IDisposable
    {
        private List<Window> windows;
        public OverlayGroup(List<Window> windows) { this.windows = windows; }
        public void Dispose() { foreach (var w in windows) w.Close(); windows.Clear(); }
    }
    /// <summary>
    /// Only interactive overlays are activated on show and can take focus.
    /// </summary>
    private static System.Windows.Window Overlay(bool interactive=false) =>
        new() { WindowStyle = WindowStyle.None, AllowsTransparency=true, Background=System.Windows.Media.Brushes.Transparent, Topmost=true, ShowInTaskbar=false, ShowActivated=interactive, ResizeMode=ResizeMode.NoResize, Focusable=interactive, SizeToContent=SizeToContent.Manual };

    /// <summary>
    /// Creates the window handle under per-monitor DPI awareness and sets the exclusion display
    /// affinity. Returns false on Windows builds before 19041 or when affinity fails. Click-through
    /// adds the transparent and no-activate extended styles. The final SetWindowPos uses topmost
    /// (-1) and no-activate (0x0010), and its result is returned.
    /// </summary>
    private static bool Place(System.Windows.Window window,int x,int y,int width,int height,bool clickThrough)
    {
        var previous = SetThreadDpiAwarenessContext(new IntPtr(-4));
        IntPtr handle;
        try { handle = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle(); }
        finally { if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous); }
        // WDA_EXCLUDEFROMCAPTURE keeps the overlay out of captured frames.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10,0,19041,0) || !SetWindowDisplayAffinity(handle,0x11)) return false;
        if (clickThrough) SetWindowLong(handle,-20,GetWindowLong(handle,-20)|0x20|0x08000000);
        var context = SetThreadDpiAwarenessContext(new IntPtr(-4)); try { return SetWindowPos(handle,new IntPtr(-1),x,y,width,height,0x0010); }
        finally { if (context != IntPtr.Zero) SetThreadDpiAwarenessContext(context); }
    }
    /// <summary>
    /// Shows each monitor's number in a 78x38 label 90 pixels from the right edge and 12 from the
    /// top. Labels that fail placement are closed and left out; disposing the result closes the
    /// rest.
    /// </summary>
    public static IDisposable ShowMonitorNumbers()
    {
        var windows=new List<Window>();
        foreach(CaptureDisplay monitor in CaptureDisplays.List())
        {
            var window=Overlay(); window.Width=78; window.Height=38;
            window.Content=new System.Windows.Controls.Border{Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(205,20,24,32)),CornerRadius=new CornerRadius(6),Child=new System.Windows.Controls.TextBlock{Text=monitor.Number,Foreground=System.Windows.Media.Brushes.White,FontSize=22,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
            if(Place(window,monitor.X+monitor.Width-90,monitor.Y+12,78,38,true)){window.Show();Place(window,monitor.X+monitor.Width-90,monitor.Y+12,78,38,true);windows.Add(window);}else window.Close();
        }
        return new OverlayGroup(windows);
    }
}
