using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>A top-level window; Bounds in pixels relative to the virtual screen.</summary>
public sealed class WindowInfo
{
    public nint Handle { get; init; }
    public string Title { get; init; } = "";
    public string App { get; init; } = "";
    public Rect Bounds { get; init; }
}

/// <summary>Where a capture came from: the foreground program and its window title.</summary>
public sealed class CaptureSource
{
    public string App { get; init; } = "";
    public string WindowTitle { get; init; } = "";
}

/// <summary>The desktop through GDI: physical pixels, Bgra32, frozen bitmaps.</summary>
public static class ScreenCapture
{
    public static Int32Rect VirtualScreen => new(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    public static BitmapSource CaptureVirtualScreen() => CaptureRect(VirtualScreen);

    /// <summary>A rectangle of the desktop in absolute screen pixels (layered windows included).</summary>
    public static BitmapSource CaptureRect(Int32Rect abs) => Bitmap(Grab(abs), abs.Width, abs.Height);

    internal static byte[] Grab(Int32Rect abs)
    {
        int w = Math.Max(1, abs.Width), h = Math.Max(1, abs.Height);
        var screen = GetDC(0); var mem = CreateCompatibleDC(screen);
        var bi = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        var dib = CreateDIBSection(screen, ref bi, 0, out var bits, 0, 0);
        var old = SelectObject(mem, dib);
        try
        {
            BitBlt(mem, 0, 0, w, h, screen, abs.X, abs.Y, 0x00CC0020 | 0x40000000);   // SRCCOPY | CAPTUREBLT
            var px = new byte[w * h * 4];
            Marshal.Copy(bits, px, 0, px.Length);
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;                          // GDI leaves alpha undefined
            return px;
        }
        finally { SelectObject(mem, old); DeleteObject(dib); DeleteDC(mem); ReleaseDC(0, screen); }
    }

    internal static BitmapSource Bitmap(byte[] px, int w, int h)
    {
        var b = BitmapSource.Create(Math.Max(1, w), Math.Max(1, h), 96, 96, PixelFormats.Bgra32, null, px, Math.Max(1, w) * 4);
        b.Freeze();
        return b;
    }

    /// <summary>A detached copy of part of a shot (clipped to it), so the full shot can be let go.</summary>
    public static BitmapSource Crop(BitmapSource shot, Int32Rect rect)
    {
        int x = Math.Clamp(rect.X, 0, shot.PixelWidth - 1), y = Math.Clamp(rect.Y, 0, shot.PixelHeight - 1);
        int w = Math.Clamp(rect.Width, 1, shot.PixelWidth - x), h = Math.Clamp(rect.Height, 1, shot.PixelHeight - y);
        BitmapSource src = shot.Format == PixelFormats.Bgra32 ? shot : new FormatConvertedBitmap(shot, PixelFormats.Bgra32, null, 0);
        var px = new byte[w * h * 4];
        src.CopyPixels(new Int32Rect(x, y, w, h), px, w * 4, 0);
        return Bitmap(px, w, h);
    }

    public static CaptureSource ForegroundSource()
    {
        var fg = GetForegroundWindow();
        return new CaptureSource { App = AppOf(fg), WindowTitle = TitleOf(fg) };
    }

    /// <summary>Visible, uncloaked top-level windows, top of the z-order first; popup menus are titled "Menu".</summary>
    public static List<WindowInfo> EnumerateWindows()
    {
        var vs = VirtualScreen;
        var list = new List<WindowInfo>();
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            if (DwmGetWindowAttribute(h, 14, out int cloaked, 4) == 0 && cloaked != 0) return true;   // DWMWA_CLOAKED
            var cls = new StringBuilder(64); GetClassName(h, cls, 64);
            var title = cls.ToString() == "#32768" ? "Menu" : TitleOf(h);
            if (title.Length == 0) return true;
            if (DwmGetWindowAttribute(h, 9, out RECT r, 16) != 0) GetWindowRect(h, out r);   // DWMWA_EXTENDED_FRAME_BOUNDS: no invisible borders
            var b = Rect.Intersect(new Rect(r.L - vs.X, r.T - vs.Y, Math.Max(0, r.R - r.L), Math.Max(0, r.B - r.T)), new Rect(0, 0, vs.Width, vs.Height));
            if (b.IsEmpty || b.Width < 8 || b.Height < 8) return true;
            list.Add(new WindowInfo { Handle = h, Title = title, App = AppOf(h), Bounds = b });
            return true;
        }, 0);
        return list;
    }

    internal static string TitleOf(nint h)
    {
        var sb = new StringBuilder(512);
        GetWindowText(h, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>The process name without ".exe", "" when it can't be read.</summary>
    internal static string AppOf(nint h)
    {
        GetWindowThreadProcessId(h, out int pid);
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; } catch { return ""; }
    }

    /// <summary>Moves a window to absolute screen pixels (WPF's Left/Top are DIPs of whichever monitor it is on).</summary>
    internal static void PlacePixels(Window w, int x, int y, int width = 0, int height = 0) =>
        SetWindowPos(new WindowInteropHelper(w).Handle, 0, x, y, width, height, width == 0 ? 0x15u : 0x14u);   // NOZORDER|NOACTIVATE (|NOSIZE)

    /// <summary>The bounds of the monitor at a point, absolute pixels.</summary>
    internal static Int32Rect MonitorAt(int x, int y)
    {
        var b = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(x, y)).Bounds;
        return new Int32Rect(b.X, b.Y, b.Width, b.Height);
    }

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; }
    delegate bool EnumProc(nint h, nint l);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] static extern nint GetDC(nint h);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint h, nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER bi, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern bool IsIconic(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out int pid);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hh, uint flags);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint h, int attr, out int v, int size);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint h, int attr, out RECT v, int size);
}
