using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Clip.Ui;

/// The Prap mark, drawn in code: a rounded accent square with viewfinder corners and a dot, on a 32-unit grid.
public static class AppIcons
{
    /// Each corner of the viewfinder as x,y pairs.
    static readonly float[][] Corners = [[9, 14, 9, 9, 14, 9], [18, 9, 23, 9, 23, 14], [23, 18, 23, 23, 18, 23], [14, 23, 9, 23, 9, 18]];

    static System.Drawing.Color Accent(bool dark) => dark ? System.Drawing.Color.FromArgb(0x5B, 0x8C, 0xFF) : System.Drawing.Color.FromArgb(0x2F, 0x6B, 0xFF);

    public static ImageSource Mark(bool dark)
    {
        var a = Accent(dark);
        var lines = string.Concat(Corners.Select(c => $"M{c[0]},{c[1]} L{c[2]},{c[3]} L{c[4]},{c[5]} "));
        var g = new DrawingGroup();
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(a.R, a.G, a.B)), null, new RectangleGeometry(new Rect(0, 0, 32, 32), 8, 8)));
        g.Children.Add(new GeometryDrawing(null, new Pen(Brushes.White, 2.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse(lines)));
        g.Children.Add(new GeometryDrawing(Brushes.White, null, new EllipseGeometry(new Point(16, 16), 2.8, 2.8)));
        var img = new DrawingImage(g);
        img.Freeze();
        return img;
    }

    /// For window title bars and the sign-in window.
    public static ImageSource Window => Mark(Theme.IsDark);

    /// The notification-area icon at the system's small-icon size: a red dot while recording, and a short badge (a count) when given.
    public static System.Drawing.Icon Tray(bool recording, string? badge)
    {
        int size = Math.Max(16, System.Windows.Forms.SystemInformation.SmallIconSize.Width);
        using var bmp = new System.Drawing.Bitmap(size, size);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.ScaleTransform(size / 32f, size / 32f);
            using var body = new System.Drawing.Drawing2D.GraphicsPath();
            body.AddArc(0, 0, 14, 14, 180, 90); body.AddArc(18, 0, 14, 14, 270, 90); body.AddArc(18, 18, 14, 14, 0, 90); body.AddArc(0, 18, 14, 14, 90, 90);
            body.CloseFigure();
            using (var fill = new System.Drawing.SolidBrush(Accent(false))) g.FillPath(fill, body);
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.White, 3f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                foreach (var c in Corners) g.DrawLines(pen, new System.Drawing.PointF[] { new(c[0], c[1]), new(c[2], c[3]), new(c[4], c[5]) });
            g.FillEllipse(System.Drawing.Brushes.White, 13, 13, 6, 6);
            if (recording) { g.FillEllipse(System.Drawing.Brushes.White, 17, -1, 16, 16); g.FillEllipse(System.Drawing.Brushes.Red, 19, 1, 12, 12); }
            if (!string.IsNullOrEmpty(badge))
            {
                g.FillEllipse(System.Drawing.Brushes.Black, 14, 14, 18, 18);
                using var font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                var text = badge[..Math.Min(2, badge.Length)];
                var at = g.MeasureString(text, font);
                g.DrawString(text, font, System.Drawing.Brushes.White, 23 - at.Width / 2, 23 - at.Height / 2);
            }
        }
        // FromHandle doesn't own the handle: keep an owning copy and free the original.
        var h = bmp.GetHicon();
        try { using var tmp = System.Drawing.Icon.FromHandle(h); return (System.Drawing.Icon)tmp.Clone(); }
        finally { DestroyIcon(h); }
    }

    [DllImport("user32.dll")] static extern bool DestroyIcon(nint h);
}

/// Icon-and-label content for buttons built in code. The panel's Tag is the icon name, so tests find a button by its icon.
public static class Icons
{
    /// What shows when a name has no "Icon…" geometry in App.xaml.
    static readonly Geometry Placeholder = Geometry.Parse("M4,12 A8,8 0 1 1 20,12 A8,8 0 1 1 4,12 Z");

    public static object WithText(string icon, string text)
    {
        var key = "Icon" + (icon.Length == 0 ? "" : char.ToUpperInvariant(icon[0]) + icon[1..]);
        var path = new System.Windows.Shapes.Path { Data = Application.Current?.TryFindResource(key) as Geometry ?? Placeholder, Width = 15, Height = 15,
            Margin = new Thickness(0, 0, text.Length > 0 ? 9 : 0, 0), VerticalAlignment = VerticalAlignment.Center };
        path.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Tag = icon, Children = { path } };
        if (text.Length > 0) panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return panel;
    }
}
