using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Clip.Model;

namespace Clip.Render;

/// <summary>The one picture every export, copy, share and thumbnail uses: the cropped original, every object, then the effects.
/// Everything is drawn at 96 DPI, so one drawing unit is one pixel of the original.</summary>
public static class Renderer
{
    static readonly Brush Shade = Frozen(new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)));
    static readonly Brush Frame = Frozen(new SolidColorBrush(Color.FromRgb(0x30, 0x34, 0x3A)));
    static readonly Brush Mark = Frozen(new SolidColorBrush(Color.FromArgb(80, 128, 128, 128)));
    static readonly ConditionalWeakTable<Annotation, Tuple<string, BitmapSource>> Masks = new();
    static readonly ConditionalWeakTable<string, BitmapSource> Decoded = new();

    /// <summary>Sizes the effects add around a w×h picture; Flatten and OutputSize share them.</summary>
    readonly record struct Layout(int W, int H, double Border, double Margin, double Radius, double Caption, double Font, double Tooth);

    static Layout Measure(ClipDocument doc)
    {
        var c = CropOf(doc); var fx = doc.Page.Effects; double m = Math.Min(c.Width, c.Height), font = Math.Clamp(c.Width / 45.0, 13, 40);
        return new(c.Width, c.Height, fx.Border ? Math.Clamp(Math.Round(m / 150), 3, 12) : 0, fx.Shadow ? Math.Clamp(Math.Round(m / 30), 10, 40) : 0,
            fx.Rounded ? Math.Clamp(m / 40, 6, 24) : 0, string.IsNullOrWhiteSpace(fx.Caption) ? 0 : Math.Round(font * 2.2), font, Math.Clamp(m / 60, 5, 14));
    }

    public static Size OutputSize(ClipDocument doc)
    {
        var l = Measure(doc);
        return new Size(l.W + 2 * (l.Border + l.Margin), l.H + l.Caption + 2 * (l.Border + l.Margin));
    }

    public static BitmapSource Flatten(ClipDocument doc)
    {
        var c = CropOf(doc); var fx = doc.Page.Effects; var l = Measure(doc);
        BitmapSource page = Draw(c.Width, c.Height, dc => { dc.PushTransform(new TranslateTransform(-c.X, -c.Y)); DrawPage(dc, doc); dc.Pop(); });
        if (!fx.Border && !fx.Shadow && !fx.Rounded && !fx.TornEdge && !fx.Grayscale && string.IsNullOrWhiteSpace(fx.Watermark) && l.Caption == 0) return page;
        if (fx.Grayscale) page = Frozen(new FormatConvertedBitmap(page, PixelFormats.Gray8, null, 0));

        var size = OutputSize(doc); double b = l.Border, w = l.W, h = l.H, cw = w + 2 * b, ch = h + l.Caption + 2 * b;
        var card = new DrawingVisual { Offset = new Vector(l.Margin, l.Margin) };
        if (fx.Shadow) card.Effect = new DropShadowEffect { BlurRadius = l.Margin, ShadowDepth = l.Margin / 3, Direction = 300, Opacity = 0.45 };
        using (var dc = card.RenderOpen())
        {
            Geometry outline = new RectangleGeometry(new Rect(0, 0, cw, ch), l.Radius, l.Radius);
            if (fx.TornEdge) outline = Geometry.Combine(outline, Torn(cw, ch, l.Tooth), GeometryCombineMode.Intersect, null);
            dc.PushClip(outline);
            dc.DrawRectangle(b > 0 ? Frame : Brushes.White, null, new Rect(0, 0, cw, ch));
            dc.PushClip(new RectangleGeometry(new Rect(b, b, w, h + l.Caption), Math.Max(0, l.Radius - b), Math.Max(0, l.Radius - b)));
            dc.DrawImage(page, new Rect(b, b, w, h));
            if (!string.IsNullOrWhiteSpace(fx.Watermark))
            {
                var t = Text(fx.Watermark!, Math.Max(12, Math.Min(w, h) / 7), Mark, true);
                dc.PushTransform(new RotateTransform(-30, b + w / 2, b + h / 2));
                dc.DrawText(t, new Point(b + (w - t.Width) / 2, b + (h - t.Height) / 2));
                dc.Pop();
            }
            if (l.Caption > 0)
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(b, b + h, w, l.Caption));
                var t = Text(fx.Caption!, l.Font, Brushes.Black, false);
                t.MaxTextWidth = Math.Max(10, w - l.Font); t.MaxLineCount = 1; t.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(t, new Point(b + Math.Max(l.Font / 2, (w - t.Width) / 2), b + h + (l.Caption - t.Height) / 2));
            }
            dc.Pop(); dc.Pop();
        }
        var root = new ContainerVisual(); root.Children.Add(card);
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root); rtb.Freeze();
        return rtb;
    }

    /// <summary>The original (uncropped, in its own pixel coordinates) with every object but <paramref name="skip"/> (the one being typed in).</summary>
    internal static void DrawPage(DrawingContext dc, ClipDocument doc, Annotation? skip = null)
    {
        dc.DrawImage(doc.Original, new Rect(0, 0, doc.Original.PixelWidth, doc.Original.PixelHeight));
        foreach (var a in doc.Page.Objects) if (a != skip) DrawObject(dc, a, doc.Original);
    }

    internal static void DrawObject(DrawingContext dc, Annotation a, BitmapSource src)
    {
        var flat = a.Kind is ShapeKind.Redact or ShapeKind.Simplify;
        dc.PushOpacity(flat ? 1 : Math.Clamp(a.Opacity, 0.05, 1));
        if (a.Shadow && !flat && a.Kind != ShapeKind.Cursor)
        {
            var o = Math.Max(2, a.Stroke * 0.6);
            dc.PushTransform(new TranslateTransform(o, o)); Paint(dc, a, src, Shade); dc.Pop();
        }
        Paint(dc, a, src, null);
        dc.Pop();
    }

    static void Paint(DrawingContext dc, Annotation a, BitmapSource src, Brush? shade)
    {
        var brush = shade ?? BrushOf(a.Color); var r = Bounds(a);
        switch (a.Kind)
        {
            case ShapeKind.Arrow:
                Point p1 = new(a.X1, a.Y1), p2 = new(a.X2, a.Y2); var v = p2 - p1; var len = v.Length;
                if (len < 1) break;
                v /= len; var head = Math.Min(len, Math.Max(10, a.Stroke * 3.5)); var n = new Vector(-v.Y, v.X) * head * 0.45; var bas = p2 - v * head;
                dc.DrawLine(new Pen(brush, a.Stroke) { StartLineCap = PenLineCap.Round }, p1, bas + v);
                var tip = new StreamGeometry();
                using (var g = tip.Open()) { g.BeginFigure(p2, true, true); g.PolyLineTo(new[] { bas + n, bas - n }, true, true); }
                dc.DrawGeometry(brush, null, tip);
                break;
            case ShapeKind.Rect:
                dc.DrawRectangle(null, new Pen(brush, a.Stroke) { LineJoin = PenLineJoin.Round }, r);
                break;
            case ShapeKind.Text:
                dc.DrawText(TextOf(a, brush), new Point(a.X1, a.Y1));
                break;
            case ShapeKind.Stamp:
                var s = Text(string.IsNullOrEmpty(a.Glyph) ? "✔" : a.Glyph!, Math.Max(8, Math.Min(r.Width, r.Height) * 0.8), brush, a.Bold, "Segoe UI Symbol, Segoe UI Emoji");
                dc.DrawText(s, new Point(r.X + (r.Width - s.Width) / 2, r.Y + (r.Height - s.Height) / 2));
                break;
            case ShapeKind.Image or ShapeKind.Cursor:
                if (shade != null) dc.DrawRectangle(shade, null, r);
                else if (Decode(a.Data) is { } img) dc.DrawImage(img, r);
                break;
            case ShapeKind.Redact when a.Redact == RedactStyle.Blackout:
                dc.DrawRectangle(Brushes.Black, null, r);
                break;
            case ShapeKind.Redact or ShapeKind.Simplify:
                if (Masked(a, src) is { } m) dc.DrawImage(m.Image, m.Rect);
                if (a.Kind == ShapeKind.Simplify)
                {
                    var bh = Math.Max(3, r.Height * 0.45);
                    dc.DrawRoundedRectangle(brush, null, new Rect(r.X + 2, r.Y + (r.Height - bh) / 2, Math.Max(1, r.Width - 4), bh), bh / 2, bh / 2);
                }
                break;
        }
    }

    /// <summary>Where an object sits, in original pixels (text is measured).</summary>
    internal static Rect Bounds(Annotation a)
    {
        if (a.Kind != ShapeKind.Text) return new Rect(new Point(a.X1, a.Y1), new Point(a.X2, a.Y2));
        var t = TextOf(a, Brushes.Black);
        return new Rect(a.X1, a.Y1, t.WidthIncludingTrailingWhitespace, t.Height);
    }

    /// <summary>Background (the average of the frame) and ink (the pixel farthest from it) of a region.</summary>
    internal static (Color Bg, Color Fg) Tones(BitmapSource src, Int32Rect r)
    {
        r = Clamp(r, src);
        if (r.Width < 1 || r.Height < 1) return (Colors.White, Colors.Black);
        var p = Pixels(src, r); int w = r.Width, h = r.Height, n = 0; long sb = 0, sg = 0, sr = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x += y == 0 || y == h - 1 || x == w - 1 ? 1 : w - 1)
            { var i = (y * w + x) * 4; sb += p[i]; sg += p[i + 1]; sr += p[i + 2]; n++; }
        var bg = Color.FromRgb((byte)(sr / n), (byte)(sg / n), (byte)(sb / n)); var fg = bg; var best = -1;
        for (int i = 0; i < p.Length; i += 4)
        {
            var d = Math.Abs(p[i] - bg.B) + Math.Abs(p[i + 1] - bg.G) + Math.Abs(p[i + 2] - bg.R);
            if (d > best) { best = d; fg = Color.FromRgb(p[i + 2], p[i + 1], p[i]); }
        }
        return (bg, fg);
    }

    /// <summary>The region painted over from its surroundings (each pixel blends the left/right and top/bottom neighbours).</summary>
    internal static BitmapSource Fill(BitmapSource src, Int32Rect r)
    {
        r = Clamp(r, src);
        var o = Clamp(new Int32Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), src); var p = Pixels(src, o);
        int W = o.Width, H = o.Height, x0 = r.X - o.X, y0 = r.Y - o.Y; var q = new byte[r.Width * r.Height * 4];
        byte At(int x, int y, int c) => p[(Math.Clamp(y, 0, H - 1) * W + Math.Clamp(x, 0, W - 1)) * 4 + c];
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
            {
                double tx = (x + 1.0) / (r.Width + 1), ty = (y + 1.0) / (r.Height + 1);
                for (int c = 0; c < 4; c++)
                    q[(y * r.Width + x) * 4 + c] = (byte)(((1 - tx) * At(x0 - 1, y0 + y, c) + tx * At(x0 + r.Width, y0 + y, c)
                                                          + (1 - ty) * At(x0 + x, y0 - 1, c) + ty * At(x0 + x, y0 + r.Height, c)) / 2);
            }
        return Bmp(r.Width, r.Height, q);
    }

    internal static Int32Rect Clamp(Int32Rect r, BitmapSource s)
    {
        int x1 = Math.Clamp(r.X, 0, s.PixelWidth), y1 = Math.Clamp(r.Y, 0, s.PixelHeight);
        int x2 = Math.Clamp(r.X + r.Width, 0, s.PixelWidth), y2 = Math.Clamp(r.Y + r.Height, 0, s.PixelHeight);
        return new Int32Rect(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
    }

    static Int32Rect CropOf(ClipDocument doc)
    {
        var all = new Int32Rect(0, 0, doc.Original.PixelWidth, doc.Original.PixelHeight);
        return doc.Page.Crop is { } c && Clamp(c, doc.Original) is { Width: > 0, Height: > 0 } k ? k : all;
    }

    /// <summary>Pixelated, blurred or filled-in copy of what the object covers; kept until the object or the picture changes.</summary>
    static (BitmapSource Image, Rect Rect)? Masked(Annotation a, BitmapSource src)
    {
        var b = Bounds(a);
        var r = Clamp(new Int32Rect((int)Math.Floor(b.X), (int)Math.Floor(b.Y), (int)Math.Ceiling(b.Width), (int)Math.Ceiling(b.Height)), src);
        if (r.Width < 1 || r.Height < 1) return null;
        var key = $"{r.X},{r.Y},{r.Width},{r.Height},{a.Kind},{a.Redact},{RuntimeHelpers.GetHashCode(src)}";
        if (!Masks.TryGetValue(a, out var hit) || hit.Item1 != key)
        {
            var img = a.Kind == ShapeKind.Simplify ? Fill(src, r)
                    : Bmp(r.Width, r.Height, a.Redact == RedactStyle.Blur ? Blur(Pixels(src, r), r.Width, r.Height) : Pixelate(Pixels(src, r), r.Width, r.Height));
            Masks.AddOrUpdate(a, hit = Tuple.Create(key, img));
        }
        return (hit.Item2, new Rect(r.X, r.Y, r.Width, r.Height));
    }

    static byte[] Pixelate(byte[] p, int w, int h)
    {
        var k = Math.Clamp(Math.Min(w, h) / 3, 8, 24); var o = new byte[p.Length];
        for (int by = 0; by < h; by += k)
            for (int bx = 0; bx < w; bx += k)
            {
                int ex = Math.Min(w, bx + k), ey = Math.Min(h, by + k), n = (ex - bx) * (ey - by); var s = new long[4];
                for (int y = by; y < ey; y++) for (int x = bx; x < ex; x++) for (int c = 0; c < 4; c++) s[c] += p[(y * w + x) * 4 + c];
                for (int y = by; y < ey; y++) for (int x = bx; x < ex; x++) for (int c = 0; c < 4; c++) o[(y * w + x) * 4 + c] = (byte)(s[c] / n);
            }
        return o;
    }

    /// <summary>Three passes of a box blur each way: close to a Gaussian, strong enough that text can't be read back.</summary>
    static byte[] Blur(byte[] p, int w, int h)
    {
        var r = Math.Clamp(Math.Min(w, h) / 4, 4, 30);
        for (int pass = 0; pass < 3; pass++) { p = Box(p, w, h, r, true); p = Box(p, w, h, r, false); }
        return p;
    }

    static byte[] Box(byte[] p, int w, int h, int r, bool across)
    {
        var o = new byte[p.Length]; int len = across ? w : h, lines = across ? h : w;
        for (int l = 0; l < lines; l++)
            for (int c = 0; c < 4; c++)
            {
                int At(int i) => across ? (l * w + Math.Clamp(i, 0, w - 1)) * 4 + c : (Math.Clamp(i, 0, h - 1) * w + l) * 4 + c;
                int s = 0;
                for (int i = -r; i <= r; i++) s += p[At(i)];
                for (int i = 0; i < len; i++) { o[At(i)] = (byte)(s / (2 * r + 1)); s += p[At(i + r + 1)] - p[At(i - r)]; }
            }
        return o;
    }

    /// <summary>A jagged bottom edge; the teeth vary by a fixed hash so the same picture always tears the same way.</summary>
    static Geometry Torn(double w, double h, double t)
    {
        var pts = new List<Point> { new(w, 0), new(w, h - t) };
        for (int i = 1; i * t < w; i++)
        {
            var k = Math.Abs(Math.Sin(i * 12.9898) * 43758.5453) % 1;
            pts.Add(new Point(w - i * t, h - t * (i % 2 == 0 ? 0.9 + 0.6 * k : 0.1 + 0.4 * k)));
        }
        pts.Add(new Point(0, h - t)); pts.Add(new Point(0, 0));
        var g = new StreamGeometry();
        using (var c = g.Open()) { c.BeginFigure(new Point(0, 0), true, true); c.PolyLineTo(pts, true, true); }
        return g;
    }

    static BitmapSource Draw(int w, int h, Action<DrawingContext> paint)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) paint(dc);
        var rtb = new RenderTargetBitmap(Math.Max(1, w), Math.Max(1, h), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv); rtb.Freeze();
        return rtb;
    }

    static FormattedText TextOf(Annotation a, Brush b) => Text(string.IsNullOrEmpty(a.Text) ? " " : a.Text!, Math.Max(1, a.FontSize), b, a.Bold);

    static FormattedText Text(string s, double size, Brush b, bool bold, string family = "Segoe UI") =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), size, b, 1.0);

    static Brush BrushOf(string color)
    {
        try { return Frozen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color))); }
        catch (FormatException) { return Brushes.Red; }
    }

    static BitmapSource? Decode(string? data)
    {
        if (string.IsNullOrEmpty(data)) return null;
        if (Decoded.TryGetValue(data, out var hit)) return hit;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(Convert.FromBase64String(data)); bi.EndInit(); bi.Freeze();
            Decoded.AddOrUpdate(data, bi);
            return bi;
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or IOException) { return null; }   // a damaged object is left out, not the page
    }

    static byte[] Pixels(BitmapSource src, Int32Rect r)
    {
        var b = new byte[r.Width * r.Height * 4];
        new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0).CopyPixels(r, b, r.Width * 4, 0);
        return b;
    }

    internal static BitmapSource Bmp(int w, int h, byte[] px) => Frozen(BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4));

    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
