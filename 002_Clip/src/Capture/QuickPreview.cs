using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Capture;

/// <summary>A small card in the corner with the new capture: open it, copy it or throw it away.
/// It goes by itself after a while unless the pointer rests on it.</summary>
public sealed class QuickPreview : Window
{
    readonly DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(8) };

    QuickPreview(CaptureService service, ClipDocument doc, string? savedAt)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; Title = "Prap";
        Theme.Dress(this);
        var flat = Renderer.Flatten(doc);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        void Add(string text, string style, Action a)
        {
            var b = new Button { Content = L.T(text), Margin = new Thickness(6, 0, 0, 0) };
            b.SetResourceReference(StyleProperty, style);
            b.Click += (_, _) => a();
            buttons.Children.Add(b);
        }
        Add("Open in editor", "Primary", () => { Close(); service.OpenEditor(doc).Activate(); });
        Add("Copy", "Secondary", () =>
            Toast.Show(SafeClipboard.SetImage(flat) ? "Copied — paste with Ctrl+V." : "Couldn't reach the clipboard (another app is using it) — try again in a moment."));
        Add("Delete", "Secondary", () =>
        {
            Close();
            // To the Recycle Bin, with its picture beside it, as the library deletes.
            if (savedAt != null)
                foreach (var f in new[] { AppPaths.PictureOf(savedAt), savedAt })
                    if (f != null && File.Exists(f))
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            service.Library.Remove(doc.Meta.Id);
            Toast.Show("Capture deleted.");
        });
        var border = new Border { Padding = new Thickness(10), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Child = new StackPanel { Children = { new Image { Source = flat, MaxWidth = 320, MaxHeight = 200, Stretch = Stretch.Uniform }, buttons } } };
        border.SetResourceReference(Border.BackgroundProperty, "Panel"); border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = border;
        Loaded += (_, _) => { var wa = Theme.WorkArea(); Left = wa.Right - ActualWidth - 16; Top = wa.Bottom - ActualHeight - 16; };
        _life.Tick += (_, _) => { if (!IsMouseOver) Close(); };
        _life.Start();
        Closed += (_, _) => _life.Stop();
    }

    public static QuickPreview Show(CaptureService service, ClipDocument doc, string? savedAt)
    {
        var w = new QuickPreview(service, doc, savedAt);
        w.Show();
        return w;
    }
}
