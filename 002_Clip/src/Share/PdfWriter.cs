using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Clip.Share;

/// A PDF written by hand: one page per image, each a JPEG XObject (DCTDecode)
/// filling a page as large as the image at its own DPI.
public static class PdfWriter
{
    public static byte[] Images(IReadOnlyList<BitmapSource> pages)
    {
        var ms = new MemoryStream();
        var offsets = new List<long>();
        void W(string s) => ms.Write(Encoding.ASCII.GetBytes(s));
        void Obj(string dict, byte[]? stream = null)
        {
            offsets.Add(ms.Position);
            W($"{offsets.Count} 0 obj\n{dict}");
            if (stream != null) { W("\nstream\n"); ms.Write(stream); W("\nendstream"); }
            W("\nendobj\n");
        }
        W("%PDF-1.4\n");
        ms.Write([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);   // marks the file as binary
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj($"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 3 * i} 0 R"))}] >>");
        for (int i = 0; i < pages.Count; i++)
        {
            var img = pages[i];
            string w = F(img.PixelWidth * 72.0 / (img.DpiX > 1 ? img.DpiX : 72)), h = F(img.PixelHeight * 72.0 / (img.DpiY > 1 ? img.DpiY : 72));
            var jpeg = Jpeg(img);
            var content = Encoding.ASCII.GetBytes($"q {w} 0 0 {h} 0 0 cm /Im0 Do Q");
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /XObject << /Im0 {5 + 3 * i} 0 R >> >> /Contents {4 + 3 * i} 0 R >>");
            Obj($"<< /Length {content.Length} >>", content);
            Obj($"<< /Type /XObject /Subtype /Image /Width {img.PixelWidth} /Height {img.PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>", jpeg);
        }
        var xref = ms.Position;
        W($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) W($"{o:D10} 00000 n \n");
        W($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    static byte[] Jpeg(BitmapSource img)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = 90 };
        enc.Frames.Add(BitmapFrame.Create(Opaque(img)));
        using var m = new MemoryStream();
        enc.Save(m);
        return m.ToArray();
    }

    /// JPEG, BMP and PDF have no alpha: see-through pixels (rounded corners,
    /// shadows) go onto white instead of turning black. Always 3-channel Bgr24.
    internal static BitmapSource Opaque(BitmapSource img)
    {
        var dv = new DrawingVisual();
        var r = new Rect(0, 0, img.PixelWidth, img.PixelHeight);
        using (var dc = dv.RenderOpen()) { dc.DrawRectangle(Brushes.White, null, r); dc.DrawImage(img, r); }
        var rt = new RenderTargetBitmap(img.PixelWidth, img.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv);
        var bgr = new FormatConvertedBitmap(rt, PixelFormats.Bgr24, null, 0);
        bgr.Freeze();
        return bgr;
    }
}
