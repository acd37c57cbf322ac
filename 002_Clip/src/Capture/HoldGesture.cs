using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Clip.Capture;

/// <summary>
/// Hold-to-capture: a low-level mouse hook watches the left button; held down and still for HoldMs
/// (outside ExcludedApps and Prap itself), it raises Triggered with the press point and the screen
/// memory's frame from the moment of the press — before holding could change what is on screen.
/// </summary>
public sealed class HoldGesture : IDisposable
{
    const int Slop = 6;                                                   // pixels a still hand may wander
    readonly DispatcherTimer _timer = new();
    Native.MouseHook? _hook;
    System.Drawing.Point _press;
    DateTime _pressedAt;

    public Func<bool>? CanTrigger { get; set; }
    public event Action<System.Drawing.Point, BitmapSource?>? Triggered;
    public int HoldMs { get; set; } = 3000;
    public HashSet<string> ExcludedApps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public HoldGesture()
    {
        _timer.Tick += (_, _) => { _timer.Stop(); Fire(); };
    }

    /// <summary>Hooks on the calling thread, which must pump messages (the UI thread).</summary>
    public void Start()
    {
        _hook ??= new Native.MouseHook(OnMouse);
    }

    void OnMouse(int msg, int x, int y, bool injected)
    {
        if (!injected)
        {
            switch (msg)
            {
                case 0x201:                                              // WM_LBUTTONDOWN
                    _press = new(x, y); _pressedAt = DateTime.Now;
                    _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(300, HoldMs));
                    _timer.Start();
                    break;
                case 0x202: _timer.Stop(); break;                         // WM_LBUTTONUP
                case 0x200 when _timer.IsEnabled && (Math.Abs(x - _press.X) > Slop || Math.Abs(y - _press.Y) > Slop):
                    _timer.Stop(); break;                                 // moved: a drag, not a hold
            }
        }
    }

    void Fire()
    {
        if (CanTrigger?.Invoke() == false || (GetAsyncKeyState(0x01) & 0x8000) == 0) return;
        var root = GetAncestor(WindowFromPoint(_press), 2);                // GA_ROOT
        GetWindowThreadProcessId(root, out int pid);
        if (pid == Environment.ProcessId) return;
        var app = ScreenCapture.AppOf(root);
        if (app.Length == 0 || ExcludedApps.Contains(app)) return;
        // The newest remembered frame taken no later than the press.
        var frames = ScreenMemory.Frames(DateTime.Now - _pressedAt + TimeSpan.FromSeconds(1));
        var frame = frames.LastOrDefault(f => f.Time <= _pressedAt).Image ?? frames.FirstOrDefault().Image;
        Triggered?.Invoke(_press, frame);
    }

    public void Dispose()
    {
        _timer.Stop();
        _hook?.Dispose(); _hook = null;
    }

    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(System.Drawing.Point p);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out int pid);
}
