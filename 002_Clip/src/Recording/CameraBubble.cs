using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clip.Ui;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Clip.Recording;

/// The webcam in a round, draggable bubble that stays on top (Windows.Media.Capture frames, shared with other apps).
/// Locked: it stays put, and the picture fills the whole square inside the rim, because then it is what is recorded.
public sealed class CameraBubble : Window
{
    private const double Rim = 13;              // the recorder leaves this much out on every side
    private readonly Border _picture;
    private readonly ImageBrush _brush = new() { Stretch = Stretch.UniformToFill };
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private WriteableBitmap? _bitmap;
    private int _busy;
    private bool _locked, _closed;

    public static async Task<bool> AvailableAsync() => (await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture)).Count > 0;

    public bool Locked
    {
        get => _locked;
        set { _locked = value; _picture.CornerRadius = new CornerRadius(value ? 6 : Width / 2); }
    }

    public CameraBubble(double size)
    {
        Theme.Dress(this);
        Title = L.T("Camera");
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        Width = Height = size;
        _picture = new Border
        {
            CornerRadius = new CornerRadius(size / 2), Background = _brush, BorderBrush = Brushes.White, BorderThickness = new Thickness(4),
            Margin = new Thickness(Rim - 4), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.5 },
        };
        Content = _picture;
        MouseLeftButtonDown += (_, _) => { if (!_locked) DragMove(); };
        Loaded += async (_, _) =>
        {
            try { await StartAsync(); }
            catch (Exception ex) { Toast.Show(L.T("Camera") + ": " + ex.Message); }
        };
        Closed += async (_, _) => { _closed = true; await StopAsync(); };
    }

    private async Task StartAsync()
    {
        var group = (await MediaFrameSourceGroup.FindAllAsync()).FirstOrDefault(g => g.SourceInfos.Any(s => s.SourceKind == MediaFrameSourceKind.Color))
                    ?? throw new InvalidOperationException("No camera found.");
        _capture = new MediaCapture();
        await _capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            SourceGroup = group, SharingMode = MediaCaptureSharingMode.SharedReadOnly,
            StreamingCaptureMode = StreamingCaptureMode.Video, MemoryPreference = MediaCaptureMemoryPreference.Cpu,
        });
        var source = _capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
        _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
        _reader.FrameArrived += OnFrame;
        await _reader.StartAsync();
        if (_closed) await StopAsync();       // closed while the camera was starting
    }

    private void OnFrame(MediaFrameReader reader, MediaFrameArrivedEventArgs _)
    {
        using var frame = reader.TryAcquireLatestFrame();
        var sb = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (sb == null || Interlocked.Exchange(ref _busy, 1) == 1) return;    // the last frame isn't drawn yet: skip this one
        using var bgra = SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var px = new byte[w * h * 4];
        bgra.CopyToBuffer(px.AsBuffer());
        Dispatcher.BeginInvoke(() =>
        {
            if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
                _brush.ImageSource = _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
            _bitmap.WritePixels(new Int32Rect(0, 0, w, h), px, w * 4, 0);
            _busy = 0;
        });
    }

    private async Task StopAsync()
    {
        if (_reader is { } r) { _reader = null; r.FrameArrived -= OnFrame; await r.StopAsync(); r.Dispose(); }
        _capture?.Dispose(); _capture = null;
    }
}
