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

    [StructLayout(LayoutKind.Sequential)] struct Rect { public int L, T, R, B; }
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, int attr, out Rect value, int size);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out Rect r);
}
