using System.Windows;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>
/// The last few seconds of the screen, kept so "save the last seconds" has something to save.
/// Grabs the monitor under the pointer on a timer; a frame equal to the one before is stored as the
/// same bitmap (the GIF writer just lengthens it), and the rate drops so memory stays bounded.
/// </summary>
public static class ScreenMemory
{
    const long Budget = 300L << 20;                                       // bytes of frames kept at most
    static readonly object Gate = new();
    static readonly List<(DateTime Time, BitmapSource Image, Int32Rect Bounds)> Kept = new();
    static Timer? _timer;
    static byte[]? _last;
    static int _busy;

    public static bool Running => _timer != null;
    public static int Seconds { get; private set; }
    public static int Count { get { lock (Gate) return Kept.Count; } }
    /// <summary>While true no frames are kept (Prap's own selector is on screen).</summary>
    public static bool Paused { get; set; }

    public static void Start(int seconds)
    {
        if (Running && Seconds == seconds) return;
        Stop();
        Seconds = seconds;
        var m = ScreenCapture.MonitorAt(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
        // As many frames as the budget holds over the span, at most 5 a second.
        var ms = (int)Math.Clamp(seconds * 1000L * m.Width * m.Height * 4 / Budget, 200, 2000);
        _timer = new Timer(_ => Tick(), null, 0, ms);
    }

    public static void Stop()
    {
        _timer?.Dispose(); _timer = null;
        lock (Gate) { Kept.Clear(); _last = null; }
    }

    /// <summary>The frames of the last `span` up to the newest kept one, oldest first.</summary>
    public static List<(DateTime Time, BitmapSource Image, Int32Rect Bounds)> Frames(TimeSpan span)
    {
        lock (Gate) { var from = (Kept.Count > 0 ? Kept[^1].Time : DateTime.Now) - span; return Kept.Where(f => f.Time >= from).ToList(); }
    }

    static void Tick()
    {
        if (Paused || Interlocked.Exchange(ref _busy, 1) == 1) return;     // a slow grab skips the next tick
        try
        {
            var p = System.Windows.Forms.Cursor.Position;
            var m = ScreenCapture.MonitorAt(p.X, p.Y);
            var px = ScreenCapture.Grab(m);
            var now = DateTime.Now;
            lock (Gate)
            {
                if (_timer == null) return;
                var same = _last != null && Kept.Count > 0 && Kept[^1].Bounds.Equals(m) && px.AsSpan().SequenceEqual(_last);
                Kept.Add((now, same ? Kept[^1].Image : ScreenCapture.Bitmap(px, m.Width, m.Height), m));
                _last = px;
                Kept.RemoveAll(f => f.Time < now.AddSeconds(-Seconds - 1));
            }
        }
        catch (Exception) { }                                           // a timer thread must not throw: that frame is skipped
        finally { Volatile.Write(ref _busy, 0); }
    }
}
