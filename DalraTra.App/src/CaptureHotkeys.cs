using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace DalraTra.App;

/// <summary>
/// System-wide shortcuts for the armed capture session (RegisterHotKey on the studio window), so
/// recording can be paused or ended while another application has the focus.
/// </summary>
internal sealed class CaptureHotkeys : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    private const int HotkeyMessage = 0x0312;
    private const uint NoRepeat = 0x4000;
    /// <summary>The commands this class binds; the index is the hotkey id.</summary>
    private static readonly string[] Commands = ["CapturePlay", "CaptureEnd"];

    private readonly HwndSource source;
    private readonly Action<string> command;
    private readonly List<int> registered = [];
    private readonly List<string> failures = [];
    private bool disposed;

    /// <summary>Commands whose gesture is unassigned, unreadable or already taken by another program.</summary>
    public IReadOnlyCollection<string> Failures => failures;

    private CaptureHotkeys(HwndSource source, Action<string> command)
    {
        this.source = source;
        this.command = command;
        source.AddHook(Hook);
    }

    public static CaptureHotkeys Attach(Window owner, Action<string> command) =>
        new(HwndSource.FromHwnd(new WindowInteropHelper(owner).EnsureHandle()), command);

    /// <summary>Registers each capture command under the gesture the keymap gives it.</summary>
    public void Bind(Func<string, string> gesture)
    {
        Release();
        failures.Clear();
        for (int id = 0; id < Commands.Length; id++)
        {
            string text = gesture(Commands[id]);
            KeyGesture? parsed = null;
            try { if (text.Length > 0) parsed = new KeyGestureConverter().ConvertFromInvariantString(text) as KeyGesture; }
            catch (NotSupportedException) { }
            // WPF's ModifierKeys use the same bits as MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.
            if (parsed is null || !RegisterHotKey(source.Handle, id, (uint)parsed.Modifiers | NoRepeat,
                    (uint)KeyInterop.VirtualKeyFromKey(parsed.Key)))
            {
                failures.Add(Commands[id]);
                continue;
            }
            registered.Add(id);
        }
    }

    private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == HotkeyMessage && registered.Contains((int)wParam))
        {
            handled = true;
            command(Commands[(int)wParam]);
        }
        return 0;
    }

    private void Release()
    {
        foreach (int id in registered) UnregisterHotKey(source.Handle, id);
        registered.Clear();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Release();
        source.RemoveHook(Hook);
    }
}
