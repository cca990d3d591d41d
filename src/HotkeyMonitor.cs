using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace TelveDor;

/// <summary>
/// A low-level keyboard hook that sees Ctrl pressed twice, alone, and Escape. Keys are passed
/// on, never swallowed.
/// </summary>
internal sealed class HotkeyMonitor : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    private const int VK_ESCAPE = 0x1B, VK_CONTROL = 0x11, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3;
    private const long DoubleTapMs = 400;

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? name);

    private readonly Action onDoubleCtrl;
    // Kept in a field: Windows calls it long after Start returns, and a collected delegate crashes.
    private readonly HookProc proc;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private IntPtr hook;
    private bool ctrlDown;
    private long lastCtrl;

    public Action? OnEscape { get; set; }

    public HotkeyMonitor(Action onDoubleCtrl)
    {
        this.onDoubleCtrl = onDoubleCtrl;
        proc = OnKey;
    }

    public bool Start()
    {
        hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
        return hook != IntPtr.Zero;
    }

    private IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var vk = Marshal.ReadInt32(lParam);
            var down = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
            if (vk is VK_CONTROL or VK_LCONTROL or VK_RCONTROL)
            {
                // A held key repeats its key-down; only the first one is a press.
                if (down && !ctrlDown)
                {
                    var now = Environment.TickCount64;
                    if (lastCtrl != 0 && now - lastCtrl <= DoubleTapMs)
                    {
                        lastCtrl = 0;
                        // The hook must return at once, so the action runs after it.
                        dispatcher.BeginInvoke(onDoubleCtrl);
                    }
                    else lastCtrl = now;
                }
                ctrlDown = down;
            }
            else if (down)
            {
                // Any other key between the two presses (Ctrl+C, say) is no double tap.
                lastCtrl = 0;
                if (vk == VK_ESCAPE && OnEscape is { } escape) dispatcher.BeginInvoke(escape);
            }
        }
        return CallNextHookEx(hook, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }
}
