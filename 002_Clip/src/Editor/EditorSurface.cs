using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Model;
using Clip.Render;
using Clip.Ui;

namespace Clip.Editor;

public enum EditorTool { Select, Move, Crop, CutOut, Replace, Arrow, Rect, Text, Stamp, Redact }

/// <summary>The picture being edited. It draws exactly what Renderer.Flatten draws (without the effects) and turns drags into
/// objects, crops and cuts. Its own coordinates are pixels of the cropped picture: zoom is a LayoutTransform and never changes them.</summary>
public sealed class EditorSurface : FrameworkElement
{
    sealed record State(BitmapSource Original, Int32Rect? Crop, List<Annotation> Objects, List<OcrWord> Words);
    enum Mode { None, Draw, Drag, End1, End2, Area }

    readonly ClipDocument _doc;
    readonly Stack<State> _undo = new(), _redo = new();
    string? _lastKey;           // style changes in a row (a slider being dragged) make one undo step
    EditorTool _tool;
    Mode _mode;
    Point _start, _last;
    bool _moved;
    Rect? _band;
    TextBox? _edit;
    Annotation? _editing;

    internal event Action? Changed, SelectionChanged;
    internal Action<string>? Report;

    internal EditorSurface(ClipDocument doc) { _doc = doc; Focusable = true; ClipToBounds = true; Cursor = Cursors.Cross; }

    public EditorTool Tool
    {
        get => _tool;
        set { EndEdit(); _tool = value; _band = null; _mode = Mode.None; Cursor = value == EditorTool.Select ? Cursors.Arrow : Cursors.Cross; InvalidateVisual(); }
    }
    public new ToolStyle Style { get; } = new();
    public Annotation? Selected { get; private set; }
    internal bool CanUndo => _undo.Count > 0;
    internal bool CanRedo => _redo.Count > 0;
    /// <summary>The shown part of the original: the crop, or all of it.</summary>
    internal Int32Rect View => _doc.Page.Crop is { Width: > 0, Height: > 0 } c ? c : new Int32Rect(0, 0, _doc.Original.PixelWidth, _doc.Original.PixelHeight);
    double Zoom => LayoutTransform is ScaleTransform s && s.ScaleX > 0 ? s.ScaleX : 1;

    public void SelectObject(Annotation? a)
    {
        if (a != _editing) EndEdit();
        Selected = a; _lastKey = null;
        SelectionChanged?.Invoke(); InvalidateVisual();
    }

    // ── undo ──────────────────────────────────────────────────────────────
    internal void Snapshot(string? key = null)
    {
        if (key != null && key == _lastKey) return;
        _lastKey = key;
        _undo.Push(Now()); _redo.Clear();
    }
    internal void Undo() { if (_undo.Count == 0) return; EndEdit(); _redo.Push(Now()); Apply(_undo.Pop()); }
    internal void Redo() { if (_redo.Count == 0) return; EndEdit(); _undo.Push(Now()); Apply(_redo.Pop()); }
    State Now() => new(_doc.Original, _doc.Page.Crop, _doc.Page.Objects.Select(o => o.Clone()).ToList(), _doc.Meta.OcrWords);
    void Apply(State s)
    {
        _doc.Original = s.Original; _doc.Page.Crop = s.Crop; _doc.Meta.OcrWords = s.Words;
        _doc.Page.Objects.Clear(); _doc.Page.Objects.AddRange(s.Objects);
        Selected = null; _lastKey = null; SelectionChanged?.Invoke();
        Refresh();
    }
    /// <summary>After any change to the document: redraw, resize, tell the window.</summary>
    internal void Refresh() { InvalidateMeasure(); InvalidateVisual(); Changed?.Invoke(); }

    /// <summary>A style control changed: the selected object follows (one undo step per run of the same control).</summary>
    internal void Restyle(string key, Action<Annotation> change)
    {
        if (Selected is not { } a) return;
        Snapshot(key); change(a);
        if (a == _editing) SyncEdit();
        Refresh();
    }

    // ── pointer: the mouse handlers call these with this element's coordinates ──
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { Focus(); CaptureMouse(); Down(e.GetPosition(this), e.ClickCount); e.Handled = true; }
    protected override void OnMouseMove(MouseEventArgs e) { if (_mode != Mode.None) MoveTo(e.GetPosition(this)); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { if (_mode != Mode.None) Up(e.GetPosition(this)); ReleaseMouseCapture(); }

    Point Img(Point p) => new(p.X + View.X, p.Y + View.Y);

    internal void Down(Point p, int clicks = 1)
    {
        EndEdit();
        var ip = Img(p); _start = _last = ip; _moved = false; _band = null; _mode = Mode.None;
        switch (Tool)
        {
            case EditorTool.Select:
            case EditorTool.Move when Selected is { Kind: ShapeKind.Image } s && Renderer.Bounds(s).Contains(ip):
                if (EndAt(ip) is { } end) { _mode = end; break; }
                var hit = Tool == EditorTool.Move ? Selected : HitTest(ip);
                if (hit != Selected) SelectObject(hit);
                if (hit == null) break;
                _mode = Mode.Drag;
                if (clicks == 2 && hit.Kind == ShapeKind.Text) { _mode = Mode.None; Snapshot(); BeginEdit(hit); }
                break;
            case EditorTool.Arrow or EditorTool.Rect or EditorTool.Redact or EditorTool.Stamp:
                Snapshot();
                var a = New(Tool switch { EditorTool.Arrow => ShapeKind.Arrow, EditorTool.Rect => ShapeKind.Rect, EditorTool.Stamp => ShapeKind.Stamp, _ => ShapeKind.Redact });
                a.X1 = a.X2 = ip.X; a.Y1 = a.Y2 = ip.Y;
                _doc.Page.Objects.Add(a); SelectObject(a); _mode = Mode.Draw;
                break;
            case EditorTool.Text:
                Snapshot();
                var t = New(ShapeKind.Text); t.Text = L.T("Text"); t.X1 = ip.X; t.Y1 = ip.Y - t.FontSize * 0.7;
                var b = Renderer.Bounds(t); t.X2 = b.Right; t.Y2 = b.Bottom;
                _doc.Page.Objects.Add(t); SelectObject(t); BeginEdit(t); Refresh();
                break;
            default: _mode = Mode.Area; break;
        }
        InvalidateVisual();
    }

    internal void MoveTo(Point p)
    {
        var ip = Img(p); var d = ip - _last; var a = Selected;
        if (_mode is Mode.Drag or Mode.End1 or Mode.End2 && !_moved && (ip - _start).Length >= 1) { Snapshot(); _moved = true; }
        switch (_mode)
        {
            case Mode.Draw when a != null:
                var q = ip;
                if (a.Kind == ShapeKind.Stamp || a.Kind == ShapeKind.Rect && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    var s = Math.Max(Math.Abs(q.X - _start.X), Math.Abs(q.Y - _start.Y));
                    q = new Point(_start.X + (q.X < _start.X ? -s : s), _start.Y + (q.Y < _start.Y ? -s : s));
                }
                a.X2 = q.X; a.Y2 = q.Y; break;
            case Mode.Drag when a != null && _moved: a.X1 += d.X; a.X2 += d.X; a.Y1 += d.Y; a.Y2 += d.Y; break;
            case Mode.End1 when a != null && _moved: a.X1 = ip.X; a.Y1 = ip.Y; break;
            case Mode.End2 when a != null && _moved: a.X2 = ip.X; a.Y2 = ip.Y; break;
            case Mode.Area: _band = new Rect(_start, ip); break;
        }
        _last = ip; InvalidateVisual();
    }

    internal void Up(Point p)
    {
        MoveTo(p);
        var (mode, a, r) = (_mode, Selected, new Rect(_start, Img(p)));
        var tiny = r.Width < 4 && r.Height < 4;
        _mode = Mode.None; _band = null;
        if (mode == Mode.Draw && a != null)
        {
            if (tiny) Place(a, _start);
            if (a.Kind != ShapeKind.Arrow) Normalize(a);
            Refresh();
        }
        else if (mode is Mode.Drag or Mode.End1 or Mode.End2 && _moved && a != null)
        {
            if (a.Kind is not (ShapeKind.Arrow or ShapeKind.Text)) Normalize(a);
            Refresh();
        }
        else if (mode == Mode.Area) Act(r, tiny);
        InvalidateVisual();
    }

    /// <summary>A click without a drag still places a shape, at a useful default size.</summary>
    void Place(Annotation a, Point p)
    {
        var s = a.Kind == ShapeKind.Stamp ? a.FontSize : a.Kind == ShapeKind.Arrow ? 0 : 80;
        (a.X1, a.Y1, a.X2, a.Y2) = a.Kind == ShapeKind.Arrow ? (p.X - 90, p.Y - 60, p.X, p.Y) : (p.X - s, p.Y - s / (a.Kind == ShapeKind.Stamp ? 1 : 2), p.X + s, p.Y + s / (a.Kind == ShapeKind.Stamp ? 1 : 2));
    }

    static void Normalize(Annotation a) =>
        (a.X1, a.Y1, a.X2, a.Y2) = (Math.Min(a.X1, a.X2), Math.Min(a.Y1, a.Y2), Math.Max(a.X1, a.X2), Math.Max(a.Y1, a.Y2));

    Annotation New(ShapeKind k)
    {
        var redact = k == ShapeKind.Redact;
        return new()
        {
            Kind = k, Color = Style.Color, Stroke = Style.Stroke, FontSize = Style.FontSize, Opacity = redact ? 1 : Style.Opacity,
            Bold = Style.Bold, Shadow = !redact && Style.Shadow, Glyph = k == ShapeKind.Stamp ? Style.Glyph : null, Redact = Style.Redact,
        };
    }

    Annotation? HitTest(Point p)
    {
        for (int i = _doc.Page.Objects.Count - 1; i >= 0; i--)
        {
            var a = _doc.Page.Objects[i]; var slack = Math.Max(6 / Zoom, a.Stroke);
            if (a.Kind == ShapeKind.Arrow ? Distance(p, new Point(a.X1, a.Y1), new Point(a.X2, a.Y2)) <= slack + a.Stroke : Inflate(Renderer.Bounds(a), slack).Contains(p)) return a;
        }
        return null;
    }

    Mode? EndAt(Point p)
    {
        if (Selected is not { Kind: not ShapeKind.Text } a) return null;
        var near = 8 / Zoom;
        return (p - new Point(a.X1, a.Y1)).Length <= near ? Mode.End1 : (p - new Point(a.X2, a.Y2)).Length <= near ? Mode.End2 : null;
    }

    static double Distance(Point p, Point a, Point b)
    {
        var ab = b - a; var t = ab.LengthSquared < 1e-6 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1);
        return (p - (a + t * ab)).Length;
    }

    static Rect Inflate(Rect r, double by) { r.Inflate(by, by); return r; }

    // ── area tools ────────────────────────────────────────────────────────
    Int32Rect Pixels(Rect r)
    {
        var v = View; r.Intersect(new Rect(v.X, v.Y, v.Width, v.Height));
        return r.IsEmpty ? default : new Int32Rect((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));
    }

    void Act(Rect r, bool tiny)
    {
        var ir = Pixels(r);
        switch (Tool)
        {
            case EditorTool.Crop when ir.Width >= 8 && ir.Height >= 8: Snapshot(); _doc.Page.Crop = ir; Refresh(); break;
            case EditorTool.CutOut when !tiny: CutOut(r); break;
            case EditorTool.Move: SmartMove(!tiny ? ir : Words(Inflate(r, 3)) is { Count: > 0 } ws ? Pixels(Inflate(Box(ws[^1]), 3)) : default); break;
            case EditorTool.Replace: Replace(Words(tiny ? Inflate(r, 3) : r)); break;
        }
    }

    List<OcrWord> Words(Rect r) => _doc.Meta.OcrWords.Where(w => Box(w).IntersectsWith(r)).ToList();
    static Rect Box(OcrWord w) => new(w.X, w.Y, w.W, w.H);

    /// <summary>Removes the strip (wide drag = rows, tall = columns) and joins the rest; objects, crop and OCR boxes follow.</summary>
    void CutOut(Rect r)
    {
        var src = _doc.Original; int W = src.PixelWidth, H = src.PixelHeight; var rows = r.Width >= r.Height; var v = View;
        int a = (int)Math.Round(rows ? Math.Max(v.Y, r.Top) : Math.Max(v.X, r.Left)), b = (int)Math.Round(rows ? Math.Min(v.Y + v.Height, r.Bottom) : Math.Min(v.X + v.Width, r.Right));
        if (b - a < 2 || b - a >= (rows ? H : W) - 1) return;
        Snapshot();
        int n = b - a, nw = rows ? W : W - n, nh = rows ? H - n : H;
        var px = new byte[W * H * 4]; var o = new byte[nw * nh * 4];
        new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0).CopyPixels(px, W * 4, 0);
        if (rows) { Buffer.BlockCopy(px, 0, o, 0, a * W * 4); Buffer.BlockCopy(px, b * W * 4, o, a * W * 4, (H - b) * W * 4); }
        else for (int y = 0; y < H; y++) { Buffer.BlockCopy(px, y * W * 4, o, y * nw * 4, a * 4); Buffer.BlockCopy(px, (y * W + b) * 4, o, (y * nw + a) * 4, (W - b) * 4); }
        double F(double z) => z < a ? z : z >= b ? z - n : a;
        _doc.Original = Renderer.Bmp(nw, nh, o);
        foreach (var x in _doc.Page.Objects)
            if (rows) { x.Y1 = F(x.Y1); x.Y2 = F(x.Y2); } else { x.X1 = F(x.X1); x.X2 = F(x.X2); }
        if (_doc.Page.Crop is { } c)
        {
            var k = rows ? new Int32Rect(c.X, (int)F(c.Y), c.Width, (int)(F(c.Y + c.Height) - F(c.Y))) : new Int32Rect((int)F(c.X), c.Y, (int)(F(c.X + c.Width) - F(c.X)), c.Height);
            _doc.Page.Crop = k.Width > 0 && k.Height > 0 ? k : null;
        }
        _doc.Meta.OcrWords = _doc.Meta.OcrWords
            .Select(w => rows ? w with { Y = F(w.Y), H = F(w.Y + w.H) - F(w.Y) } : w with { X = F(w.X), W = F(w.X + w.W) - F(w.X) })
            .Where(w => w.W > 0 && w.H > 0).ToList();
        Refresh();
    }

    /// <summary>Smart Move: the area becomes a movable image over a patch filled in from its surroundings.</summary>
    void SmartMove(Int32Rect r)
    {
        if (r.Width < 3 || r.Height < 3) { Report?.Invoke(L.T("Drag around what you want to move, or click on text.")); return; }
        Snapshot();
        _doc.Page.Objects.Add(Picture(Renderer.Fill(_doc.Original, r), r, "fill"));
        var piece = Picture(new CroppedBitmap(_doc.Original, r), r, "move");
        _doc.Page.Objects.Add(piece); SelectObject(piece); Refresh();
    }

    /// <summary>Text Replace: the words are painted over and the new text is written in their place, size and colour.</summary>
    void Replace(List<OcrWord> words)
    {
        if (words.Count == 0) { Report?.Invoke(L.T("Click on text in the picture to retype it.")); return; }
        var box = words.Select(Box).Aggregate(Rect.Union);
        var text = Dialogs.Prompt(Window.GetWindow(this), L.T("Text Replace"), L.T("New text:"), string.Join(" ", words.Select(w => w.Text)));
        if (text == null) return;
        var ir = Pixels(Inflate(box, 2));
        var (_, ink) = Renderer.Tones(_doc.Original, ir);
        Snapshot();
        _doc.Page.Objects.Add(Picture(Renderer.Fill(_doc.Original, ir), ir, "replace"));
        var t = new Annotation { Kind = ShapeKind.Text, Text = text, FontSize = Math.Max(6, box.Height), Color = $"#{ink.R:X2}{ink.G:X2}{ink.B:X2}", X1 = box.X, Y1 = box.Y - box.Height * 0.2, Reason = "replace" };
        var b = Renderer.Bounds(t); t.X2 = b.Right; t.Y2 = b.Bottom;
        _doc.Page.Objects.Add(t); SelectObject(t); Refresh();
    }

    static Annotation Picture(BitmapSource img, Int32Rect r, string why) => new()
    {
        Kind = ShapeKind.Image, X1 = r.X, Y1 = r.Y, X2 = r.X + r.Width, Y2 = r.Y + r.Height, Reason = why,
        Data = Convert.ToBase64String(ClipFile.EncodePng(img)),
    };

    // ── typing text in place ──────────────────────────────────────────────
    void BeginEdit(Annotation a)
    {
        _editing = a;
        _edit = new TextBox { Text = a.Text ?? "", AcceptsReturn = true, Padding = new Thickness(0), BorderThickness = new Thickness(1), MinWidth = 40,
                              Background = new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)), BorderBrush = Theme.Brush("Accent") };
        SyncEdit();
        _edit.TextChanged += (_, _) => { if (_editing != null && _edit != null) { _editing.Text = _edit.Text; InvalidateMeasure(); Changed?.Invoke(); } };
        _edit.LostKeyboardFocus += (_, _) => EndEdit();
        _edit.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape || e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { EndEdit(); e.Handled = true; } };
        AddVisualChild(_edit);
        _edit.SelectAll();
        var box = _edit;
        Dispatcher.BeginInvoke(() => { if (_edit == box) box.Focus(); }, DispatcherPriority.Input);
        InvalidateMeasure(); InvalidateVisual();
    }

    void SyncEdit()
    {
        if (_edit == null || _editing == null) return;
        _edit.FontSize = Math.Max(1, _editing.FontSize); _edit.FontWeight = _editing.Bold ? FontWeights.Bold : FontWeights.Normal;
        _edit.FontFamily = new FontFamily("Segoe UI"); _edit.Opacity = Math.Clamp(_editing.Opacity, 0.3, 1);
        try { _edit.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_editing.Color)); } catch (FormatException) { }
        InvalidateMeasure();
    }

    /// <summary>Ends typing: an emptied text is removed, otherwise its box is measured again.</summary>
    internal void EndEdit()
    {
        if (_edit == null) return;
        var (box, a) = (_edit, _editing);
        _edit = null; _editing = null;
        RemoveVisualChild(box);
        if (a != null && string.IsNullOrWhiteSpace(a.Text)) { _doc.Page.Objects.Remove(a); if (Selected == a) SelectObject(null); }
        else if (a != null) { var b = Renderer.Bounds(a); a.X2 = b.Right; a.Y2 = b.Bottom; }
        Refresh();
    }

    protected override int VisualChildrenCount => _edit == null ? 0 : 1;
    protected override Visual GetVisualChild(int index) => _edit ?? throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size available)
    {
        _edit?.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var v = View; return new Size(v.Width, v.Height);
    }

    protected override Size ArrangeOverride(Size size)
    {
        if (_edit != null && _editing != null) _edit.Arrange(new Rect(new Point(_editing.X1 - View.X - 3, _editing.Y1 - View.Y - 2), _edit.DesiredSize));
        return size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var v = View; var z = Zoom;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, v.Width, v.Height));   // hit-testable everywhere
        dc.PushTransform(new TranslateTransform(-v.X, -v.Y));
        Renderer.DrawPage(dc, _doc, _editing);
        var accent = Theme.Brush("Accent"); var dash = new Pen(accent, 1.5 / z) { DashStyle = DashStyles.Dash };
        if (Selected is { } a && a != _editing)
        {
            dc.DrawRectangle(null, dash, Inflate(Renderer.Bounds(a), 3 / z));
            if (a.Kind != ShapeKind.Text)
                foreach (var p in new[] { new Point(a.X1, a.Y1), new Point(a.X2, a.Y2) }) dc.DrawEllipse(Brushes.White, new Pen(accent, 1.5 / z), p, 5 / z, 5 / z);
        }
        if (_band is { } r)
        {
            if (Tool == EditorTool.CutOut) r = r.Width >= r.Height ? new Rect(v.X, r.Y, v.Width, r.Height) : new Rect(r.X, v.Y, r.Width, v.Height);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)), dash, r);
        }
        dc.Pop();
    }
}
