using System.Windows;
using Clip.Model;
using Clip.Render;

namespace Clip.Editor;

/// <summary>Where and when a picture was taken, as an ordinary text object in the bottom-left corner (the user can move or delete it).</summary>
public static class CaptureInfo
{
    public static Annotation Make(ClipDocument doc)
    {
        var m = doc.Meta;
        static string Cut(string s) => s.Length > 90 ? s[..89] + "…" : s;
        var lines = new[]
        {
            Cut(string.Join(" — ", new[] { m.App, m.WindowTitle }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct())),
            m.Url is { } u ? Cut(u) : "",
            (m.CapturedAt == default ? DateTime.Now : m.CapturedAt).ToString("f"),
        }.Where(s => s.Length > 0).ToList();
        var c = doc.Page.Crop ?? new Int32Rect(0, 0, doc.Original.PixelWidth, doc.Original.PixelHeight);
        var size = Math.Clamp(c.Width / 70.0, 12, 28);
        double x = c.X + size * 0.6, y = c.Y + c.Height - lines.Count * size * 1.35 - size * 0.6;
        // dark ink on a light corner, white on a dark one
        var (bg, _) = Renderer.Tones(doc.Original, new Int32Rect((int)x, (int)Math.Max(c.Y, y), (int)Math.Min(c.Width / 2.0, size * 25), (int)(lines.Count * size * 1.35)));
        var light = bg.R * 0.299 + bg.G * 0.587 + bg.B * 0.114 > 140;
        return new Annotation
        {
            Kind = ShapeKind.Text, Text = string.Join("\n", lines), FontSize = size, Color = light ? "#1F2328" : "#FFFFFF", Shadow = !light,
            X1 = x, Y1 = y, X2 = x + size * 25, Y2 = y + lines.Count * size * 1.35, Reason = "capture info",
        };
    }
}
