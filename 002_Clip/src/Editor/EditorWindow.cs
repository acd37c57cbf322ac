using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ai;
using Clip.Library;
using Clip.Model;
using Clip.Render;
using Clip.Share;
using Clip.Ui;
using Clip.Vision;

namespace Clip.Editor;

/// <summary>The image editor every picture opens in: tools and style on top, the picture in the middle, assist, effects and
/// the capture's details on the right. DataContext is the document; it is saved on every Save and when the window closes.</summary>
public sealed class EditorWindow : Window
{
    static readonly (EditorTool Tool, string Glyph, string Tip)[] ToolList =
    {
        (EditorTool.Select, "↖", "Select · move · resize   V"), (EditorTool.Arrow, "➚", "Arrow   A"), (EditorTool.Rect, "▭", "Box   R  (Shift = square)"),
        (EditorTool.Text, "T", "Text   T"), (EditorTool.Stamp, "★", "Stamp"), (EditorTool.Redact, "▦", "Redact   B"), (EditorTool.Crop, "⛶", "Crop   C"),
        (EditorTool.CutOut, "✂", "Cut out   O — drag across a strip to remove it and join the rest (wide = rows, tall = columns)"),
        (EditorTool.Move, "✥", "Smart Move   S — click a button, text or icon (or drag around it) to make it movable; the gap is filled in"),
        (EditorTool.Replace, "⌶", "Text Replace   X — click any text in the screenshot to retype it (same colour and size)"),
    };
    static readonly string[] Palette = { "#E5484D", "#F76B15", "#FFC53D", "#30A46C", "#0090FF", "#8E4EC6", "#1F2328", "#FFFFFF" };
    static readonly string[] Glyphs = { "✔", "✖", "★", "⚠", "❗", "❓", "➜", "♥", "①", "②", "③", "④" };

    readonly ClipDocument _doc;
    readonly ClipLibrary? _library;
    readonly IAiService _ai;
    readonly CaptureService? _service;
    readonly ScrollViewer _view;
    readonly Button _undo, _redo;
    readonly FrameworkElement _redactPanel;
    bool _dirty;
    double _zoom;   // 0 = fit the window

    public event EventHandler? Saved;
    public EditorSurface Surface { get; }
    public Panel Tools { get; } = new StackPanel { Orientation = Orientation.Horizontal };
    public Panel Swatches { get; } = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    public Panel Stamps { get; } = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
    public Slider StrokeSlider { get; } = Slide(1, 20, 4);
    public Slider SizeSlider { get; } = Slide(8, 120, 22);
    public Slider OpacitySlider { get; } = Slide(0.1, 1, 1);
    public CheckBox BoldCheck { get; } = Check("Bold");
    public CheckBox ShadowCheck { get; } = Check("Shadow");
    public ComboBox RedactCombo { get; } = new() { MinWidth = 100, VerticalAlignment = VerticalAlignment.Center };
    public Expander FxExpander { get; } = new() { Header = L.T("EFFECTS"), Margin = new Thickness(0, 12, 0, 0) };
    public CheckBox FxBorder { get; } = Check("Border");
    public CheckBox FxShadow { get; } = Check("Shadow");
    public CheckBox FxRounded { get; } = Check("Rounded");
    public CheckBox FxTorn { get; } = Check("Torn edge");
    public CheckBox FxGray { get; } = Check("Grayscale");
    public TextBox FxCaption { get; } = new() { Margin = new Thickness(0, 2, 0, 6) };
    public TextBox FxWatermark { get; } = new() { Margin = new Thickness(0, 2, 0, 6) };
    public Button SmartRedactBtn { get; }
    public Button SimplifyBtn { get; }
    public Button AiRedactBtn { get; }
    public Button DescribeBtn { get; }
    public Button BugBtn { get; }
    public Button ShareBtn { get; }
    public TextBlock RedactionsText { get; } = new() { TextWrapping = TextWrapping.Wrap };
    public TextBlock Status { get; } = new() { Margin = new Thickness(12, 4, 12, 6), TextTrimming = TextTrimming.CharacterEllipsis };
    public TextBlock UrlText { get; } = new() { TextWrapping = TextWrapping.Wrap, Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline };
    public TextBox TitleBox { get; } = new();
    public TextBox CaptionBox { get; } = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54 };
    public TextBox TagsBox { get; } = new();
    public ContextMenu ShareMenu { get; } = new();

    public EditorWindow(ClipDocument doc, ClipLibrary? library = null, IAiService? ai = null, CaptureService? service = null)
    {
        Theme.Dress(this);
        _doc = doc; _library = library; _ai = ai ?? AiRouter.Create(AiSettings.Load()); _service = service;
        DataContext = doc; Title = doc.DisplayTitle;
        Width = 1280; Height = 840; MinWidth = 760; MinHeight = 480;
        Surface = new EditorSurface(doc) { Report = s => Status.Text = s };
        // The "Brand" annotation theme of Settings starts new objects in the first brand colour.
        if (AiSettings.Load() is { AnnotationTheme: "Brand", BrandColors: { } bc } && bc.Split(',', ';', ' ').FirstOrDefault(c => c.StartsWith('#')) is { } brand)
            Surface.Style.Color = brand;

        // ── top bar: history, tools, layers | share, save ──
        _undo = IconButton("undo", "Undo", "Undo  (Ctrl+Z)", (_, _) => UndoCmdExecute());
        _redo = IconButton("redo", "Redo", "Redo  (Ctrl+Y)", (_, _) => Surface.Redo());
        foreach (var (tool, glyph, tip) in ToolList)
        {
            var r = new RadioButton { Tag = tool.ToString(), Content = glyph, ToolTip = L.T(tip), MinWidth = 34, FontSize = 16, Margin = new Thickness(1, 0, 1, 0),
                                      Style = TryFindResource(typeof(ToggleButton)) as Style };
            r.Checked += (_, _) => SetTool(tool);
            Tools.Children.Add(r);
        }
        var left = Row(_undo, _redo, Sep(), Tools, Sep(), Btn("⇡", "Bring to front", Front_Click), Btn("⇣", "Send to back", Back_Click), Btn("✕", "Delete  (Del)", Delete_Click));
        ShareBtn = Btn(L.T("Share") + " ▾", "Copy, export, print, links, Slack", (_, _) => { ShareMenu.PlacementTarget = ShareBtn; ShareMenu.Placement = PlacementMode.Bottom; ShareMenu.IsOpen = true; });
        ShareBtn.Style = TryFindResource("Primary") as Style;
        var right = Row(ShareBtn, Btn(L.T("Save"), "Save  (Ctrl+S)", (_, _) => SaveCmdExecute()));
        DockPanel.SetDock(left, Dock.Left); DockPanel.SetDock(right, Dock.Right);
        var top = new DockPanel { LastChildFill = false, Margin = new Thickness(8, 6, 8, 4), Children = { left, right } };

        // ── style bar ──
        foreach (var c in Palette)
        {
            var b = new Button { Tag = c, Width = 20, Height = 20, Margin = new Thickness(2, 0, 2, 0), ToolTip = c, BorderBrush = Theme.Brush("Line"),
                                 Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)) };
            b.Click += (_, _) => Restyle("color", s => s.Color = c, a => a.Color = c);
            Swatches.Children.Add(b);
        }
        foreach (var g in Glyphs)
        {
            var b = Btn(g, "Stamp", (_, _) => Restyle("glyph", s => s.Glyph = g, a => a.Glyph = g, a => a.Kind == ShapeKind.Stamp));
            b.Tag = g; b.MinWidth = 28; Stamps.Children.Add(b);
        }
        foreach (var name in Enum.GetNames<RedactStyle>()) RedactCombo.Items.Add(new ComboBoxItem { Content = L.T(name) });
        RedactCombo.SelectedIndex = (int)Surface.Style.Redact;
        RedactCombo.SelectionChanged += (_, _) =>
        { if (RedactCombo.SelectedIndex >= 0 && (RedactStyle)RedactCombo.SelectedIndex is var v) Restyle("redact", s => s.Redact = v, a => a.Redact = v, a => a.Kind == ShapeKind.Redact); };
        StrokeSlider.ValueChanged += (_, e) => Restyle("stroke", s => s.Stroke = e.NewValue, a => a.Stroke = e.NewValue);
        SizeSlider.ValueChanged += (_, e) => Restyle("size", s => s.FontSize = e.NewValue, a => a.FontSize = e.NewValue);
        OpacitySlider.ValueChanged += (_, e) => Restyle("opacity", s => s.Opacity = e.NewValue, a => a.Opacity = e.NewValue, a => a.Kind != ShapeKind.Redact);
        BoldCheck.IsChecked = Surface.Style.Bold; ShadowCheck.IsChecked = Surface.Style.Shadow;
        BoldCheck.Click += (_, _) => { var on = BoldCheck.IsChecked == true; Restyle("bold", s => s.Bold = on, a => a.Bold = on); };
        ShadowCheck.Click += (_, _) => { var on = ShadowCheck.IsChecked == true; Restyle("shadow", s => s.Shadow = on, a => a.Shadow = on, a => a.Kind != ShapeKind.Redact); };
        _redactPanel = Row(Label("Redaction style"), RedactCombo);
        var styleBar = new WrapPanel { Margin = new Thickness(8, 0, 8, 6) };
        foreach (var e in new UIElement[] { Label("Stroke"), StrokeSlider, Label("Size"), SizeSlider, Label("Opacity"), OpacitySlider, BoldCheck, ShadowCheck, Sep(), Swatches, Sep(), _redactPanel, Stamps })
            styleBar.Children.Add(e);

        // ── side panel: assist, effects, details ──
        SmartRedactBtn = SideBtn("Smart Redact", "Find emails, phone numbers, card numbers and keys and cover them", async (s, _) => await Busy((Button)s, SmartRedactAsync));
        SimplifyBtn = SideBtn("Simplify text", "Replace the text with plain bars, so only the layout shows", async (s, _) => await Busy((Button)s, SimplifyAsync));
        AiRedactBtn = SideBtn("AI Redact", "Ask the AI which words are private and cover them", async (s, _) => await Busy((Button)s, AiRedactAsync));
        DescribeBtn = SideBtn("✦ Describe", "Title, caption, tags for search", async (_, _) => await AutoDescribeAsync());
        BugBtn = SideBtn("Write bug report", "The AI writes a bug report (steps, expected, actual) from this picture", async (s, _) => await Busy((Button)s, BugReportAsync));
        var fx = _doc.Page.Effects;
        (FxBorder.IsChecked, FxShadow.IsChecked, FxRounded.IsChecked, FxTorn.IsChecked, FxGray.IsChecked) = (fx.Border, fx.Shadow, fx.Rounded, fx.TornEdge, fx.Grayscale);
        (FxCaption.Text, FxWatermark.Text) = (fx.Caption ?? "", fx.Watermark ?? "");
        FxBorder.Click += (_, _) => Fx(e => e.Border = FxBorder.IsChecked == true);
        FxShadow.Click += (_, _) => Fx(e => e.Shadow = FxShadow.IsChecked == true);
        FxRounded.Click += (_, _) => Fx(e => e.Rounded = FxRounded.IsChecked == true);
        FxTorn.Click += (_, _) => Fx(e => e.TornEdge = FxTorn.IsChecked == true);
        FxGray.Click += (_, _) => Fx(e => e.Grayscale = FxGray.IsChecked == true);
        FxCaption.TextChanged += (_, _) => Fx(e => e.Caption = Blank(FxCaption.Text));
        FxWatermark.TextChanged += (_, _) => Fx(e => e.Watermark = Blank(FxWatermark.Text));
        FxExpander.IsExpanded = fx.Border || fx.Shadow || fx.Rounded || fx.TornEdge || fx.Grayscale || fx.Caption != null || fx.Watermark != null;
        FxExpander.Content = new StackPanel { Margin = new Thickness(4, 6, 0, 0), Children = { FxBorder, FxShadow, FxRounded, FxTorn, FxGray, Label("Caption"), FxCaption, Label("Watermark"), FxWatermark } };

        var m = _doc.Meta;
        (TitleBox.Text, CaptionBox.Text, TagsBox.Text) = (m.Ai.Title ?? "", m.Ai.Caption ?? "", string.Join(", ", m.Tags));
        TitleBox.TextChanged += (_, _) => { m.Ai.Title = Blank(TitleBox.Text); Title = _doc.DisplayTitle; _dirty = true; };
        CaptionBox.TextChanged += (_, _) => { m.Ai.Caption = Blank(CaptionBox.Text); _dirty = true; };
        TagsBox.TextChanged += (_, _) =>
        { m.Tags = TagsBox.Text.Split(',', ';').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); _dirty = true; };
        UrlText.Text = m.Url ?? ""; UrlText.Foreground = Theme.Brush("Accent");
        UrlText.Visibility = string.IsNullOrWhiteSpace(m.Url) ? Visibility.Collapsed : Visibility.Visible;
        UrlText.MouseLeftButtonUp += (_, _) => { if (!string.IsNullOrWhiteSpace(_doc.Meta.Url)) Prompt.Shell(_doc.Meta.Url!); };
        var source = new TextBlock { Foreground = Theme.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
                                     Text = string.Join("\n", new[] { m.App, m.WindowTitle, m.CapturedAt == default ? "" : m.CapturedAt.ToString("g") }.Where(s => !string.IsNullOrWhiteSpace(s))) };
        var side = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
        foreach (var e in new UIElement[] { Head("ASSIST"), SmartRedactBtn, SimplifyBtn, AiRedactBtn, DescribeBtn, BugBtn, Head("REDACTIONS"), RedactionsText, FxExpander,
                                            Head("TITLE"), TitleBox, Head("CAPTION"), CaptionBox, Head("TAGS"), TagsBox, Head("SOURCE"), UrlText, source })
            side.Children.Add(e);
        var sidePanel = new Border { Width = 290, Background = Theme.Brush("Panel"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(1, 0, 0, 0),
                                     Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = side } };

        // ── the picture ──
        _view = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
                                   Content = new Border { Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = Surface } };
        _view.SizeChanged += (_, _) => Fit();
        _view.PreviewMouseWheel += (_, e) =>
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            _zoom = Math.Clamp(Scale() * (e.Delta > 0 ? 1.15 : 1 / 1.15), 0.1, 8); Fit(); e.Handled = true;
        };

        Status.Foreground = Theme.Brush("Muted");
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(styleBar, Dock.Top); DockPanel.SetDock(Status, Dock.Bottom); DockPanel.SetDock(sidePanel, Dock.Right);
        Content = new DockPanel { Children = { top, styleBar, Status, sidePanel, _view } };
        BuildShareMenu();

        Surface.Changed += () => { _dirty = true; _undo.IsEnabled = Surface.CanUndo; _redo.IsEnabled = Surface.CanRedo; ShowRedactions(); Fit(); };
        _undo.IsEnabled = _redo.IsEnabled = false;
        ShowRedactions();
        ((RadioButton)Tools.Children[1]).IsChecked = true;   // Arrow
        PreviewKeyDown += OnKey; KeyDown += OnKey;
        Loaded += async (_, _) => { try { await Words(); } catch (Exception e) { Status.Text = e.Message; } };
        Closing += (_, _) => { Surface.EndEdit(); if (_dirty || _doc.FilePath.Length == 0) Save(); };
    }

    // ── commands ──────────────────────────────────────────────────────────
    public void UndoCmdExecute() => Surface.Undo();

    public void SaveCmdExecute() => Save();

    void Save()
    {
        Surface.EndEdit();
        try
        {
            if (_doc.FilePath.Length == 0) _doc.FilePath = AppPaths.NewCapturePath(_doc.Meta.CapturedAt == default ? DateTime.Now : _doc.Meta.CapturedAt);
            ClipFile.Save(_doc, _doc.FilePath);
            _library?.Upsert(_doc);
            _dirty = false; Status.Text = L.T("Saved");
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Prompt.Error(this, e.Message); }
    }

    void SetTool(EditorTool tool)
    {
        Surface.Tool = tool;
        Stamps.Visibility = tool == EditorTool.Stamp ? Visibility.Visible : Visibility.Collapsed;
        _redactPanel.Visibility = tool == EditorTool.Redact ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A style control changed: new objects use it, and the selected object takes it when it applies.</summary>
    void Restyle(string key, Action<ToolStyle> style, Action<Annotation> change, Func<Annotation, bool>? fits = null)
    {
        style(Surface.Style);
        if (Surface.Selected is { } a && (fits?.Invoke(a) ?? true)) Surface.Restyle(key, change);
    }

    void Front_Click(object sender, RoutedEventArgs e) => Layer(a => { _doc.Page.Objects.Remove(a); _doc.Page.Objects.Add(a); });
    void Back_Click(object sender, RoutedEventArgs e) => Layer(a => { _doc.Page.Objects.Remove(a); _doc.Page.Objects.Insert(0, a); });
    void Delete_Click(object sender, RoutedEventArgs e) => Layer(a => { _doc.Page.Objects.Remove(a); Surface.SelectObject(null); });

    void Layer(Action<Annotation> change)
    {
        if (Surface.Selected is not { } a) return;
        Surface.Snapshot(); change(a); Surface.Refresh();
    }

    void Fx(Action<PageEffects> change)
    {
        change(_doc.Page.Effects); _dirty = true;
        var s = Renderer.OutputSize(_doc);
        Status.Text = $"{L.T("Output")}: {s.Width:0} × {s.Height:0}";
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (e.OriginalSource is TextBoxBase && !(ctrl && e.Key == Key.S)) return;
        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.Z: UndoCmdExecute(); break;
                case Key.Y: Surface.Redo(); break;
                case Key.S: SaveCmdExecute(); break;
                case Key.D0: _zoom = 0; Fit(); break;
                case Key.C when Keyboard.Modifiers.HasFlag(ModifierKeys.Shift): CopyImage(); break;
                default: return;
            }
        }
        else
        {
            EditorTool? t = e.Key switch
            {
                Key.V => EditorTool.Select, Key.A => EditorTool.Arrow, Key.R => EditorTool.Rect, Key.T => EditorTool.Text, Key.B => EditorTool.Redact,
                Key.C => EditorTool.Crop, Key.O => EditorTool.CutOut, Key.S => EditorTool.Move, Key.X => EditorTool.Replace, _ => null,
            };
            if (t is { } tool) Tools.Children.OfType<RadioButton>().First(r => (string)r.Tag == tool.ToString()).IsChecked = true;
            else if (e.Key is Key.Delete or Key.Back) Delete_Click(this, e);
            else if (e.Key == Key.Escape) Surface.SelectObject(null);
            else return;
        }
        e.Handled = true;
    }

    double Scale() => Surface.LayoutTransform is ScaleTransform s ? s.ScaleX : 1;

    /// <summary>Zoom: the chosen one, or the largest that shows the whole picture (never above 100 %).</summary>
    void Fit()
    {
        var v = Surface.View;
        var z = _zoom > 0 ? _zoom : _view.ActualWidth < 1 || v.Width < 1 ? 1 : Math.Min(1, Math.Min((_view.ActualWidth - 40) / v.Width, (_view.ActualHeight - 40) / v.Height));
        z = Math.Max(0.05, z);
        if (Math.Abs(z - Scale()) > 1e-3) Surface.LayoutTransform = new ScaleTransform(z, z);
    }

    void ShowRedactions()
    {
        var r = _doc.Page.Objects.Where(o => o.Kind == ShapeKind.Redact).ToList();
        RedactionsText.Text = r.Count == 0 ? L.T("None") : $"{r.Count}: " + string.Join(", ", r.GroupBy(o => o.Reason ?? L.T("by hand")).Select(g => $"{g.Key} ×{g.Count()}"));
    }

    // ── assist ────────────────────────────────────────────────────────────
    async Task Busy(Button b, Func<Task<string>> work)
    {
        b.IsEnabled = false; Status.Text = L.T("Working…");
        try { Status.Text = await work(); }
        catch (Exception e) { Status.Text = e.Message; }
        finally { b.IsEnabled = true; }
    }

    /// <summary>The recognised words, read once (on open, or on first need) and kept in the document.</summary>
    async Task<List<OcrWord>> Words()
    {
        if (_doc.Meta.OcrWords.Count == 0)
        {
            var (text, words) = await LocalVision.OcrAsync(_doc.Original);
            if (_doc.Meta.OcrWords.Count == 0) { _doc.Meta.OcrText = text; _doc.Meta.OcrWords = words; }
        }
        return _doc.Meta.OcrWords;
    }

    /// <summary>Adds the objects not already on the page (same kind, same place) as one undo step; returns how many.</summary>
    int AddNew(IEnumerable<Annotation> found)
    {
        var add = found.Where(a => !_doc.Page.Objects.Any(o => o.Kind == a.Kind && Math.Abs(o.X1 - a.X1) < 2 && Math.Abs(o.Y1 - a.Y1) < 2 && Math.Abs(o.X2 - a.X2) < 2 && Math.Abs(o.Y2 - a.Y2) < 2)).ToList();
        if (add.Count == 0) return 0;
        Surface.Snapshot(); _doc.Page.Objects.AddRange(add); Surface.Refresh();
        return add.Count;
    }

    async Task<string> SmartRedactAsync()
    {
        var n = AddNew(SmartRedact.Find(await Words()));
        return n == 0 ? L.T("Nothing private found.") : string.Format(L.T("{0} private items covered."), n);
    }

    async Task<string> SimplifyAsync()
    {
        var lines = SmartRedact.Lines(await Words());
        var n = AddNew(lines.Select(l =>
        {
            var a = SmartRedact.Cover(l, "simplify"); a.Kind = ShapeKind.Simplify;
            var (bg, ink) = Renderer.Tones(_doc.Original, new Int32Rect((int)a.X1, (int)a.Y1, (int)(a.X2 - a.X1), (int)(a.Y2 - a.Y1)));
            a.Color = $"#{(bg.R + ink.R) / 2:X2}{(bg.G + ink.G) / 2:X2}{(bg.B + ink.B) / 2:X2}";
            return a;
        }).ToList());
        return n == 0 ? L.T("No text found in the picture.") : string.Format(L.T("{0} text lines simplified."), n);
    }

    async Task<string> AiRedactAsync()
    {
        if (!_ai.Configured) return L.T("Set up an AI service in Settings first.");
        var words = await Words();
        if (words.Count == 0) return L.T("No text found in the picture.");
        var said = new HashSet<string>((await _ai.PrivateWordsAsync(words.Select(w => w.Text).Distinct().ToList())).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        var n = AddNew(words.Where(w => said.Contains(w.Text) || said.Contains(w.Text.Trim(',', '.', ';', ':', '(', ')', '"', '\''))).Select(w => SmartRedact.Cover(new[] { w }, "ai")).ToList());
        return string.Format(L.T("AI: {0} private words covered."), n);
    }

    public Task AutoDescribeAsync() => Busy(DescribeBtn, async () =>
    {
        if (!_ai.Configured) return L.T("Set up an AI service in Settings first.");
        await Words();
        var d = await _ai.DescribeAsync(_doc);
        TitleBox.Text = d.Title; CaptionBox.Text = d.Caption;
        _doc.Meta.Ai.Entities = d.Entities; _doc.Meta.Ai.GeneratedAt = DateTime.Now;
        TagsBox.Text = string.Join(", ", _doc.Meta.Tags.Concat(d.Tags).Distinct(StringComparer.OrdinalIgnoreCase));
        Save();
        return L.T("Described");
    });

    async Task<string> BugReportAsync()
    {
        if (!_ai.Configured) return L.T("Set up an AI service in Settings first.");
        await Words();
        var m = _doc.Meta;
        var context = string.Join("\n", new[]
        {
            "App: " + m.App, "Window: " + m.WindowTitle, m.Url is null ? null : "URL: " + m.Url, "Captured: " + m.CapturedAt.ToString("g"),
            m.ClickLabel is null ? null : $"Clicked: {m.ClickLabel} ({m.ClickRole})", string.IsNullOrWhiteSpace(m.OcrText) ? null : "Text on screen:\n" + m.OcrText,
        }.Where(s => s != null));
        var report = await _ai.BugReportAsync(Renderer.Flatten(_doc), context);
        Dialogs.ShowText(this, L.T("Bug report"), report);
        return L.T("Bug report written");
    }

    // ── share ─────────────────────────────────────────────────────────────
    void BuildShareMenu()
    {
        Item("Copy image", null, CopyImage);
        Item("Copy as file", "Copy as file (paste into chat / mail / Explorer)", () => Copied(ShareService.CopyAsFile(_doc), "file"));
        Item("Copy text", null, async () => Copied(await Text() is { Length: > 0 } t && SafeClipboard.SetText(t), "text"));
        if (_service is { } svc) Item("Open text in Solvivan Text (edit, save, translate…)", null, async () => svc.OpenText(await Text(), _doc.DisplayTitle));
        ShareMenu.Items.Add(new Separator());
        Item("Export", "Export as PNG / JPG / PDF / GIF / TIFF…", () =>
        {
            var path = Prompt.SaveFile(this, "PNG|*.png|JPEG|*.jpg|PDF|*.pdf|GIF|*.gif|TIFF|*.tif", ShareService.SafeName(_doc.DisplayTitle) + ".png");
            if (path == null) return;
            ShareService.Export(Renderer.Flatten(_doc), path, _doc.DisplayTitle);
            Done("file", path, L.T("Exported") + ": " + path);
        });
        Item("Print", "Print…", () => Shell("print", "print", L.T("Sent to the printer")));
        Item("Open with", "Open with another app…", () => Shell("openwith", "app", ""));
        Item("Share via Windows", "Share via Windows (Mail, Teams, Outlook, Nearby…)", () => Shell("sharesheet", "windows", ""));
        ShareMenu.Items.Add(new Separator());
        Item("Create share link", "Create share link (Solvivan server)", async () =>
        {
            Status.Text = L.T("Uploading…");
            var url = (await ShareService.UploadAsync(_doc)).Url;
            SafeClipboard.SetText(url);
            Done("link", url, L.T("Link copied") + ": " + url);
        });
        Item("Send to Slack", null, async () =>
        {
            Status.Text = L.T("Sending…");
            Done("slack", await ShareService.SlackAsync(_doc), L.T("Sent to Slack"));
        });
    }

    void Item(string header, string? tip, Action act) => Item(header, tip, () => { act(); return Task.CompletedTask; });

    void Item(string header, string? tip, Func<Task> act)
    {
        var m = new MenuItem { Header = L.T(header), ToolTip = tip == null ? null : L.T(tip) };
        m.Click += async (_, _) =>
        {
            try { await act(); }
            catch (Exception e) { Status.Text = ""; Prompt.Error(this, e.Message); }
        };
        ShareMenu.Items.Add(m);
    }

    void CopyImage() => Copied(SafeClipboard.SetImage(Renderer.Flatten(_doc)), "image");

    void Copied(bool ok, string what)
    {
        if (ok) Done("clipboard", what, L.T("Copied"));
        else Prompt.Error(this, L.T("The clipboard is busy or there is nothing to copy. Try again."));
    }

    void Done(string target, string detail, string status) { if (_library != null) ShareService.Log(_library, _doc, target, detail); Status.Text = status; }

    async Task<string> Text()
    {
        await Words();
        return !string.IsNullOrWhiteSpace(_doc.Meta.OcrText) ? _doc.Meta.OcrText! : string.Join("\n", SmartRedact.Lines(_doc.Meta.OcrWords).Select(l => string.Join(" ", l.Select(w => w.Text))));
    }

    /// <summary>The flattened picture as a temporary PNG handed to the shell (print, open with, share sheet).</summary>
    void Shell(string verb, string target, string status)
    {
        var dir = Path.Combine(Path.GetTempPath(), "Prap", _doc.Meta.Id);
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, ShareService.SafeName(_doc.DisplayTitle) + ".png");
        File.WriteAllBytes(file, ClipFile.EncodePng(Renderer.Flatten(_doc)));
        Prompt.Shell(verb + ":" + file);
        Done(target, file, status);
    }

    // ── little builders ───────────────────────────────────────────────────
    static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    static Slider Slide(double min, double max, double value) =>
        new() { Minimum = min, Maximum = max, Value = value, Width = 90, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 8, 0) };
    static CheckBox Check(string text) => new() { Content = L.T(text), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 3, 8, 3) };
    static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }
    static FrameworkElement Sep() => new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4), Background = Theme.Brush("Line") };
    static TextBlock Label(string text) => new() { Text = L.T(text), Foreground = Theme.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
    static TextBlock Head(string text) => new() { Text = L.T(text), Foreground = Theme.Brush("Muted"), FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };

    Button Btn(string content, string tip, RoutedEventHandler click)
    {
        var b = new Button { Content = content, ToolTip = L.T(tip), Margin = new Thickness(2, 0, 2, 0), MinWidth = 30, Style = TryFindResource("Btn") as Style };
        b.Click += click;
        return b;
    }

    Button IconButton(string icon, string text, string tip, RoutedEventHandler click)
    {
        var b = Btn("", tip, click);
        b.Content = Icons.WithText(icon, L.T(text)); b.Tag = icon;
        return b;
    }

    Button SideBtn(string text, string tip, RoutedEventHandler click)
    {
        var b = Btn(L.T(text), tip, click);
        b.HorizontalAlignment = HorizontalAlignment.Stretch; b.HorizontalContentAlignment = HorizontalAlignment.Left; b.Margin = new Thickness(0, 2, 0, 2);
        return b;
    }
}
