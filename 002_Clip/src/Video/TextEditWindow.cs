using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clip.Ui;

namespace Clip.Video;

/// Edit a video by its words: click words (or drag across them) to strike them out, long pauses too;
/// Save cuts those times from the video into a new file and hands it to onSaved.
public sealed class TextEditWindow : Window
{
    private sealed class Token(string text, double a, double b, bool pause)
    {
        public string Text = text; public double A = a, B = b; public bool Pause = pause, Cut;
        public TextBlock View = null!;
    }

    private sealed record Word(string w, double s, double e);   // Transcriber.SaveWords' shape

    private const double LongPause = 1.0;
    private readonly string _path;
    private readonly Func<string, Task> _onSaved;
    private readonly List<Token> _tokens = new();
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private bool? _painting;

    public TextEditWindow(string videoPath, Func<string, Task> onSaved)
    {
        _path = videoPath; _onSaved = onSaved;
        Theme.Dress(this);
        Title = Path.GetFileName(videoPath) + " — " + L.T("Edit by text…").TrimEnd('…');
        Width = 760; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var file = Path.ChangeExtension(videoPath, ".words.json");
        var words = File.Exists(file) ? JsonSerializer.Deserialize<List<Word>>(File.ReadAllText(file)) ?? [] : [];
        double end = 0;
        foreach (var w in words)
        {
            if (w.s - end >= LongPause) _tokens.Add(new Token($"⏸ {w.s - end:0.0} s", end, w.s, true));
            _tokens.Add(new Token(w.w, w.s, w.e, false));
            end = w.e;
        }
        var wrap = new WrapPanel { Margin = new Thickness(16) };
        foreach (var t in _tokens) wrap.Children.Add(t.View = View(t));
        var save = new Button { Content = L.T("Save"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(14, 5, 14, 5) };
        save.SetResourceReference(StyleProperty, "Primary");
        save.Click += async (_, _) => await SaveAsync();
        var clear = new Button { Content = L.T("Clear"), Padding = new Thickness(12, 5, 12, 5), ToolTip = "Keep every word" };
        clear.SetResourceReference(StyleProperty, "Secondary");
        clear.Click += (_, _) => { foreach (var t in _tokens) Set(t, false); };
        var bar = new DockPanel { Margin = new Thickness(16, 8, 16, 12) };
        DockPanel.SetDock(save, Dock.Right); DockPanel.SetDock(clear, Dock.Right);
        bar.Children.Add(save); bar.Children.Add(clear); bar.Children.Add(_status);
        var panel = new Border { Background = Theme.Brush("Panel"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        DockPanel.SetDock(panel, Dock.Bottom);
        Content = new DockPanel { Children = { panel, new ScrollViewer { Content = wrap } } };
        PreviewMouseLeftButtonUp += (_, _) => _painting = null;
        Status();
    }

    private TextBlock View(Token t)
    {
        var v = new TextBlock
        {
            Text = t.Text, FontSize = 16, Margin = new Thickness(0, 3, 7, 3), Cursor = Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent,
            ToolTip = $"{(int)(t.A / 60):00}:{t.A % 60:00.0}",
        };
        if (t.Pause) v.Foreground = Theme.Brush("Muted");
        v.MouseLeftButtonDown += (_, e) => { _painting = !t.Cut; Set(t, !t.Cut); e.Handled = true; };
        v.MouseEnter += (_, e) => { if (_painting is { } cut && e.LeftButton == MouseButtonState.Pressed) Set(t, cut); };
        return v;
    }

    private void Set(Token t, bool cut)
    {
        t.Cut = cut;
        t.View.TextDecorations = cut ? TextDecorations.Strikethrough : null;
        t.View.Opacity = cut ? 0.35 : 1;
        Status();
    }

    private void Status()
    {
        var cut = _tokens.Where(t => t.Cut).Sum(t => t.B - t.A);
        _status.Text = _tokens.Count == 0 ? "No word times for this video — use ✦ Enhance › Transcribe again."
            : cut > 0 ? $"{_tokens.Count(t => t.Cut)} cut · {cut:0.0} s shorter — Save makes a new video."
            : "Click a word or a pause (⏸) to cut it; drag across words to cut several.";
    }

    /// The video minus the struck-out times, rendered like Cut pauses.
    private async Task SaveAsync()
    {
        var cuts = _tokens.Where(t => t.Cut).OrderBy(t => t.A).ToList();
        if (cuts.Count == 0) { Status(); return; }
        var keep = new List<(double A, double B)>();
        double at = 0;
        foreach (var c in cuts) { if (c.A > at) keep.Add((at, c.A)); at = Math.Max(at, c.B); }
        keep.Add((at, double.MaxValue));
        IsEnabled = false;
        _status.Text = L.T("Rendering…");
        try
        {
            var outPath = await AutoZoom.CutAsync(_path, keep, " (edited)");
            await _onSaved(outPath);
            Close();
        }
        catch (Exception ex) { _status.Text = ex.Message; IsEnabled = true; }
    }
}
