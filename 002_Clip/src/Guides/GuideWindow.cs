using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Guides;

/// The finished guide: title, intro and the numbered steps with their pictures; open its folder or page, or copy it as text.
public sealed class GuideWindow : Window
{
    public GuideWindow(Guide guide, IReadOnlyList<ClipDocument> docs, string folder)
    {
        Theme.Dress(this);
        Title = guide.Title + " — " + L.T("Guide");
        Width = 820; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var list = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        list.Children.Add(new TextBlock { Text = guide.Title, FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(guide.Intro))
            list.Children.Add(new TextBlock { Text = guide.Intro, FontSize = 14, Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap, Foreground = Theme.Brush("Muted") });
        for (int i = 0; i < docs.Count; i++)
        {
            var s = i < guide.Steps.Count ? guide.Steps[i] : new GuideStep();
            list.Children.Add(new TextBlock { Text = $"{i + 1}. {s.Instruction}", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 2), TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(s.Note))
                list.Children.Add(new TextBlock { Text = s.Note, Foreground = Theme.Brush("Muted"), TextWrapping = TextWrapping.Wrap });
            var pic = Picture(Path.Combine(folder, $"step-{i + 1}.png"), docs[i]);
            list.Children.Add(new Border
            {
                BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new Image { Source = pic, MaxWidth = Math.Min(pic.PixelWidth, 740), Stretch = Stretch.Uniform },
            });
        }
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush("Muted") };
        var html = Path.Combine(folder, "guide.html");
        var bar = new DockPanel { Margin = new Thickness(16, 8, 16, 12) };
        void Add(string text, string style, Action click)
        {
            var b = new Button { Content = L.T(text), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5) };
            b.SetResourceReference(StyleProperty, style);
            b.Click += (_, _) => click();
            DockPanel.SetDock(b, Dock.Right); bar.Children.Add(b);
        }
        Add("Open in browser", "Primary", () => Prompt.Shell(html));
        Add("Open folder", "Secondary", () => Prompt.Shell(folder));
        Add("Copy as text", "Secondary", () => status.Text = SafeClipboard.SetText(AsText(guide))
            ? L.T("Copied") : L.T("Couldn't reach the clipboard — try again in a moment."));
        bar.Children.Add(status);
        var panel = new Border { Background = Theme.Brush("Panel"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        DockPanel.SetDock(panel, Dock.Bottom);
        Content = new DockPanel { Children = { panel, new ScrollViewer { Content = list } } };
    }

    /// The written step picture (what the guide shows, redactions included); the capture itself if that is gone.
    static BitmapSource Picture(string file, ClipDocument doc)
    {
        if (!File.Exists(file)) return Renderer.Flatten(doc);
        var b = new BitmapImage();
        b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.UriSource = new Uri(file); b.EndInit(); b.Freeze();   // OnLoad: the folder stays deletable
        return b;
    }

    static string AsText(Guide g)
    {
        var t = new StringBuilder(g.Title).AppendLine().AppendLine();
        if (!string.IsNullOrWhiteSpace(g.Intro)) t.AppendLine(g.Intro).AppendLine();
        for (int i = 0; i < g.Steps.Count; i++)
        {
            var s = g.Steps[i];
            t.AppendLine($"{i + 1}. {s.Instruction}");
            if (!string.IsNullOrWhiteSpace(s.Note)) t.AppendLine("   " + s.Note);
        }
        return t.ToString().TrimEnd() + Environment.NewLine;
    }
}
