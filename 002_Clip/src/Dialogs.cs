using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Clip.Library;
using Clip.Ui;
using Microsoft.Win32;

namespace Clip;

/// The app's small modal forms built in code, and the sign-in start entry. While Prompt.Testing nothing is shown:
/// texts go to SelfTestAll.Texts, Prompt answers null, Batch and GifOptions answer their defaults (as if OK).
public static class Dialogs
{
    /// Replaces running schtasks.exe for the wake task (a test leaves the PC's tasks alone).
    public static Action<string>? WakeTaskHook { get; set; }

    public static void Settings(Window? owner, CaptureService? service = null) =>
        new SettingsWindow(Visible(owner), service ?? App.Service).ShowModal();

    public static string? Prompt(Window? owner, string title, string label, string initial)
    {
        if (Ui.Prompt.Testing) return null;
        var box = new TextBox { Text = initial, MinWidth = 300, Padding = new Thickness(4, 3, 4, 3) };
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return Form(owner, title, Caption(label), box) ? box.Text : null;
    }

    /// Read-only text to look at and copy (share history, a bug report).
    public static void ShowText(Window? owner, string title, string text)
    {
        if (Ui.Prompt.Testing) { SelfTestAll.Texts.Add(text); return; }
        var copy = Push("Copy", "Secondary");
        copy.Click += (_, _) => copy.Content = L.T(SafeClipboard.SetText(text) ? "Copied" : "Couldn't reach the clipboard — try again in a moment.");
        var panel = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { copy } });
        DockPanel.SetDock(panel.Children[0], Dock.Bottom);
        panel.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Cascadia Mono, Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6) });
        var w = Make(owner, title, panel);
        w.Width = 680; w.Height = 520;
        w.Show();
    }

    public sealed class BatchOpts
    {
        public string Format { get; set; } = "png";
        public string Folder { get; set; } = "";
        public bool Border { get; set; } public bool Shadow { get; set; } public bool Rounded { get; set; }
        public bool Torn { get; set; } public bool Gray { get; set; } public bool CaptureInfo { get; set; }
        public string? Watermark { get; set; }
        /// 0 keeps the size.
        public int MaxWidth { get; set; }
    }

    public sealed class GifOpts
    {
        /// 0 keeps the video's width.
        public int Width { get; set; } = 960;
        public int Fps { get; set; } = 10;
        public bool Loop { get; set; } = true;
    }

    /// The last batch choices, offered again next time.
    static BatchOpts _batch = new();

    /// Convert the selected captures: file type, folder, effects, watermark and a largest width.
    public static BatchOpts? Batch(Window? owner, int count)
    {
        var o = _batch;
        if (o.Folder.Length == 0) o.Folder = Path.Combine(AppPaths.CapturesDir, "Converted");
        if (Ui.Prompt.Testing) return o;
        var formats = new[] { ("PNG", "png"), ("JPG", "jpg"), ("PDF", "pdf"), ("GIF", "gif"), ("TIFF", "tif"), ("BMP", "bmp") };
        var widths = new[] { 0, 1920, 1280, 1024, 800, 640 };
        var format = Combo(formats.Select(f => f.Item1), Math.Max(0, Array.FindIndex(formats, f => f.Item2 == o.Format)));
        var size = Combo(widths.Select(x => x == 0 ? L.T("Keep the size") : $"≤ {x} px"), Math.Max(0, Array.IndexOf(widths, o.MaxWidth)));
        var folder = new TextBox { Text = o.Folder, MinWidth = 260, Padding = new Thickness(4, 3, 4, 3) };
        var browse = Push("Choose…", "Secondary");
        browse.Margin = new Thickness(6, 0, 0, 0);
        browse.Click += (_, _) => { if (Ui.Prompt.Folder(Window.GetWindow(browse), "Save to") is { } f) folder.Text = f; };
        var row = new DockPanel { Children = { browse, folder } };
        DockPanel.SetDock(browse, Dock.Right);
        CheckBox Check(string text, bool on) => new() { Content = L.T(text), IsChecked = on, Margin = new Thickness(0, 4, 14, 0) };
        var checks = new[] { Check("Border", o.Border), Check("Shadow", o.Shadow), Check("Rounded corners", o.Rounded), Check("Torn edge", o.Torn), Check("Grayscale", o.Gray), Check("Capture info", o.CaptureInfo) };
        var effects = new WrapPanel { MaxWidth = 360 };
        foreach (var c in checks) effects.Children.Add(c);
        var mark = new TextBox { Text = o.Watermark ?? "", Padding = new Thickness(4, 3, 4, 3) };
        if (!Form(owner, L.T("Convert") + $" · {count}", Caption("File type"), format, Caption("Save to"), row, Caption("Size"), size,
                Caption("Effects"), effects, Caption("Watermark (optional)"), mark) || folder.Text.Trim().Length == 0) return null;
        return _batch = new BatchOpts
        {
            Format = formats[format.SelectedIndex].Item2, Folder = folder.Text.Trim(), MaxWidth = widths[size.SelectedIndex],
            Border = checks[0].IsChecked == true, Shadow = checks[1].IsChecked == true, Rounded = checks[2].IsChecked == true,
            Torn = checks[3].IsChecked == true, Gray = checks[4].IsChecked == true, CaptureInfo = checks[5].IsChecked == true,
            Watermark = string.IsNullOrWhiteSpace(mark.Text) ? null : mark.Text.Trim(),
        };
    }

    /// Size, frame rate and looping of a GIF made from `seconds` of video, with the frame count it comes to.
    public static GifOpts? GifOptions(Window? owner, double seconds)
    {
        var o = new GifOpts { Fps = seconds > 20 ? 8 : seconds > 8 ? 10 : 15 };
        if (Ui.Prompt.Testing) return o;
        var widths = new[] { 0, 1280, 960, 800, 640, 480 };
        var rates = new[] { 5, 8, 10, 15, 20, 25 };
        var width = Combo(widths.Select(x => x == 0 ? L.T("Same as the video") : $"{x} px"), Array.IndexOf(widths, o.Width));
        var fps = Combo(rates.Select(r => $"{r} fps"), Array.IndexOf(rates, o.Fps));
        var loop = new CheckBox { Content = L.T("Loop forever"), IsChecked = o.Loop, Margin = new Thickness(0, 12, 0, 0) };
        var frames = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
        frames.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        void Count() => frames.Text = $"{seconds:0.#} s → {(int)Math.Max(1, seconds * rates[Math.Max(0, fps.SelectedIndex)])} frames";
        fps.SelectionChanged += (_, _) => Count();
        Count();
        if (!Form(owner, "Animated GIF", Caption("Width"), width, Caption("Frame rate"), fps, loop, frames)) return null;
        return new GifOpts { Width = widths[width.SelectedIndex], Fps = rates[fps.SelectedIndex], Loop = loop.IsChecked == true };
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// Start at sign-in (the Run key, to the tray) and again after the PC wakes, should Prap have gone
    /// (a scheduled task on the resume event; a running Prap ignores the second start).
    public static void SetStartup(bool on)
    {
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Prap.exe");
        if (!Ui.Prompt.Testing)
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                if (on) run.SetValue("Prap", $"\"{exe}\" --background"); else run.DeleteValue("Prap", false);
        var args = on
            ? "/Create /F /TN \"Prap\\Wake\" /SC ONEVENT /EC System /MO \"*[System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and EventID=1]]\" /TR \"\\\"" + exe + "\\\" --background\""
            : "/Delete /F /TN \"Prap\\Wake\"";
        if (WakeTaskHook is { } hook) { hook(args); return; }
        if (Ui.Prompt.Testing) return;
        try { Process.Start(new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }   // no Task Scheduler: the Run key still starts Prap
    }

    // ----- the pieces the forms are made of -----

    /// The owner when it is on screen: WPF refuses an owner that was never shown.
    internal static Window? Visible(Window? w) => w is { IsVisible: true } ? w : null;

    internal static TextBlock Caption(string text) => new() { Text = L.T(text), Margin = new Thickness(0, 10, 0, 4) };

    /// A modal form: the rows, then OK and Cancel. True when OK was pressed.
    internal static bool Form(Window? owner, string title, params UIElement[] rows)
    {
        var body = new StackPanel { Margin = new Thickness(20, 10, 20, 18), MinWidth = 340 };
        foreach (var r in rows) body.Children.Add(r);
        var ok = Push("OK", "Primary");
        ok.IsDefault = true;
        var cancel = Push("Cancel", "Secondary");
        cancel.IsCancel = true;
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0), Children = { ok, cancel } });
        var w = Make(owner, title, body);
        w.SizeToContent = SizeToContent.WidthAndHeight;
        w.ResizeMode = ResizeMode.NoResize;
        ok.Click += (_, _) => w.DialogResult = true;
        return w.ShowDialog() == true;
    }

    static Window Make(Window? owner, string title, object content)
    {
        var o = Visible(owner);
        var w = new Window { Title = L.T(title), Content = content, Owner = o, ShowInTaskbar = o is null,
            WindowStartupLocation = o is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner };
        Theme.Dress(w);
        return w;
    }

    static Button Push(string text, string style)
    {
        var b = new Button { Content = L.T(text), MinWidth = 84, Margin = new Thickness(8, 0, 0, 0) };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        return b;
    }

    static ComboBox Combo(IEnumerable<string> items, int selected) => new() { ItemsSource = items.ToList(), SelectedIndex = Math.Max(0, selected), MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
}
