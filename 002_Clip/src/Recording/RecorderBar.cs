using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Clip.Ai;
using Clip.Capture;
using Clip.Ui;
using Windows.Media.Audio;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Clip.Recording;

/// The small bar over an area being recorded: Record / Pause / Stop / Cancel and the time.
/// MP4: frames go to the Windows transcoder as H.264 while the microphone records beside them,
/// joined into one file at the end. GIF: frames go through GifWriter. Result = the saved path, null = cancelled.
public sealed class RecorderBar : Window
{
    public string? Result { get; private set; }
    public List<RecordedClick> Clicks { get; } = new();

    private readonly Int32Rect _area;
    private readonly string _path;
    private readonly RecordFormat _format;
    private readonly bool _cameraOnly, _cursor;
    private readonly int _delay;
    private readonly Stopwatch _clock = new();                  // recorded time: stands still while paused
    private readonly DispatcherTimer _tick;
    private readonly TextBlock _time = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0), MinWidth = 54, FontFamily = new FontFamily("Consolas") };
    private readonly Button _rec, _pause, _stop;
    private readonly Channel<(byte[] Px, TimeSpan T)> _frames = Channel.CreateBounded<(byte[] Px, TimeSpan T)>(
        new BoundedChannelOptions(90) { FullMode = BoundedChannelFullMode.DropOldest });   // a slow encoder skips frames, never the clock
    private readonly string _videoTmp = Temp(".mp4"), _audioTmp = Temp(".m4a");
    private Window? _outline;
    private WgcSession? _wgc;
    private FrameData? _latest;
    private Int32Rect _monitor;
    private Task? _encoder;
    private AudioGraph? _graph;
    private AudioFileOutputNode? _mic;
    private Native.MouseHook? _hook;
    private bool _started, _done, _closable;

    public RecorderBar(Int32Rect area, string path, RecordFormat format, bool cameraOnly, CaptureSetup? setup)
    {
        // H.264 wants even sizes.
        _area = format == RecordFormat.Mp4 ? new Int32Rect(area.X, area.Y, Math.Max(2, area.Width & ~1), Math.Max(2, area.Height & ~1)) : area;
        _path = path; _format = format; _cameraOnly = cameraOnly;
        _cursor = setup?.Cursor ?? true;
        _delay = setup is { Delay: true } ? Math.Max(0, setup.DelaySeconds) : 0;
        Theme.Dress(this);
        Title = L.T("Recording");
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        _rec = Btn("● " + L.T("Record"), "Primary", async () => await StartAsync());
        _pause = Btn("❚❚", "Secondary", Pause);
        _pause.Visibility = Visibility.Collapsed;
        _stop = Btn("■ " + L.T("Stop"), "Secondary", async () => await FinishAsync(true));
        _stop.IsEnabled = false;
        var grip = new TextBlock { Text = "⠿", ToolTip = L.T("Drag to move"), Cursor = Cursors.SizeAll, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Brush("Muted") };
        grip.MouseLeftButtonDown += (_, _) => DragMove();
        Content = new Border
        {
            Background = Theme.Brush("Panel"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4, 4, 4),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { grip, _time, _rec, _pause, _stop, Btn(L.T("Cancel"), "Secondary", async () => await FinishAsync(false)) } },
        };
        _time.Text = (format == RecordFormat.Gif ? "GIF " : "") + "00:00";
        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(format == RecordFormat.Gif ? 100 : 33) };
        _tick.Tick += (_, _) => Grab();
        // Never in its own recording; its clicks leave the focus where it was (the presenter's stage keeps ← →).
        SourceInitialized += (_, _) => { SetWindowDisplayAffinity(Hwnd(this), 0x11); SetWindowLong(Hwnd(this), -20, GetWindowLong(Hwnd(this), -20) | 0x08000000); };
        Loaded += (_, _) => { Place(); if (!cameraOnly) ShowOutline(); };
        // Closed from outside (the presenter's stage went away): keep what was recorded.
        Closing += (_, e) => { if (_closable) return; e.Cancel = true; _ = FinishAsync(_started); };
        Closed += (_, _) => { _outline?.Close(); Unhook(); };
    }

    private Button Btn(string text, string style, Action click)
    {
        var b = new Button { Content = text, Focusable = false, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(10, 4, 10, 4) };
        b.SetResourceReference(StyleProperty, style);
        b.Click += (_, _) => click();
        return b;
    }

    private async Task StartAsync()
    {
        _rec.IsEnabled = false;
        for (var s = _delay; s > 0; s--) { _time.Text = s + "…"; await Task.Delay(1000); }
        try
        {
            if (!_done && _format == RecordFormat.Mp4) await StartMicAsync();
            if (_done) { _graph?.Dispose(); return; }                          // cancelled meanwhile
            _encoder = Task.Run(_format == RecordFormat.Mp4 ? EncodeMp4Async : (Func<Task>)EncodeGifAsync);
            StartScreen();
        }
        catch (Exception ex) { Toast.Show("Couldn't start recording: " + ex.Message); await FinishAsync(false); return; }
        if (!_cameraOnly) _hook = new Native.MouseHook(OnMouse);
        _started = true;
        _graph?.Start();
        _clock.Start();
        Grab();
        _tick.Start();
        _rec.Visibility = Visibility.Collapsed;
        _pause.Visibility = Visibility.Visible;
        _stop.IsEnabled = true;
    }

    private void Pause()
    {
        if (_clock.IsRunning) { _clock.Stop(); _graph?.Stop(); _pause.Content = "● " + L.T("Record"); }
        else { _graph?.Start(); _clock.Start(); _pause.Content = "❚❚"; }
    }

    /// One frame per tick: the newest GPU frame of the monitor, cut to the area, or a GDI grab when the
    /// area spans monitors or Windows.Graphics.Capture isn't there. MP4 rows go bottom-up, as Media Foundation reads RGB.
    private void Grab()
    {
        var t = _clock.Elapsed;
        _time.Text = (_format == RecordFormat.Gif ? "GIF " : "") + $"{(int)t.TotalMinutes:00}:{t.Seconds:00}" + (_clock.IsRunning ? "" : " ❚❚");
        if (!_clock.IsRunning) return;
        if (_encoder is { IsFaulted: true }) { _ = FinishAsync(false); return; }   // FinishAsync reports why
        int w = _area.Width, h = _area.Height, ox = 0, oy = 0, sw, sh;
        byte[] src;
        if (_wgc != null && Volatile.Read(ref _latest) is { } f) { src = f.Pixels; sw = f.Width; sh = f.Height; ox = _area.X - _monitor.X; oy = _area.Y - _monitor.Y; }
        else
        {
            BitmapSource shot = ScreenCapture.CaptureRect(_area);
            if (shot.Format != PixelFormats.Bgra32) shot = new FormatConvertedBitmap(shot, PixelFormats.Bgra32, null, 0);
            sw = shot.PixelWidth; sh = shot.PixelHeight;
            src = new byte[sw * sh * 4];
            shot.CopyPixels(src, sw * 4, 0);
            if (_cursor) DrawCursor(src, sw, sh);
            for (int i = 3; i < src.Length; i += 4) src[i] = 255;
        }
        var px = new byte[w * h * 4];
        int cw = Math.Min(w, sw - ox) * 4;
        bool flip = _format == RecordFormat.Mp4;
        for (int r = 0; r < h && oy + r < sh && cw > 0; r++)
            Buffer.BlockCopy(src, ((oy + r) * sw + ox) * 4, px, (flip ? h - 1 - r : r) * w * 4, cw);
        _frames.Writer.TryWrite((px, t));
    }

    private void DrawCursor(byte[] px, int w, int h)
    {
        var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref ci) || (ci.flags & 1) == 0) return;
        var pin = GCHandle.Alloc(px, GCHandleType.Pinned);
        try
        {
            using var bmp = new System.Drawing.Bitmap(w, h, w * 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb, pin.AddrOfPinnedObject());
            using var g = System.Drawing.Graphics.FromImage(bmp);
            var dc = g.GetHdc();
            DrawIconEx(dc, ci.x - _area.X, ci.y - _area.Y, ci.hCursor, 0, 0, 0, 0, 3 /* DI_NORMAL */);
            g.ReleaseHdc(dc);
        }
        finally { pin.Free(); }
    }

    private void StartScreen()
    {
        var area = new System.Drawing.Rectangle(_area.X, _area.Y, _area.Width, _area.Height);
        var mon = System.Windows.Forms.Screen.FromRectangle(area).Bounds;
        if (!WgcSession.IsSupported || !mon.Contains(area)) return;
        _monitor = new Int32Rect(mon.X, mon.Y, mon.Width, mon.Height);
        _wgc = WgcSession.ForMonitor(MonitorFromPoint(new POINT { X = area.X + area.Width / 2, Y = area.Y + area.Height / 2 }, 2));
        _wgc.FrameArrived += f => Volatile.Write(ref _latest, f);
        _wgc.Start(_cursor);
    }

    private async Task StartMicAsync()
    {
        var g = await AudioGraph.CreateAsync(new AudioGraphSettings(Windows.Media.Render.AudioRenderCategory.Media));
        if (g.Status != AudioGraphCreationStatus.Success) return;
        var input = await g.Graph.CreateDeviceInputNodeAsync(Windows.Media.Capture.MediaCategory.Speech);
        if (input.Status != AudioDeviceNodeCreationStatus.Success) { g.Graph.Dispose(); return; }   // no microphone: a silent video
        File.WriteAllBytes(_audioTmp, []);
        var output = await g.Graph.CreateFileOutputNodeAsync(await StorageFile.GetFileFromPathAsync(_audioTmp), MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High));
        if (output.Status != AudioFileNodeCreationStatus.Success) { g.Graph.Dispose(); return; }
        input.DeviceInputNode.AddOutgoingConnection(output.FileOutputNode);
        _graph = g.Graph; _mic = output.FileOutputNode;
    }

    private async Task EncodeMp4Async()
    {
        uint w = (uint)_area.Width, h = (uint)_area.Height;
        var raw = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, w, h);
        raw.Properties[new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6")] = unchecked((uint)-(int)(w * 4));   // MF_MT_DEFAULT_STRIDE: bottom-up
        var mss = new MediaStreamSource(new VideoStreamDescriptor(raw)) { BufferTime = TimeSpan.Zero };
        mss.Starting += (_, e) => e.Request.SetActualStartPosition(TimeSpan.Zero);
        mss.SampleRequested += async (_, e) =>
        {
            var wait = e.Request.GetDeferral();
            try { e.Request.Sample = await _frames.Reader.WaitToReadAsync() && _frames.Reader.TryRead(out var f) ? MediaStreamSample.CreateFromBuffer(f.Px.AsBuffer(), f.T) : null; }
            finally { wait.Complete(); }
        };
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Audio = null;
        profile.Video.Width = w; profile.Video.Height = h;
        profile.Video.FrameRate.Numerator = 30; profile.Video.FrameRate.Denominator = 1;
        profile.Video.Bitrate = (uint)Math.Clamp(w * h * 4L, 1_000_000, 16_000_000);
        File.WriteAllBytes(_videoTmp, []);
        using var stream = await (await StorageFile.GetFileFromPathAsync(_videoTmp)).OpenAsync(FileAccessMode.ReadWrite);
        var prep = await new MediaTranscoder { HardwareAccelerationEnabled = true }.PrepareMediaStreamSourceTranscodeAsync(mss, stream, profile);
        if (!prep.CanTranscode) throw new IOException("Can't encode video: " + prep.FailureReason);
        await prep.TranscodeAsync();
    }

    private async Task EncodeGifAsync()
    {
        using var gif = new GifWriter(_path, _area.Width, _area.Height, looping: true);
        (byte[] Px, TimeSpan T)? prev = null;
        await foreach (var f in _frames.Reader.ReadAllAsync())
        {
            if (prev is { } p) gif.AddFrame(p.Px, _area.Width * 4, 0, 0, delayMs: (int)(f.T - p.T).TotalMilliseconds);
            prev = f;
        }
        if (prev is { } last) gif.AddFrame(last.Px, _area.Width * 4, 0, 0, delayMs: Math.Max(100, (int)(_clock.Elapsed - last.T).TotalMilliseconds));
    }

    private async Task FinishAsync(bool save)
    {
        if (_done) return;
        _done = true;
        _tick.Stop(); _clock.Stop(); Unhook();
        ((UIElement)Content).IsEnabled = false;
        _wgc?.Dispose(); _wgc = null;
        _frames.Writer.TryComplete();
        _graph?.Stop();
        if (save) _time.Text = L.T("Rendering…");
        try
        {
            if (_encoder != null) await _encoder;
            if (_mic != null) await _mic.FinalizeAsync();
            _graph?.Dispose();
            if (save && _encoder != null)
            {
                if (_format == RecordFormat.Mp4) await JoinAsync();
                Result = _path;
            }
        }
        catch (Exception ex) { Toast.Show("Recording failed: " + ex.Message); }
        finally
        {
            foreach (var f in new[] { _videoTmp, _audioTmp, Result == null && _format == RecordFormat.Gif ? _path : "" })
                try { if (f != "") File.Delete(f); } catch (IOException) { }
            _closable = true;
            Close();
        }
    }

    /// The picture and the microphone into one MP4; without a microphone the picture is the file.
    private async Task JoinAsync()
    {
        if (_mic == null || new FileInfo(_audioTmp) is not { Exists: true, Length: > 0 }) { File.Move(_videoTmp, _path, true); return; }
        var comp = new MediaComposition();
        comp.Clips.Add(await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(_videoTmp)));
        comp.BackgroundAudioTracks.Add(await BackgroundAudioTrack.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(_audioTmp)));
        await global::Clip.Video.AutoZoom.SaveAsync(comp, _videoTmp, _path, null);
    }

    private void OnMouse(int msg, int px, int py, bool injected)
    {
        if (msg is 0x201 or 0x204 && _clock.IsRunning)                      // left / right button down
        {
            var bar = Native.FrameBounds(Hwnd(this));
            int x = px - _area.X, y = py - _area.Y;
            if (x >= 0 && y >= 0 && x < _area.Width && y < _area.Height && !bar.Contains(px, py))
                Clicks.Add(new RecordedClick(_clock.Elapsed.TotalSeconds, x, y));
        }
    }

    private void Unhook() { _hook?.Dispose(); _hook = null; }

    /// Centred above the area, else below it, else inside its bottom edge (the bar is left out of the capture).
    private void Place()
    {
        var r = Native.FrameBounds(Hwnd(this));
        var mon = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle(_area.X, _area.Y, _area.Width, _area.Height)).WorkingArea;
        int x = Math.Clamp(_area.X + (_area.Width - r.Width) / 2, mon.Left, Math.Max(mon.Left, mon.Right - r.Width));
        int y = _area.Y - r.Height - 10 >= mon.Top ? _area.Y - r.Height - 10
              : _area.Y + _area.Height + 10 + r.Height <= mon.Bottom ? _area.Y + _area.Height + 10
              : _area.Y + _area.Height - r.Height - 10;
        SetWindowPos(Hwnd(this), 0, x, y, 0, 0, 0x15);                       // NOSIZE | NOZORDER | NOACTIVATE
    }

    /// A thin frame just outside the area, so the user sees what is recorded; clicks pass through its inside.
    private void ShowOutline()
    {
        _outline = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, IsHitTestVisible = false,
            Width = 10, Height = 10, Content = new Border { BorderBrush = Theme.Brush("Accent"), BorderThickness = new Thickness(2) },
        };
        _outline.SourceInitialized += (_, _) => SetWindowDisplayAffinity(Hwnd(_outline), 0x11);
        _outline.Loaded += (_, _) => SetWindowPos(Hwnd(_outline), 0, _area.X - 4, _area.Y - 4, _area.Width + 8, _area.Height + 8, 0x14);
        _outline.Show();
    }

    private static nint Hwnd(Window w) => new WindowInteropHelper(w).Handle;
    private static string Temp(string ext) => Path.Combine(Path.GetTempPath(), "prap-" + Guid.NewGuid().ToString("N") + ext);

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct CURSORINFO { public int cbSize, flags; public nint hCursor; public int x, y; }
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h, int step, nint brush, int flags);
}
