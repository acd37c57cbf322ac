using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;

namespace Clip.Capture;

/// <summary>
/// What UI Automation knows about windows on screen: buttons, fields, text… with their
/// bounds, so a selection can snap to them and the selector can say what is under the pointer.
/// </summary>
public static class UiElements
{
    /// <summary>Bounds in pixels relative to the virtual screen, like WindowInfo; Window = the top-level window it is in.</summary>
    public sealed record Element(Rect Bounds, string Name, string Role, nint Window);

    /// <summary>Walks each window's control tree on a worker thread (never the UI thread: UIA calls
    /// into our own windows would deadlock it); stops a window after perWindowMs and all after timeoutMs.</summary>
    public static Task<List<Element>> CollectAsync(List<nint> windows, int timeoutMs, int perWindowMs) => Task.Run(() =>
    {
        var vs = ScreenCapture.VirtualScreen;
        var all = Stopwatch.StartNew();
        var found = new List<Element>();
        var cache = new CacheRequest { TreeScope = TreeScope.Element };
        cache.Add(AutomationElement.BoundingRectangleProperty); cache.Add(AutomationElement.NameProperty);
        cache.Add(AutomationElement.LocalizedControlTypeProperty); cache.Add(AutomationElement.IsOffscreenProperty);
        var walker = TreeWalker.ControlViewWalker;
        foreach (var hwnd in windows)
        {
            if (all.ElapsedMilliseconds >= timeoutMs) break;
            var one = Stopwatch.StartNew();
            try
            {
                using (cache.Activate())
                {
                    var queue = new Queue<AutomationElement>();
                    queue.Enqueue(AutomationElement.FromHandle(hwnd).GetUpdatedCache(cache));
                    while (queue.Count > 0 && one.ElapsedMilliseconds < perWindowMs && all.ElapsedMilliseconds < timeoutMs)
                    {
                        var e = queue.Dequeue();
                        var r = e.Cached.BoundingRectangle;
                        if (r.IsEmpty || r.Width < 2 || r.Height < 2 || e.Cached.IsOffscreen) continue;   // nothing below it is visible either
                        found.Add(new Element(new Rect(r.X - vs.X, r.Y - vs.Y, r.Width, r.Height), e.Cached.Name ?? "", e.Cached.LocalizedControlType ?? "", hwnd));
                        for (var c = walker.GetFirstChild(e, cache); c != null; c = walker.GetNextSibling(c, cache)) queue.Enqueue(c);
                    }
                }
            }
            catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException) { }
        }
        return found;
    });
}
