using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using Clip.Model;

namespace Clip.Capture;

/// <summary>One recorded click: the monitor it was on as it looked at the press, and where the press was in that picture.</summary>
public sealed class StepShot
{
    public int Number { get; init; }
    internal BitmapSource Image { get; init; } = null!;
    internal System.Windows.Point Click { get; init; }
    internal DateTime At { get; init; }
    internal string App { get; init; } = "";
    internal string Title { get; init; } = "";
}

/// <summary>
/// Step capture: while the step bar is open, every left click elsewhere is a step. The picture is taken
/// inside the mouse hook, before the click changes anything; the clicked element's name and role are
/// read by UI Automation afterwards, on a worker, into Labels.
/// </summary>
public sealed class StepRecorder : IDisposable
{
    const int Mark = 44;                                                  // side of the square drawn around the click
    readonly nint _bar;
    readonly Native.MouseHook _hook;
    Task _labels = Task.CompletedTask;

    public event Action<StepShot>? StepAdded;
    public List<StepShot> Steps { get; } = new();
    public Dictionary<int, (string Label, string Role)> Labels { get; } = new();

    /// <summary>Hooks on the calling (UI) thread; clicks on barHandle's window don't count.</summary>
    public StepRecorder(nint barHandle)
    {
        _bar = barHandle;
        SetWindowDisplayAffinity(barHandle, 0x11);                        // WDA_EXCLUDEFROMCAPTURE: the bar is not in the step pictures
        _hook = new Native.MouseHook(OnMouse);
    }

    /// <summary>The first screen grab of a process is slow; one thrown away now keeps the first click quick.</summary>
    public void Warm()
    {
        GetCursorPos(out var p);
        var m = ScreenCapture.MonitorAt(p.X, p.Y);
        ScreenCapture.Grab(m);
    }

    /// <summary>Every label read that was started, or five seconds at most.</summary>
    public Task LabelsReady() => Task.WhenAny(_labels, Task.Delay(5000));

    void OnMouse(int msg, int x, int y, bool injected)
    {
        if (msg == 0x201 && GetAncestor(WindowFromPoint(new POINT { X = x, Y = y }), 2) is var root && root != _bar && root != 0)
        {
            try { Record(x, y, root); }
            catch (Exception) { }   // an exception must not cross the hook's native frame: the click goes through, the step is lost
        }
    }

    void Record(int x, int y, nint root)
    {
        var mon = ScreenCapture.MonitorAt(x, y);
        var shot = new StepShot
        {
            Number = Steps.Count + 1, Image = ScreenCapture.CaptureRect(mon), Click = new(x - mon.X, y - mon.Y),
            At = DateTime.Now, App = ScreenCapture.AppOf(root), Title = ScreenCapture.TitleOf(root),
        };
        Steps.Add(shot);
        _labels = _labels.ContinueWith(_ => Label(shot.Number, x, y), TaskScheduler.Default);
        StepAdded?.Invoke(shot);
    }

    void Label(int number, int x, int y)
    {
        try
        {
            var e = AutomationElement.FromPoint(new System.Windows.Point(x, y)).Current;
            lock (Labels) Labels[number] = (e.Name ?? "", e.LocalizedControlType ?? "");
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or ArgumentException or COMException) { }
    }

    /// <summary>The step as a capture: its picture with the click boxed and numbered, tagged "steps" and with its session.</summary>
    public static ClipDocument ToDocument(StepShot s, string session)
    {
        var doc = new ClipDocument { Original = s.Image, Meta = { App = s.App, WindowTitle = s.Title, CapturedAt = s.At, Tags = ["steps", session] } };
        double cx = s.Click.X, cy = s.Click.Y;
        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Rect, X1 = cx - Mark / 2, Y1 = cy - Mark / 2, X2 = cx + Mark / 2, Y2 = cy + Mark / 2, Reason = "click" });
        doc.Page.Objects.Add(new Annotation { Kind = ShapeKind.Stamp, Glyph = s.Number.ToString(), X1 = cx + Mark / 2, Y1 = cy - Mark, X2 = cx + Mark * 3 / 2, Y2 = cy, Reason = "step" });
        return doc;
    }

    public void Dispose()
    {
        _hook.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint h, uint affinity);
}
