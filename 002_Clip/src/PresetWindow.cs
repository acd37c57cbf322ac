using System.Windows;
using System.Windows.Controls;
using Clip.Ai;
using Clip.Ui;

namespace Clip;

/// <summary>Edits one capture preset in place; ShowModal is true when it was saved.</summary>
public sealed class PresetWindow : Window
{
    readonly CapturePreset _p;
    readonly TextBox _name = new(), _width = new() { Width = 64 }, _height = new() { Width = 64 }, _delay = new() { Width = 64 }, _folder = new() { MinWidth = 200 };
    readonly ComboBox _mode = new(), _area = new(), _output = new(), _format = new();
    readonly CheckBox _cursor = Check("Include the mouse pointer (as a movable object)"), _info = Check("Add capture info"),
        _border = Check("Border"), _shadow = Check("Shadow"), _rounded = Check("Rounded corners"), _torn = Check("Torn edge");
    readonly HotkeyBox _hotkey = new();

    public PresetWindow(Window owner, CapturePreset preset)
    {
        _p = preset;
        Owner = owner; Title = L.T("Edit"); Width = 440; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Theme.Dress(this);
        foreach (var m in Enum.GetValues<CaptureMode>().Where(m => m != CaptureMode.AreaInspect)) Add(_mode, CaptureService.ModeName(m), m.ToString());
        foreach (var (t, v) in new[] { ("Region", "Region"), ("Window", "Window"), ("Full screen", "FullScreen"), ("Exact size", "Fixed"), ("Multiple areas", "Multiple"),
                                       ("Last area", "LastArea"), ("Region — then image, video or GIF", "AllInOne") }) Add(_area, t, v);
        foreach (var (t, v) in new[] { ("Prap Editor", "Editor"), ("Library only", "Library"), ("Clipboard", "Clipboard"), ("Save to folder", "File"),
                                       ("Cloud folder", "Cloud"), ("Preview", "Preview") }) Add(_output, t, v);
        foreach (var f in new[] { "png", "jpg" }) Add(_format, f.ToUpperInvariant(), f);
        _name.Text = preset.Name; _hotkey.Text = preset.Hotkey; _width.Text = preset.Width.ToString(); _height.Text = preset.Height.ToString();
        _delay.Text = preset.Delay.ToString(); _folder.Text = preset.Folder ?? "";
        Pick(_mode, preset.Mode); Pick(_area, preset.Area); Pick(_output, preset.Output); Pick(_format, preset.Format);
        _cursor.IsChecked = preset.Cursor; _info.IsChecked = preset.CaptureInfo;
        _border.IsChecked = preset.Border; _shadow.IsChecked = preset.Shadow; _rounded.IsChecked = preset.Rounded; _torn.IsChecked = preset.TornEdge;

        var choose = new Button { Content = L.T("Choose…"), Margin = new Thickness(6, 0, 0, 0) };
        choose.SetResourceReference(StyleProperty, "Secondary");
        choose.Click += (_, _) => { if (Prompt.Folder(this, L.T("Save to")) is { } f) _folder.Text = f; };
        var ok = new Button { Content = L.T("Save preset"), IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        ok.SetResourceReference(StyleProperty, "Primary");
        ok.Click += (_, _) => Save();
        var cancel = new Button { Content = L.T("Cancel"), IsCancel = true };
        cancel.SetResourceReference(StyleProperty, "Secondary");
        var folderRow = new DockPanel { Children = { choose, _folder } };
        DockPanel.SetDock(choose, Dock.Right);
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    Head("NAME"), _name, Head("CAPTURE"), _mode, _area,
                    new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Children = { _width, new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center }, _height } },
                    Head("Delay (seconds)"), _delay, Head("EXTRAS (images)"), _cursor, _info, Head("EFFECTS (images)"), _border, _shadow, _rounded, _torn,
                    Head("AFTER CAPTURE"), _output, Head("Save to"), folderRow, Head("File type"), _format, Head("SHORTCUT"), _hotkey,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), Children = { cancel, ok } },
                },
            },
        };
    }

    public bool? ShowModal() => ShowDialog();

    void Save()
    {
        if (string.IsNullOrWhiteSpace(_name.Text)) { _name.Focus(); return; }
        _p.Name = _name.Text.Trim(); _p.Hotkey = _hotkey.Text.Trim();
        _p.Mode = Value(_mode); _p.Area = Value(_area); _p.Output = Value(_output); _p.Format = Value(_format);
        if (int.TryParse(_width.Text, out var w) && w >= 8) _p.Width = w;
        if (int.TryParse(_height.Text, out var h) && h >= 8) _p.Height = h;
        if (int.TryParse(_delay.Text, out var d)) _p.Delay = Math.Clamp(d, 0, 60);
        _p.Folder = string.IsNullOrWhiteSpace(_folder.Text) ? null : _folder.Text.Trim();
        _p.Cursor = _cursor.IsChecked == true; _p.CaptureInfo = _info.IsChecked == true;
        _p.Border = _border.IsChecked == true; _p.Shadow = _shadow.IsChecked == true; _p.Rounded = _rounded.IsChecked == true; _p.TornEdge = _torn.IsChecked == true;
        DialogResult = true;
    }

    static TextBlock Head(string text) => new() { Text = L.T(text), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
    static CheckBox Check(string text) => new() { Content = L.T(text), Margin = new Thickness(0, 4, 0, 0) };
    static void Add(ComboBox c, string text, string value) => c.Items.Add(new ComboBoxItem { Content = L.T(text), Tag = value });
    static void Pick(ComboBox c, string value) =>
        c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value) ?? c.Items[0];
    static string Value(ComboBox c) => (string)((ComboBoxItem)c.SelectedItem).Tag;
}
