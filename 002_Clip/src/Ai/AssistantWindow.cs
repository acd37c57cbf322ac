using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Ai;

/// <summary>A chat with the configured AI about the given files (their images or text), or about anything when there are none.</summary>
public sealed class AssistantWindow : Window
{
    const int MaxImages = 20, MaxText = 20000;
    readonly List<BitmapSource> _images = [];
    readonly StringBuilder _files = new();
    readonly List<(string Q, string A)> _chat = [];
    readonly StackPanel _log = new() { Margin = new Thickness(12) };
    readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBox _box = new() { MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 4, 6, 4) };
    readonly Button _send = new() { Content = L.T("Ask"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 4, 14, 4), IsDefault = true };

    public AssistantWindow() : this([]) { }

    public AssistantWindow(IReadOnlyList<string> paths)
    {
        Theme.Dress(this);
        Title = paths.Count == 0 ? "Ask Prap" : "Ask Prap about files";
        Width = 640; Height = 680; MinWidth = 420; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _send.Style = (Style)Application.Current.FindResource("Primary");
        _send.Click += async (_, _) => await SendAsync();
        var input = new DockPanel { Margin = new Thickness(12, 0, 12, 12) };
        DockPanel.SetDock(_send, Dock.Right);
        input.Children.Add(_send);
        input.Children.Add(_box);
        var root = new DockPanel();
        DockPanel.SetDock(input, Dock.Bottom);
        root.Children.Add(input);
        _scroll.Content = _log;
        root.Children.Add(_scroll);
        Content = root;
        Read(paths);
        if (!AiRouter.Create(AiSettings.Load()).Configured)
        {
            var set = new Button { Content = L.T("Settings…"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
            set.Click += (_, _) => Dialogs.Settings(this);
            Say(L.T("Set up AI in Settings to use these…"), false);
            _log.Children.Add(set);
        }
        Loaded += (_, _) => _box.Focus();
    }

    /// <summary>Captures and pictures go as images (with their recognised text); recordings as their transcript; text files as text.</summary>
    void Read(IReadOnlyList<string> paths)
    {
        var used = new List<string>();
        var skipped = new List<string>();
        foreach (var p in paths)
        {
            var name = Path.GetFileName(p);
            var srt = Path.ChangeExtension(p, ".srt");
            try
            {
                switch (Path.GetExtension(p).ToLowerInvariant())
                {
                    case ".clip":
                        var d = ClipFile.Load(p);
                        _images.Add(Renderer.Flatten(d));
                        Note(name, d.DisplayTitle + (string.IsNullOrWhiteSpace(d.Meta.OcrText) ? "" : "\nText on screen:\n" + d.Meta.OcrText));
                        break;
                    case ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".tif" or ".tiff":
                        _images.Add(BitmapFrame.Create(new Uri(Path.GetFullPath(p)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
                        Note(name, "(picture)");
                        break;
                    default:
                        if (!p.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) && File.Exists(srt)) Note(name, "Transcript (SRT):\n" + File.ReadAllText(srt));
                        else if (IsText(p)) Note(name, File.ReadAllText(p));
                        else { skipped.Add(name); continue; }
                        break;
                }
                used.Add(name);
            }
            catch (Exception) { skipped.Add(name); }   // unreadable or damaged: say so below
        }
        var intro = used.Count == 0 ? "Ask anything." : "Ask about " + string.Join(", ", used) + ".";
        if (_images.Count > MaxImages) intro += $" Only the first {MaxImages} pictures are sent.";
        if (skipped.Count > 0) intro += "\nCan't read: " + string.Join(", ", skipped) + ".";
        Say(intro, false);
    }

    void Note(string name, string text) => _files.Append($"File {name}:\n{(text.Length > MaxText ? text[..MaxText] + "…" : text)}\n\n");
    /// <summary>No zero byte in the first 4 KB: text, not a binary file.</summary>
    static bool IsText(string p)
    {
        using var f = File.OpenRead(p);
        var b = new byte[4096];
        return !b.AsSpan(0, f.Read(b)).Contains((byte)0);
    }

    TextBox Say(string text, bool mine)
    {
        var t = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        t.SetResourceReference(ForegroundProperty, "Ink");
        _log.Children.Add(new Border
        {
            Child = t, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = Theme.Brush("Line"), Background = mine ? Theme.Brush("Panel") : Brushes.Transparent,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = mine ? new Thickness(60, 4, 0, 4) : new Thickness(0, 4, 60, 4),
        });
        _scroll.ScrollToEnd();
        return t;
    }

    async Task SendAsync()
    {
        var q = _box.Text.Trim();
        if (q.Length == 0 || !_send.IsEnabled) return;
        var ai = AiRouter.Create(AiSettings.Load());   // fresh, so a key just added in Settings counts
        if (!ai.Configured) { Dialogs.Settings(this); return; }
        _box.Clear();
        _send.IsEnabled = false;
        Say(q, true);
        var reply = Say("…", false);
        // The conversation so far rides along, so follow-up questions make sense.
        var context = _files + string.Concat(_chat.TakeLast(6).Select(c => $"Earlier question: {c.Q}\nYour answer: {c.A}\n\n"));
        try
        {
            reply.Text = await ai.AskAsync(q, _images.Take(MaxImages).ToList(), context.Length == 0 ? null : context);
            _chat.Add((q, reply.Text));
        }
        catch (Exception ex) { reply.Text = ex.Message; reply.Foreground = Brushes.OrangeRed; }
        finally { _send.IsEnabled = true; _box.Focus(); _scroll.ScrollToEnd(); }
    }
}
