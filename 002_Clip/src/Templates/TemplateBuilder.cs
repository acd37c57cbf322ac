using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Guides;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Templates;

/// Lays flattened captures out on one new picture; titles and labels stay Text annotations so the editor can change them.
public static class TemplateBuilder
{
    public static string[] Names { get; } = ["How-to sheet", "Before/after", "Comparison", "Feature card", "Bug report"];

    const double M = 48;
    const string Ink = "#1F2328", Muted = "#59636E", Accent = "#0969DA";

    public static ClipDocument Build(string template, List<ClipDocument> docs, string title)
    {
        if (docs.Count == 0) throw new ArgumentException("No captures to lay out.", nameof(docs));
        var flats = docs.Select(Renderer.Flatten).ToList();
        var s = new Sheet();
        double maxW = flats.Max(f => f.PixelWidth), maxH = flats.Max(f => f.PixelHeight), y;
        switch (Array.FindIndex(Names, n => n.Equals(template, StringComparison.OrdinalIgnoreCase)))
        {
            case 0:   // how-to sheet: numbered instruction over each picture, top to bottom
            {
                var cw = Math.Clamp(maxW, 640, 1200);
                y = s.Text(title, M, M, cw, 40, true) + 16;
                for (int i = 0; i < docs.Count; i++)
                {
                    y = s.Text($"{i + 1}. {GuideBuilder.Instruction(docs[i])}", M, y, cw, 24, true) + 8;
                    y = s.Pic(flats[i], M, y, cw, 760, false).Bottom + 32;
                }
                s.W = cw + 2 * M; s.H = y - 32 + M;
                break;
            }
            case 1:   // before/after: one capture = its original against its annotated version
            {
                BitmapSource before = docs.Count == 1 ? docs[0].Original : flats[0], after = flats[^1];
                double cw = Math.Min(800, Math.Max(before.PixelWidth, after.PixelWidth)), ch = Math.Min(800, Math.Max(before.PixelHeight, after.PixelHeight)), gap = 112;
                y = s.Text(title, M, M, 2 * cw + gap, 40, true) + 24;
                s.Text(L.T("Before"), M, y, cw, 28, true, "#CF222E");
                s.Text(L.T("After"), M + cw + gap, y, cw, 28, true, "#1A7F37");
                y += 52;
                s.Pic(before, M, y, cw, ch, true); s.Pic(after, M + cw + gap, y, cw, ch, true);
                s.Marks.Add(new Annotation { Kind = ShapeKind.Arrow, X1 = M + cw + 20, Y1 = y + ch / 2, X2 = M + cw + gap - 20, Y2 = y + ch / 2, Color = Accent, Stroke = 8, Reason = "template" });
                s.W = 2 * cw + gap + 2 * M; s.H = y + ch + M;
                break;
            }
            case 2:   // comparison: a labelled grid
            {
                int n = docs.Count, cols = n <= 3 ? n : (int)Math.Ceiling(Math.Sqrt(n)), rows = (n + cols - 1) / cols;
                double cw = Math.Min(n == 1 ? 1000 : n <= 3 ? 720 : 520, maxW), ch = Math.Min(flats.Max(f => f.PixelHeight * Math.Min(1, cw / f.PixelWidth)), cw * 1.2), gap = 32;
                var top = s.Text(title, M, M, cols * (cw + gap) - gap, 40, true) + 24;
                for (int i = 0; i < n; i++)
                {
                    double x = M + i % cols * (cw + gap), y0 = top + i / cols * (ch + 48 + gap);
                    s.Text(docs[i].DisplayTitle, x, y0, cw, 20, true);
                    s.Pic(flats[i], x, y0 + 40, cw, ch, true);
                }
                s.W = cols * (cw + gap) - gap + 2 * M; s.H = top + rows * (ch + 48 + gap) - gap + M;
                break;
            }
            case 3:   // feature card: big title, a line about it, the main picture, the rest as thumbnails
            {
                var cw = Math.Clamp(maxW, 800, 1200);
                y = s.Text(title, M, M, cw, 48, true) + 8;
                var m = docs[0].Meta;
                var about = !string.IsNullOrWhiteSpace(m.Ai.Caption) ? m.Ai.Caption! : string.Join(" — ", new[] { m.App, m.WindowTitle }.Where(t => t.Length > 0 && t != title));
                if (about.Length > 0) y = s.Text(about, M, y, cw, 22, false, Muted) + 8;
                y = s.Pic(flats[0], M, y + 16, cw, Math.Min(720, flats[0].PixelHeight * Math.Min(1, cw / flats[0].PixelWidth)), true).Bottom + 24;
                double tw = (cw - 3 * 24) / 4, th = tw * 0.66;
                for (int i = 1; i < flats.Count; i++)
                    s.Pic(flats[i], M + (i - 1) % 4 * (tw + 24), y + (i - 1) / 4 * (th + 24), tw, th, true);
                if (flats.Count > 1) y += (flats.Count + 2) / 4 * (th + 24);
                s.W = cw + 2 * M; s.H = y - 24 + M;
                break;
            }
            case 4:   // bug report: pictures left, the report's fields right, each field its own text
            {
                double lw = Math.Min(1000, maxW), rw = 460, gap = 40, x = M + lw + gap;
                y = s.Text(title, M, M, lw + gap + rw, 36, true) + 24;
                var yl = y;
                foreach (var f in flats) yl = s.Pic(f, M, yl, lw, 700, false).Bottom + 24;
                var m = docs[0].Meta;
                var env = string.Join("\n", new[] { m.App, m.WindowTitle, m.Url ?? "", m.CapturedAt == default ? "" : m.CapturedAt.ToString("yyyy-MM-dd HH:mm"),
                    Environment.OSVersion.VersionString, $"{docs[0].Original.PixelWidth} × {docs[0].Original.PixelHeight}" }.Where(t => t.Length > 0));
                var yr = y;
                foreach (var (head, body) in new[] {
                    (L.T("Steps to reproduce"), string.Join("\n", docs.Select((d, i) => $"{i + 1}. {GuideBuilder.Instruction(d)}"))),
                    (L.T("Expected"), L.T("(what should happen)")), (L.T("Actual"), L.T("(what happens instead)")), (L.T("Environment"), env) })
                {
                    yr = s.Text(head, x, yr, rw, 20, true, Accent) + 4;
                    yr = s.Text(body, x, yr, rw, 18) + 20;
                }
                s.W = lw + gap + rw + 2 * M; s.H = Math.Max(yl - 24, yr - 20) + M;
                break;
            }
            default: throw new ArgumentException("Unknown template: " + template, nameof(template));
        }
        var doc = new ClipDocument { Original = s.Render(), Meta = { App = "Prap", WindowTitle = title, CapturedAt = DateTime.Now, Tags = ["template", template.ToLowerInvariant()] } };
        doc.Page.Objects.AddRange(s.Marks);
        return doc;
    }

    /// The pictures to draw and the annotations to lay on top, in pixels of the new picture.
    private sealed class Sheet
    {
        public double W, H;
        public readonly List<Annotation> Marks = new();
        readonly List<(BitmapSource Img, Rect R)> _pics = new();

        /// A Text annotation, hard-wrapped to the width (the renderer draws the lines as given); returns its bottom.
        public double Text(string text, double x, double y, double w, double size, bool bold = false, string color = Ink)
        {
            var lines = Wrap(text, (int)Math.Max(8, w / (size * 0.55)));
            var bottom = y + lines.Count * size * 1.35;
            Marks.Add(new Annotation { Kind = ShapeKind.Text, X1 = x, Y1 = y, X2 = x + w, Y2 = bottom, Text = string.Join("\n", lines), FontSize = size, Bold = bold, Color = color, Reason = "template" });
            return bottom;
        }

        /// Fits the picture into the cell (never enlarged), left-aligned or centred; returns where it went.
        public Rect Pic(BitmapSource b, double x, double y, double cw, double ch, bool centre)
        {
            var k = Math.Min(1, Math.Min(cw / b.PixelWidth, ch / b.PixelHeight));
            double w = b.PixelWidth * k, h = b.PixelHeight * k;
            var r = new Rect(centre ? x + (cw - w) / 2 : x, centre ? y + (ch - h) / 2 : y, w, h);
            _pics.Add((b, r));
            return r;
        }

        public BitmapSource Render()
        {
            var v = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
            var line = new Pen(new SolidColorBrush(Color.FromRgb(0xD0, 0xD7, 0xDE)), 1);
            line.Freeze();
            using (var dc = v.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xF6, 0xF8, 0xFA)), null, new Rect(0, 0, W, H));
                foreach (var (img, r) in _pics)
                {
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x22, 0, 0, 0)), null, new Rect(r.X + 3, r.Y + 4, r.Width, r.Height));   // soft drop shadow
                    dc.DrawImage(img, r);
                    dc.DrawRectangle(null, line, Rect.Inflate(r, 0.5, 0.5));
                }
            }
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(W), (int)Math.Ceiling(H), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            bmp.Freeze();
            return bmp;
        }

        static List<string> Wrap(string text, int max)
        {
            var lines = new List<string>();
            foreach (var para in text.Replace("\r", "").Split('\n'))
            {
                var cur = "";
                foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (cur.Length > 0 && cur.Length + 1 + word.Length > max) { lines.Add(cur); cur = ""; }
                    cur = cur.Length == 0 ? word : cur + " " + word;
                }
                lines.Add(cur);
            }
            return lines;
        }
    }
}
