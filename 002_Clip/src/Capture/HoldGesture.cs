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
    readonly HookProc _proc;
    readonly DispatcherTimer _timer = new();
    nint _hook;
    System.Drawing.Point _press;
    DateTime _pressedAt;

    public Func<bool>? CanTrigger { get; set; }
    public event Action<System.Drawing.Point, BitmapSource?>? Triggered;
    public int HoldMs { get; set; } = 3000;
    public HashSet<string> ExcludedApps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public HoldGesture()
    {
        _proc = OnMouse;
        _timer.Tick += (_, _) => { _timer.Stop(); Fire(); };
    }

    /// <summary>Hooks on the calling thread, which must pump messages (the UI thread).</summary>
    public void Start()
    {
        if (_hook != 0) return;
        _hook = SetWindowsHookEx(14, _proc, GetModuleHandle(null), 0);   // WH_MOUSE_LL
    }

    nint OnMouse(int code, nint msg, ref MSLLHOOKSTRUCT m)
    {
        if (code >= 0 && (m.flags & 1) == 0)                              // not injected
        {
            switch ((int)msg)
            {
                case 0x201:                                              // WM_LBUTTONDOWN
                    _press = new(m.x, m.y); _pressedAt = DateTime.Now;
                    _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(300, HoldMs));
                    _timer.Start();
                    break;
                case 0x202: _timer.Stop(); break;                         // WM_LBUTTONUP
                case 0x200 when _timer.IsEnabled && (Math.Abs(m.x - _press.X) > Slop || Math.Abs(m.y - _press.Y) > Slop):
                    _timer.Stop(); break;                                 // moved: a drag, not a hold
            }
        }
        return CallNextHookEx(_hook, code, msg, ref m);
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
        if (_hook != 0) { UnhookWindowsHookEx(_hook); _hook = 0; }
    }

    [StructLayout(LayoutKind.Sequential)] struct MSLLHOOKSTRUCT { public int x, y; public uint mouseData, flags, time; public nint extra; }
    delegate nint HookProc(int code, nint msg, ref MSLLHOOKSTRUCT m);
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint h, int code, nint msg, ref MSLLHOOKSTRUCT m);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(System.Drawing.Point p);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out int pid);
}
