using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
namespace Clip.Shell;

// IThumbnailProvider — returns the embedded PNG, scaled to the requested
// size, as an HBITMAP, the standard path Explorer uses to draw .clip files.
// CLSID: 6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C11.

[ComImport]
[Guid("e357fccd-a995-4576-b01f-234630154e96")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IThumbnailProvider
{
    void GetThumbnail(uint cx, out IntPtr hbitmap, out uint alphaType);
}

[ComVisible(true)]
[Guid("6D3A3F6E-2C1B-4C55-9B2E-6E3F2B7C1C11")]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ClipThumbnailProvider : IInitializeWithStream, IThumbnailProvider
{
    byte[] _png;
    // IInitializeWithStream — Shell hands us an IStream; we drain it to a
    // MemoryStream so ZipArchive (which needs Seek) can read it.
    public void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, uint grfMode)
    {
        using var ms = Package.Read(stream);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        var entry = zip.GetEntry("thumb.png");
        if (entry == null) return; // leaves _png null; GetThumbnail will fail with COMException
        using var s = entry.Open();
        var copy = new MemoryStream();
        s.CopyTo(copy);
        _png = copy.ToArray();
    }

    public void GetThumbnail(uint cx, out IntPtr hbitmap, out uint alphaType)
    {
        hbitmap = IntPtr.Zero;
        alphaType = 2; // WTSAT_ARGB
        if (_png == null)
            throw new COMException("No thumbnail", unchecked((int)0x80004005));
        using var inBmp = new Bitmap(new MemoryStream(_png));
        double scale = Math.Min(1.0, cx / (double)Math.Max(inBmp.Width, inBmp.Height));
        int w = Math.Max(1, (int)(inBmp.Width * scale));
        int h = Math.Max(1, (int)(inBmp.Height * scale));
        using var outBmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(outBmp)) {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(inBmp, 0, 0, w, h);
        }
        hbitmap = outBmp.GetHbitmap(System.Drawing.Color.FromArgb(0, 0, 0, 0));
    }
}
