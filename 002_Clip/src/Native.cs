using System.Runtime.InteropServices;

namespace Clip;

/// The user32/dwmapi calls the capture code shares.
public static class Native
{
    public const int WM_HOTKEY = 0x0312;
    public const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out int processId);

    /// The window as seen on screen, in physical pixels: DWM's extended frame leaves out the invisible resize border
    /// that GetWindowRect includes (used when DWM has no answer).
    public static System.Drawing.Rectangle FrameBounds(nint hwnd)
    {
        if (DwmGetWindowAttribute(hwnd, 9 /* DWMWA_EXTENDED_FRAME_BOUNDS */, out var r, Marshal.SizeOf<Rect>()) != 0 && !GetWindowRect(hwnd, out r))
            return System.Drawing.Rectangle.Empty;
        return System.Drawing.Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
    }

    /// A low-level mouse hook (WH_MOUSE_LL) on the calling thread, which must pump messages; it only watches:
    /// every event goes on. The handler gets the message, the point and whether the event was injected.
    internal sealed class MouseHook : IDisposable
    {
        readonly HookProc _proc;
        nint _hook;
        public MouseHook(Action<int, int, int, bool> onMouse)
        {
            _proc = (int code, nint msg, ref MSLLHOOKSTRUCT m) => { if (code >= 0) onMouse((int)msg, m.x, m.y, (m.flags & 1) != 0); return CallNextHookEx(_hook, code, msg, ref m); };
            _hook = SetWindowsHookEx(14, _proc, GetModuleHandle(null), 0);
        }
        public void Dispose() { if (_hook != 0) UnhookWindowsHookEx(_hook); _hook = 0; }

        [StructLayout(LayoutKind.Sequential)] struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public nint extra; }
        delegate nint HookProc(int code, nint msg, ref MSLLHOOKSTRUCT m);
        [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint h);
        [DllImport("user32.dll")] static extern nint CallNextHookEx(nint h, int code, nint msg, ref MSLLHOOKSTRUCT m);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
    }

    [StructLayout(LayoutKind.Sequential)] struct Rect { public int L, T, R, B; }
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, int attr, out Rect value, int size);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out Rect r);
}
