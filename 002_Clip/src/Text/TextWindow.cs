using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clip.Ai;
using Clip.Library;
using Clip.Ui;

namespace Clip.Text;

/// A plain text editor for grabbed or typed text, titled by where the text came from.
public sealed class TextWindow : Window
{
    private readonly TextBox _box;
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly string _origin;
    private string? _path;

    public TextWindow(string text, string origin, IAiService ai, string? path)
    {
        _origin = origin; _path = path;
        Theme.Dress(this);
        Title = L.T(origin);
        Width = 720; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _box = new TextBox
        {
            Text = text, AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), FontSize = 14,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(0), Padding = new Thickness(12),
        };
        _status.Foreground = Theme.Brush("Muted");
        var bar = new DockPanel { Margin = new Thickness(16, 8, 16, 12) };
        void Add(string label, string tip, string style, RoutedEventHandler click)
        {
            var b = new Button { Content = L.T(label), ToolTip = L.T(tip), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5) };
            b.SetResourceReference(StyleProperty, style);
            b.Click += click;
            DockPanel.SetDock(b, Dock.Right); bar.Children.Add(b);
        }
        Add("Save", "Save as a text file (Ctrl+S)", "Primary", (_, _) => Save());
        Add("Copy all", "Copy everything to the clipboard", "Secondary", (_, _) => _status.Text = SafeClipboard.SetText(_box.Text)
            ? L.T("Copied") : L.T("Couldn't reach the clipboard — try again in a moment."));
        if (ai.Configured) Add("Tidy with AI", "Fix spelling, punctuation, spacing and line breaks", "Secondary", async (b, _) => await TidyAsync(ai, (Button)b));
        bar.Children.Add(_status);
        var panel = new Border { Background = Theme.Brush("Panel"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
        DockPanel.SetDock(panel, Dock.Bottom);
        Content = new DockPanel { Children = { panel, _box } };
        InputBindings.Add(new KeyBinding(new Cmd(Save), Key.S, ModifierKeys.Control));
        Loaded += (_, _) => _box.Focus();
    }

    /// To the file it came from, else a new .txt in the captures folder, which is then its file.
    private void Save()
    {
        try
        {
            if (_path == null)
            {
                Directory.CreateDirectory(AppPaths.CapturesDir);
                var name = string.Concat(_origin.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
                _path = Path.Combine(AppPaths.CapturesDir, $"{(name.Length == 0 ? "Text" : name)} {DateTime.Now:yyyy-MM-dd HHmmss}.txt");
            }
            File.WriteAllText(_path, _box.Text, new UTF8Encoding(false));
            _status.Text = L.T("Saved") + " — " + _path;
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private async Task TidyAsync(IAiService ai, Button tidy)
    {
        if (string.IsNullOrWhiteSpace(_box.Text)) { _status.Text = L.T("There's no text to work on."); return; }
        tidy.IsEnabled = false; _status.Text = L.T("Tidying…");
        try
        {
            var tidied = await ai.TidyTextAsync(_box.Text);
            if (tidied.Length == 0) { _status.Text = L.T("The AI sent back no text."); return; }
            // Replacing through the selection keeps it one undoable edit.
            _box.SelectAll(); _box.SelectedText = tidied; _box.CaretIndex = 0;
            _status.Text = L.T("Done — Ctrl+Z to undo.");
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { tidy.IsEnabled = true; }
    }

    private sealed class Cmd(Action run) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => run();
    }
}
