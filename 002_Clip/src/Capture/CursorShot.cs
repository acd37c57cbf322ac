using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>The mouse pointer as it looks right now: its picture and where that picture's
/// top-left corner is, in absolute screen pixels (position minus hotspot).</summary>
public sealed class CursorShot
{
    public int X { get; init; }
    public int Y { get; init; }
    public BitmapSource Image { get; init; } = null!;

    /// <summary>Null when the pointer is hidden or can't be read.</summary>
    public static CursorShot? Capture()
    {
        var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref ci) || (ci.flags & 1) == 0 || ci.hCursor == 0) return null;   // CURSOR_SHOWING
        var icon = CopyIcon(ci.hCursor);
        if (icon == 0) return null;
        try
        {
            if (!GetIconInfo(icon, out var ii)) return null;
            if (ii.hbmMask != 0) DeleteObject(ii.hbmMask);
            if (ii.hbmColor != 0) DeleteObject(ii.hbmColor);
            var img = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            img.Freeze();
            return new CursorShot { X = ci.x - ii.xHotspot, Y = ci.y - ii.yHotspot, Image = img };
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException) { return null; }
        finally { DestroyIcon(icon); }
    }

    [StructLayout(LayoutKind.Sequential)] struct CURSORINFO { public int cbSize, flags; public nint hCursor; public int x, y; }
    [StructLayout(LayoutKind.Sequential)] struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public nint hbmMask, hbmColor; }
    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO ci);
    [DllImport("user32.dll")] static extern nint CopyIcon(nint h);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint h);
    [DllImport("user32.dll")] static extern bool GetIconInfo(nint h, out ICONINFO ii);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
}
