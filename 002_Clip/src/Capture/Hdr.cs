using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.DXGI;

namespace Clip.Capture;

/// <summary>
/// GDI reads an HDR desktop as washed-out SDR. Monitors in HDR mode are grabbed again through
/// Windows.Graphics.Capture as FP16 scRGB and tone-mapped at the monitor's SDR paper white.
/// </summary>
public static class Hdr
{
    public static async Task<BitmapSource> FixAsync(BitmapSource shot, Int32Rect virtualScreen)
    {
        var hdr = HdrMonitors();
        if (hdr.Count == 0 || !WgcSession.IsSupported) return shot;
        int w = shot.PixelWidth, h = shot.PixelHeight;
        var px = new byte[w * h * 4];
        (shot.Format == PixelFormats.Bgra32 ? shot : new FormatConvertedBitmap(shot, PixelFormats.Bgra32, null, 0)).CopyPixels(px, w * 4, 0);
        bool changed = false;
        foreach (var (mon, bounds, white) in hdr)
        {
            var f = await WgcSession.GrabFrameAsync(() => WgcSession.ForMonitor(mon), 1500, white);
            if (f == null) continue;
            int ox = bounds.X - virtualScreen.X, oy = bounds.Y - virtualScreen.Y;
            for (int y = 0; y < f.Height; y++)
            {
                int sy = oy + y; if (sy < 0 || sy >= h) continue;
                int x0 = Math.Max(0, ox), x1 = Math.Min(w, ox + f.Width);
                if (x1 <= x0) break;
                Buffer.BlockCopy(f.Pixels, (y * f.Width + x0 - ox) * 4, px, (sy * w + x0) * 4, (x1 - x0) * 4);
            }
            changed = true;
        }
        return changed ? ScreenCapture.Bitmap(px, w, h) : shot;
    }

    /// <summary>One row of FP16 scRGB (RGBA, 1.0 = 80 nits) to BGRA sRGB bytes; paperWhite in nits is drawn as white,
    /// brighter highlights roll off softly instead of clipping.</summary>
    public static void ToneMapRow(ReadOnlySpan<Half> src, Span<byte> dst, float paperWhite)
    {
        float scale = 80f / Math.Max(1f, paperWhite);
        for (int i = 0, n = Math.Min(src.Length / 4, dst.Length / 4); i < n; i++)
        {
            dst[i * 4 + 2] = Encode((float)src[i * 4] * scale);
            dst[i * 4 + 1] = Encode((float)src[i * 4 + 1] * scale);
            dst[i * 4] = Encode((float)src[i * 4 + 2] * scale);
            dst[i * 4 + 3] = 255;
        }
    }

    static byte Encode(float v)
    {
        if (!(v > 0)) return 0;                                             // negatives (out of sRGB gamut) and NaN
        const float knee = 0.8f;
        if (v > knee) v = knee + (1 - knee) * (1 - MathF.Exp(-(v - knee) / (1 - knee)));
        var s = v <= 0.0031308f ? 12.92f * v : 1.055f * MathF.Pow(v, 1 / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)(s * 255 + 0.5f), 0, 255);
    }

    /// <summary>Monitors whose output is in HDR (PQ / BT.2020), with absolute bounds and SDR white in nits.</summary>
    static List<(nint Monitor, Int32Rect Bounds, float White)> HdrMonitors()
    {
        var list = new List<(nint, Int32Rect, float)>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    using (output)
                    using (var o6 = output.QueryInterfaceOrNull<IDXGIOutput6>())
                    {
                        if (o6 == null) continue;
                        var d = o6.Description1;
                        if (d.ColorSpace != ColorSpaceType.RgbFullG2084NoneP2020) continue;
                        var r = d.DesktopCoordinates;
                        list.Add((d.Monitor, new Int32Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), SdrWhite(d.DeviceName)));
                    }
        return list;
    }

    /// <summary>The "SDR content brightness" of a display, through DisplayConfig (units of 1/1000 of 80 nits);
    /// 80 nits, scRGB's own white, when it can't be read.</summary>
    static float SdrWhite(string gdiName)
    {
        if (GetDisplayConfigBufferSizes(2, out var np, out var nm) != 0) return 80;       // QDC_ONLY_ACTIVE_PATHS
        var paths = new byte[np * 72]; var modes = new byte[nm * 64];
        if (QueryDisplayConfig(2, ref np, paths, ref nm, modes, 0) != 0) return 80;
        for (int i = 0; i < np; i++)
        {
            var name = Packet(1, 84, paths, i * 72);                                        // GET_SOURCE_NAME from sourceInfo
            if (DisplayConfigGetDeviceInfo(name) != 0) continue;
            if (!string.Equals(Encoding.Unicode.GetString(name, 20, 64).TrimEnd('\0'), gdiName, StringComparison.OrdinalIgnoreCase)) continue;
            var white = Packet(11, 24, paths, i * 72 + 20);                                 // GET_SDR_WHITE_LEVEL from targetInfo
            if (DisplayConfigGetDeviceInfo(white) == 0) return BitConverter.ToUInt32(white, 20) / 1000f * 80f;
        }
        return 80;
    }

    /// <summary>A DISPLAYCONFIG_DEVICE_INFO_HEADER (type, size, adapter LUID, id) copied from a path's source or target info.</summary>
    static byte[] Packet(int type, int size, byte[] paths, int at)
    {
        var b = new byte[size];
        BitConverter.TryWriteBytes(b.AsSpan(0), type); BitConverter.TryWriteBytes(b.AsSpan(4), size);
        Array.Copy(paths, at, b, 8, 12);                                                    // LUID adapterId + UINT32 id
        return b;
    }

    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out int paths, out int modes);
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref int np, byte[] paths, ref int nm, byte[] modes, nint topology);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(byte[] packet);
}
