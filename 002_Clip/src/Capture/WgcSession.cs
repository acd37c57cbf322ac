using System.Runtime.InteropServices;
using MapFlags = Vortice.Direct3D11.MapFlags;
using System.Windows;
using System.Windows.Media.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using IDXGISwapChain1 = Vortice.DXGI.IDXGISwapChain1;

namespace Clip.Capture;

// Windows.Graphics.Capture on a Vortice-owned D3D11 device — the GPU capture path.
// Capture runs free (no timer) and every frame is raised through FrameArrived.
//
// Conversion: SDR content is BGRA8 and is read back through a CPU staging copy.
// HDR content (FP16 surface) is tone-mapped to BGRA on the CPU.

public sealed partial class WgcSession : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDirect3DDevice _winrtDevice;
    private readonly GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private ID3D11Texture2D? _staging;
    private SizeInt32 _size;
    private readonly object _gate = new();
    private TimeSpan? _firstTime;          // frame timestamps are boot-relative;-> zero-based
    private float _hdrWhite;               // > 0: tone-map HDR surfaces at this paper-white
    private DirectXPixelFormat Format => _hdrWhite > 0
        ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;

    public event Action<FrameData>? FrameArrived;
    public int Width => _size.Width;
    public int Height => _size.Height;
    public static bool IsSupported => GraphicsCaptureSession.IsSupported();   // Win10 2004+ OS support

    private WgcSession(GraphicsCaptureItem item)
    {
        _item = item;
        _device = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
            DriverType.Hardware, DeviceCreationFlags.BgraSupport, FeatureLevel.Level_11_0);
        _context = _device.ImmediateContext;
        using var dxgi = _device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out nint inspectable));
        _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        Marshal.Release(inspectable);
        _size = item.Size;
    }

    public static WgcSession ForWindow(nint hwnd) => new(CreateItem(hwnd, isWindow: true));

    /// <summary>Capture the whole monitor a window is on.</summary>
    public static WgcSession ForMonitorOf(nint hwnd) => new(
        CreateItem(MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */), isWindow: false));
    public static WgcSession ForMonitor(nint hmonitor) => new(CreateItem(hmonitor, isWindow: false));

    public void Start(bool cursor = false, float hdrWhite = 0)
    {
        _hdrWhite = hdrWhite;
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice, Format, numberOfBuffers: 2, _size);
        _pool.FrameArrived += OnFrame;
        _session = _pool.CreateCaptureSession(_item);
        try { _session.IsCursorCaptureEnabled = cursor; } catch { }
        try { _session.IsBorderRequired = false; } catch { }                // no yellow frame (WIN11, build 22000+)
        _session.StartCapture();
    }

    private void OnFrame(Direct3D11CaptureFramePool pool, object _)
    {
        using var frame = pool.TryGetNextFrame();
        if (frame == null) return;
        FrameData? data;
        lock (_gate)                                                        // staging texture + context aren't thread-safe
        {
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
            {
                // window resized: recreate pool at the new size, drop this frame; the
                // staging texture is rebuilt from the next frame's surface in Copy()
                _size = frame.ContentSize;
                _pool!.Recreate(_winrtDevice, Format, 2, _size);
                _staging?.Dispose(); _staging = null;
                return;
            }
            data = Copy(frame);
        }
        if (data != null) FrameArrived?.Invoke(data);
    }

    private unsafe FrameData? Copy(Direct3D11CaptureFrame frame)
    {
        using var src = TextureOf(frame.Surface);
        var d = src.Description;                                            // d.Width/Height = actual texture = staging
        // The staging texture must match the frame's texture size for CopyResource,
        // so it is rebuilt here whenever that size changes.
        if (_staging is null || _staging.Description.Width != d.Width || _staging.Description.Height != d.Height)
        {
            _staging?.Dispose();
            _staging = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = d.Width, Height = d.Height, MipLevels = 1, ArraySize = 1, Format = d.Format,
                SampleDescription = new(1, 0), Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None
            });
        }
        _context.CopyResource(_staging, src);
        var map = _context.Map(_staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            int w = Math.Min((int)d.Width, _size.Width), h = Math.Min((int)d.Height, _size.Height);
            var px = new byte[w * h * 4];                                   // BGRA
            if (_hdrWhite > 0)
            {
                // FP16 scRGB surface → tone map to SDR BGRA, one row at a time.
                for (int row = 0; row < h; row++)
                {
                    var src16 = new ReadOnlySpan<Half>(
                        (void*)(map.DataPointer + row * (nint)map.RowPitch), w * 4);   // row start from RowPitch
                    Hdr.ToneMapRow(src16, px.AsSpan(row * w * 4, w * 4), _hdrWhite);
                }
            }
            else
            {
                // rows are copied one at a time, each starting at its RowPitch offset
                fixed (byte* dst = px)
                    for (int row = 0; row < h; row++)
                        Buffer.MemoryCopy(
                            (void*)(map.DataPointer + row * (nint)map.RowPitch),
                            dst + (long)row * w * 4, w * 4, w * 4);
            }
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;             // BGRX alpha undefined
            _firstTime ??= frame.SystemRelativeTime;
            return new FrameData { Width = w, Height = h, Pixels = px,
                                   Time = frame.SystemRelativeTime - _firstTime.Value };
        }
        finally { _context.Unmap(_staging, 0); }
    }

    /// <summary>Convenience: start, wait for one frame, dispose. Returns null when
    /// capture is unsupported or no frame arrives within the timeout. With hdrWhite > 0
    /// an FP16 frame is tone-mapped to BGRA.</summary>
    public static async Task<FrameData?> GrabFrameAsync(Func<WgcSession> create,
                                                        int timeoutMs = 1500, float hdrWhite = 0)
    {
        if (!IsSupported) return null;
        using var s = create();
        var tcs = new TaskCompletionSource<FrameData>(TaskCreationOptions.RunContinuationsAsynchronously);
        s.FrameArrived += f => tcs.TrySetResult(f);                         // first frame only
        s.Start(cursor: false, hdrWhite);
        return await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task ? tcs.Task.Result : null;
    }

    /// <summary>One-frame grab as a bitmap, GPU path, SDR format.</summary>
    public static async Task<BitmapSource?> GrabAsync(Func<WgcSession> create, int timeoutMs = 1500)
    {
        if (!IsSupported) return null;
        using var s = create();
        var tcs = new TaskCompletionSource<FrameData>(TaskCreationOptions.RunContinuationsAsynchronously);
        s.FrameArrived += f => tcs.TrySetResult(f);                         // first frame only
        s.Start();
        return await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task ? tcs.Task.Result.ToBitmap() : null;
    }

    public void Dispose()
    {
        _session?.Dispose();
        if (_pool != null) { _pool.FrameArrived -= OnFrame; _pool.Dispose(); }
        lock (_gate) { _staging?.Dispose(); _staging = null; }              // OnFrame's last touch ended
        _context.Dispose(); _device.Dispose();
    }

    #region GraphicsCaptureItem creation (Windows.Graphics.Capture.Interop)

    static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid IID_IGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    static readonly Guid IID_IDirect3DDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    // DXGI device -> WinRT IDirect3DDevice for CreateFreeThreaded.
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);

    // Neither interop interface is in the SDK projection: they are called through their vtables.
    // IGraphicsCaptureItemInterop: IUnknown (0-2), CreateForWindow (3), CreateForMonitor (4).
    // IDirect3DDxgiInterfaceAccess: IUnknown (0-2), GetInterface (3).
    private static unsafe GraphicsCaptureItem CreateItem(nint handle, bool isWindow)
    {
        var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var iidInterop = IID_IGraphicsCaptureItemInterop;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, in iidInterop, out var interop));
        try
        {
            var create = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(nint**)interop)[isWindow ? 3 : 4];
            var iid = IID_IGraphicsCaptureItem;
            nint raw;
            Marshal.ThrowExceptionForHR(create(interop, handle, &iid, &raw));
            try { return GraphicsCaptureItem.FromAbi(raw); }
            finally { Marshal.Release(raw); }
        }
        finally { Marshal.Release(interop); }
    }

    /// <summary>The D3D11 texture behind a WinRT surface; the caller owns (disposes) it.</summary>
    private static unsafe ID3D11Texture2D TextureOf(IDirect3DSurface surface)
    {
        var iidAccess = IID_IDirect3DDxgiInterfaceAccess;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(((IWinRTObject)surface).NativeObject.ThisPtr, in iidAccess, out var access));
        try
        {
            var get = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)access)[3];
            var iid = IID_ID3D11Texture2D;
            nint tex;
            Marshal.ThrowExceptionForHR(get(access, &iid, &tex));
            return new ID3D11Texture2D(tex);
        }
        finally { Marshal.Release(access); }
    }
    #endregion
}
