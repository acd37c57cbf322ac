using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clip.Ui;

namespace Clip.Capture;

/// <summary>What was picked, in pixels relative to the virtual screen. Areas: the parts of a
/// multiple-area pick (Rect is then their bounds).</summary>
public sealed class Selection(Int32Rect rect, WindowInfo? window, List<Int32Rect>? areas)
{
    public Int32Rect Rect { get; } = rect;
    public WindowInfo? Window { get; } = window;
    public List<Int32Rect>? Areas { get; } = areas;
}

public sealed class SelectOptions
{
    /// <summary>UI elements to snap to and name under the pointer.</summary>
    public List<UiElements.Element> Elements { get; set; } = new();
    public bool Multiple { get; set; }
    /// <summary>A frame of this many pixels follows the pointer; a click places it.</summary>
    public Size? FixedSize { get; set; }
    /// <summary>A drag already in progress from this absolute point (the hold gesture's button is still down).</summary>
    public System.Drawing.Point? StartDrag { get; set; }
}

/// <summary>
/// Full-screen over the frozen shot: drag a region, click a window or a button, Enter = full screen
/// (or done, with several areas), Esc = cancel. Works in shot pixels; the window covers the virtual
/// screen in pixels, so one scale turns pointer positions into them whatever the monitors' DPI.
/// </summary>
public sealed class RegionSelectWindow : Window
{
    const double Slop = 4;
    readonly BitmapSource _shot;
    readonly Int32Rect _screen;
    readonly List<WindowInfo> _windows;
    readonly SelectOptions _o;
    readonly Canvas _canvas = new();
    readonly System.Windows.Shapes.Path _shade = new() { Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)), IsHitTestVisible = false };
    readonly Rectangle _frame = new() { StrokeThickness = 2, IsHitTestVisible = false };
    readonly TextBlock _label = new() { Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(220, 28, 32, 36)), Padding = new Thickness(6, 2, 6, 2), FontSize = 12, IsHitTestVisible = false };
    readonly List<Int32Rect> _areas = new();
    Point? _down;
    bool _dragging;
    Rect _current;
    WindowInfo? _hover;
    DispatcherTimer? _poll;

    public Selection? Result { get; private set; }

    public RegionSelectWindow(BitmapSource shot, Int32Rect screen, IEnumerable<WindowInfo> windows, string hint, SelectOptions options)
    {
        _shot = shot; _screen = screen; _windows = windows.ToList(); _o = options;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true; ShowInTaskbar = false;
        Background = Brushes.Black; Cursor = Cursors.Cross; Title = "Prap selection";
        _frame.Stroke = Theme.Brush("Accent");
        if (_o.Multiple) hint += " · Enter = done";
        var tip = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 28, 32, 36)), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 24, 0, 0), IsHitTestVisible = false,
            Child = new TextBlock { Text = L.T(hint), Foreground = Brushes.White, FontSize = 14 },
        };
        _canvas.Children.Add(_shade); _canvas.Children.Add(_frame); _canvas.Children.Add(_label);
        Content = new Grid { Children = { new Image { Source = shot, Stretch = Stretch.Fill }, _canvas, tip } };
        SourceInitialized += (_, _) => Place();
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(Place);             // WPF rescales on a DPI change; keep covering the pixels
        Loaded += (_, _) =>
        {
            Activate(); Focus(); Keyboard.Focus(this);
            if (_o.StartDrag is { } s)
            {
                _down = new Point(s.X - _screen.X, s.Y - _screen.Y);
                _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
                _poll.Tick += (_, _) => PollDrag();
                _poll.Start();
            }
            else if (GetCursorPos(out var c)) Track(new Point(c.X - _screen.X, c.Y - _screen.Y), false);
        };
        SizeChanged += (_, _) => Render();
        Closed += (_, _) => _poll?.Stop();
        MouseMove += (_, e) => { if (_poll == null) Track(Px(e), e.LeftButton == MouseButtonState.Pressed); };
        MouseLeftButtonDown += (_, e) => { if (_poll == null) { _down = Px(e); _dragging = false; CaptureMouse(); } };
        MouseLeftButtonUp += (_, e) => { if (_poll == null && _down != null) { ReleaseMouseCapture(); Track(Px(e), true); Commit(); } };
        MouseRightButtonUp += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Enter) Finish();
        };
    }

    void Place() => ScreenCapture.PlacePixels(this, _screen.X, _screen.Y, _screen.Width, _screen.Height);

    /// <summary>Shot pixels per device-independent unit of this window.</summary>
    double Scale => _shot.PixelWidth / Math.Max(1, _canvas.ActualWidth);
    Point Px(MouseEventArgs e) { var p = e.GetPosition(_canvas); return new Point(p.X * Scale, p.Y * Scale); }

    /// <summary>Follows the pointer: a drag makes a rectangle; otherwise the fixed frame, or what is under it.</summary>
    void Track(Point p, bool pressed)
    {
        _label.Text = "";
        if (_o.FixedSize is { } fs)
        {
            double w = Math.Min(fs.Width, _shot.PixelWidth), h = Math.Min(fs.Height, _shot.PixelHeight);
            _current = new Rect(Math.Clamp(p.X - w / 2, 0, _shot.PixelWidth - w), Math.Clamp(p.Y - h / 2, 0, _shot.PixelHeight - h), w, h);
            _hover = null;
        }
        else if (pressed && _down is { } d && (_dragging || (p - d).Length > Slop))
        {
            _dragging = true; _hover = null;
            _current = Rect.Intersect(new Rect(d, p), new Rect(0, 0, _shot.PixelWidth, _shot.PixelHeight));
        }
        else if (!_dragging) Snap(p);
        Render();
    }

    /// <summary>The topmost window under the point, or its smallest UI element there.</summary>
    void Snap(Point p)
    {
        _hover = _windows.FirstOrDefault(w => w.Bounds.Contains(p));
        var el = _hover == null ? null : _o.Elements.Where(e => e.Window == _hover.Handle && e.Bounds.Contains(p) && !e.Bounds.Contains(_hover.Bounds))
            .MinBy(e => e.Bounds.Width * e.Bounds.Height);
        _current = el?.Bounds ?? _hover?.Bounds ?? new Rect(0, 0, _shot.PixelWidth, _shot.PixelHeight);
        _label.Text = el != null ? (el.Name.Length > 0 ? $"{el.Name} · {el.Role}" : el.Role) : _hover?.Title ?? "";
        if (el != null) _hover = null;                                     // an element is an area, not the window
    }

    void Render()
    {
        Geometry shade = new RectangleGeometry(new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight));
        foreach (var a in _areas.Select(a => Dip(new Rect(a.X, a.Y, a.Width, a.Height))).Append(Dip(_current)))
            shade = new CombinedGeometry(GeometryCombineMode.Exclude, shade, new RectangleGeometry(a));
        _shade.Data = shade;
        var r = Dip(_current);
        Canvas.SetLeft(_frame, r.X); Canvas.SetTop(_frame, r.Y); _frame.Width = r.Width; _frame.Height = r.Height;
        var size = $"{(int)Math.Round(_current.Width)} × {(int)Math.Round(_current.Height)}";
        _label.Text = _label.Text.Length > 0 ? $"{size}   {_label.Text}" : size;
        Canvas.SetLeft(_label, r.X); Canvas.SetTop(_label, r.Y >= 24 ? r.Y - 22 : r.Y + 4);
    }

    Rect Dip(Rect px) => px.IsEmpty ? new Rect() : new Rect(px.X / Scale, px.Y / Scale, px.Width / Scale, px.Height / Scale);

    static Int32Rect Whole(Rect r) => new((int)Math.Round(r.X), (int)Math.Round(r.Y), Math.Max(1, (int)Math.Round(r.Width)), Math.Max(1, (int)Math.Round(r.Height)));

    /// <summary>A pick is made: the result, or one more area when collecting several.</summary>
    void Commit()
    {
        _down = null; _dragging = false;
        if (_current.IsEmpty || _current.Width < 2 || _current.Height < 2) return;
        if (!_o.Multiple) { Result = new Selection(Whole(_current), _hover, null); Close(); return; }
        _areas.Add(Whole(_current));
        Render();
    }

    /// <summary>Enter: the areas collected so far, or the whole screen.</summary>
    void Finish()
    {
        if (_areas.Count > 0)
        {
            int x = _areas.Min(a => a.X), y = _areas.Min(a => a.Y);
            Result = new Selection(new Int32Rect(x, y, _areas.Max(a => a.X + a.Width) - x, _areas.Max(a => a.Y + a.Height) - y), null, _areas.ToList());
        }
        else Result = new Selection(new Int32Rect(0, 0, _shot.PixelWidth, _shot.PixelHeight), null, null);
        Close();
    }

    /// <summary>Hold gesture: the button went down in another program, so its state is read, not received.</summary>
    void PollDrag()
    {
        if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) { Close(); return; }
        if (!GetCursorPos(out var c)) return;
        var p = new Point(c.X - _screen.X, c.Y - _screen.Y);
        bool held = (GetAsyncKeyState(0x01) & 0x8000) != 0;
        Track(p, true);
        if (held) return;
        _poll!.Stop();
        if (!_dragging) Snap(p);
        Commit();
        if (IsVisible && !_o.Multiple) Close();
    }

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
}
