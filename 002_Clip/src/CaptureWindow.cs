using System.Windows;
using System.Windows.Controls;
using Clip.Ai;
using Clip.Ui;

namespace Clip;

/// <summary>
/// The capture bar: All-in-One, Image or Video, with the choices CaptureService reads from a CaptureSetup.
/// Capture saves them as the setup Print Screen runs, then captures. Closing only hides it.
/// </summary>
public sealed class CaptureWindow : Window
{
    /// <summary>Where the bar was, for this session (settings keep no place for it).</summary>
    static Point? _where;
    readonly CaptureService _service;
    readonly CaptureSetup _saved;
    readonly RadioButton _all = Tab("All-in-One"), _image = Tab("Image"), _video = Tab("Video");
    readonly ComboBox _imageSel = Combo(("Region", "Region"), ("Window", "Window"), ("Full screen", "FullScreen"), ("Scrolling", "Scrolling"),
        ("Exact size", "Fixed"), ("Multiple areas", "Multiple"), ("Last area", "LastArea"), ("Grab text", "Text"), ("Steps", "Steps"), ("Time-lapse", "TimeLapse"));
    readonly ComboBox _videoSel = Combo(("Region", "Region"), ("Full screen", "FullScreen"), ("Last area", "LastArea"), ("Camera only", "CameraOnly"));
    readonly ComboBox _format = Combo(("MP4 video", "Mp4"), ("Animated GIF", "Gif"));
    readonly ComboBox _effect = Combo(("None", "None"), ("Border", "Border"), ("Shadow", "Shadow"), ("Border + shadow", "BorderShadow"), ("Rounded corners", "Rounded"), ("Torn edge", "Torn"));
    readonly ComboBox _openIn = Combo(("Prap Editor", "Editor"), ("Library only", "Library"), ("Clipboard", "Clipboard"), ("Save to folder", "File"));
    readonly ComboBox _share = Combo(("None", "None"), ("Link", "Link"), ("Email", "Email"), ("Cloud folder", "Cloud"), ("Slack", "Slack"), ("Copy as file", "CopyFile"));
    readonly ComboBox _delaySecs = new() { Margin = new Thickness(8, 0, 0, 0) };
    readonly TextBox _w = new() { Width = 64 }, _h = new() { Width = 64 };
    readonly CheckBox _delay = Check("Time delay"), _cursor = Check("Capture cursor"), _info = Check("Capture info"), _copy = Check("Copy to clipboard");
    readonly TextBlock _hint = new() { Text = L.T("Pick an area, then choose picture, video or GIF"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    readonly FrameworkElement _imageRow, _videoRow, _sizeRow, _formatRow, _effectRow;

    public CaptureWindow(CaptureService service)
    {
        _service = service;
        _saved = AiSettings.Load().Capture;
        Title = L.T("Capture"); SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.CanMinimize;
        Theme.Dress(this);
        _hint.Foreground = Theme.Brush("Muted");
        foreach (var n in new[] { 3, 5, 10, _saved.DelaySeconds }.Distinct().Order())
            _delaySecs.Items.Add(new ComboBoxItem { Content = L.T($"{n} seconds"), Tag = n.ToString() });
        Pick(_imageSel, _saved.ImageSelection); Pick(_videoSel, _saved.VideoSelection); Pick(_format, _saved.Gif ? "Gif" : "Mp4");
        Pick(_effect, _saved.Effect); Pick(_openIn, _saved.OpenIn); Pick(_share, _saved.Share ?? "None"); Pick(_delaySecs, _saved.DelaySeconds.ToString());
        _w.Text = _saved.Width.ToString(); _h.Text = _saved.Height.ToString();
        _delay.IsChecked = _saved.Delay; _cursor.IsChecked = _saved.Cursor; _info.IsChecked = _saved.CaptureInfo; _copy.IsChecked = _saved.CopyToClipboard;
        (_saved.Tab switch { "AllInOne" => _all, "Video" => _video, _ => _image }).IsChecked = true;

        var capture = new Button { Content = L.T("Capture"), IsDefault = true, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 8, 16, 8) };
        capture.SetResourceReference(StyleProperty, "Primary");
        capture.Click += async (_, _) => await CaptureAsync();
        var library = new Button { Content = L.T("Open library"), Margin = new Thickness(0, 12, 8, 0) };
        library.SetResourceReference(StyleProperty, "Secondary");
        library.Click += (_, _) => _service.ShowLibrary?.Invoke();
        Content = new StackPanel
        {
            Margin = new Thickness(14), MinWidth = 340,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Children = { _all, _image, _video } },
                _hint,
                (_imageRow = Row("Selection:", _imageSel)), (_videoRow = Row("Selection:", _videoSel)),
                (_sizeRow = Row("Size:", new StackPanel { Orientation = Orientation.Horizontal, Children = { _w, new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center }, _h } })),
                (_formatRow = Row("Format:", _format)), (_effectRow = Row("Effects:", _effect)), Row("Open in:", _openIn), Row("Share:", _share),
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Children = { _delay, _delaySecs } },
                _cursor, _info, _copy,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { library, capture } },
            },
        };
        foreach (var t in new[] { _all, _image, _video }) t.Checked += (_, _) => Refresh();
        _imageSel.SelectionChanged += (_, _) => Refresh();
        if (_where is { } p) { WindowStartupLocation = WindowStartupLocation.Manual; Left = p.X; Top = p.Y; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Closing += (_, e) => { e.Cancel = true; SaveBounds(); Hide(); };
        Refresh();
    }

    public void SaveBounds() { if (IsVisible && WindowState == WindowState.Normal) _where = new Point(Left, Top); }

    /// <summary>Shows the rows the chosen tab and selection use.</summary>
    void Refresh()
    {
        bool all = _all.IsChecked == true, video = _video.IsChecked == true, image = !all && !video;
        static Visibility V(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        _hint.Visibility = V(all); _imageRow.Visibility = V(image); _videoRow.Visibility = _formatRow.Visibility = V(video);
        _sizeRow.Visibility = V(image && Value(_imageSel) == "Fixed");
        _effectRow.Visibility = _info.Visibility = _copy.Visibility = V(!video);
        // A video can only be shared as a link, to a cloud folder or as a file.
        foreach (ComboBoxItem i in _share.Items) i.Visibility = V(!video || i.Tag is "None" or "Link" or "Cloud" or "CopyFile");
        if (video && _share.SelectedItem is ComboBoxItem { Visibility: Visibility.Collapsed }) _share.SelectedIndex = 0;
    }

    CaptureSetup Read() => new()
    {
        Tab = _all.IsChecked == true ? "AllInOne" : _video.IsChecked == true ? "Video" : "Image",
        ImageSelection = Value(_imageSel), VideoSelection = Value(_videoSel), Gif = Value(_format) == "Gif",
        Width = int.TryParse(_w.Text, out var w) && w >= 8 ? w : _saved.Width,
        Height = int.TryParse(_h.Text, out var h) && h >= 8 ? h : _saved.Height,
        Delay = _delay.IsChecked == true, DelaySeconds = int.Parse(Value(_delaySecs)),
        Cursor = _cursor.IsChecked == true, CaptureInfo = _info.IsChecked == true, CopyToClipboard = _copy.IsChecked == true,
        Effect = Value(_effect), OpenIn = Value(_openIn), Share = Value(_share),
    };

    async Task CaptureAsync()
    {
        var setup = Read();
        var s = AiSettings.Load(); s.Capture = setup; s.Save();
        await _service.RunSetupAsync(setup);
    }

    static RadioButton Tab(string text) => new() { Content = L.T(text), GroupName = "CaptureTab", Margin = new Thickness(0, 0, 14, 0) };
    static CheckBox Check(string text) => new() { Content = L.T(text), Margin = new Thickness(0, 6, 0, 0) };
    static ComboBox Combo(params (string Text, string Value)[] items)
    {
        var c = new ComboBox { MinWidth = 200 };
        foreach (var (t, v) in items) c.Items.Add(new ComboBoxItem { Content = L.T(t), Tag = v });
        c.SelectedIndex = 0;
        return c;
    }
    static void Pick(ComboBox c, string value) =>
        c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value) ?? c.Items[0];
    static string Value(ComboBox c) => (string)((ComboBoxItem)c.SelectedItem).Tag;
    static FrameworkElement Row(string label, UIElement control)
    {
        var d = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var l = new TextBlock { Text = L.T(label), Width = 84, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        d.Children.Add(l); d.Children.Add(control);
        return d;
    }
}
