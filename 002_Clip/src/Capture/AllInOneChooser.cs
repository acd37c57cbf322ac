using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Ui;

namespace Clip.Capture;

/// <summary>After an All-in-One pick: a small bar beside the area — picture, video or GIF, and from the
/// hold gesture also the remembered last seconds and a bug report.</summary>
public static class AllInOneChooser
{
    /// <summary>"Image", "Video", "Gif", "Last" or "Bug"; null when cancelled. area and pointer are absolute pixels.</summary>
    public static string? Ask(Int32Rect area, int backfillSeconds, System.Drawing.Point? pointer, bool fromHold)
    {
        string? choice = null;
        var w = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, Topmost = true,
            ShowInTaskbar = false, AllowsTransparency = true, Background = Brushes.Transparent, Left = -32000, Top = -32000, Title = "Prap",
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var keys = new Dictionary<Key, string>();
        void Add(string text, string tip, string value, Key key)
        {
            var b = new Button { Content = L.T(text), ToolTip = L.T(tip), Margin = new Thickness(3), Padding = new Thickness(12, 6, 12, 6) };
            b.SetResourceReference(FrameworkElement.StyleProperty, value == "Image" ? "Primary" : "Secondary");
            b.Click += (_, _) => { choice = value; w.Close(); };
            row.Children.Add(b); keys[key] = value;
        }
        Add("Image", "Take a screenshot of this area (I)", "Image", Key.I);
        Add("Video", "Record this area as a video (V)", "Video", Key.V);
        Add("GIF", "Record this area as an animated GIF (G)", "Gif", Key.G);
        if (fromHold && backfillSeconds > 0) Add($"Last {backfillSeconds} s", $"Save the last {backfillSeconds} seconds of this area as a GIF (L)", "Last", Key.L);
        if (fromHold) Add("Report a bug…", "Put a bug report together for this area (B)", "Bug", Key.B);
        row.Children.Add(new TextBlock { Text = "Esc", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) });
        w.Content = new Border { Background = new SolidColorBrush(Color.FromArgb(240, 28, 32, 36)), CornerRadius = new CornerRadius(10), Padding = new Thickness(6), Child = row };
        w.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) w.Close();
            else if (keys.TryGetValue(e.Key, out var v)) { choice = v; w.Close(); }
        };
        w.Loaded += (_, _) =>
        {
            // Under the area (or at the pointer), inside its monitor, in pixels.
            var dpi = VisualTreeHelper.GetDpi(w);
            int pw = (int)(w.ActualWidth * dpi.DpiScaleX), ph = (int)(w.ActualHeight * dpi.DpiScaleY);
            int cx = pointer?.X ?? area.X + area.Width / 2, below = pointer is { } p ? p.Y + 24 : area.Y + area.Height + 10;
            var m = ScreenCapture.MonitorAt(cx, area.Y + area.Height / 2);
            int y = below + ph <= m.Y + m.Height ? below : Math.Max(m.Y, area.Y + area.Height - ph - 10);
            ScreenCapture.PlacePixels(w, Math.Clamp(cx - pw / 2, m.X, Math.Max(m.X, m.X + m.Width - pw)), y);
            w.Activate();
        };
        w.ShowDialog();
        return choice;
    }
}
