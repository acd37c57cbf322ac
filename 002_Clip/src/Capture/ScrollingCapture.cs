using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Clip.Capture;

/// <summary>
/// A page longer than the screen: the wheel scrolls the area a notch at a time, each settled view is
/// matched against the one before by its rows, and the new rows are added below — until the page stops
/// moving, maxHeight pixels are reached, nothing matches any more, or the caller cancels (Esc).
/// </summary>
public static class ScrollingCapture
{
    const int ScrollbarBand = 24;                                          // right edge ignored: the scrollbar moves

    /// <summary>area in absolute pixels; stepMs = wait between checks that the view has settled.
    /// Cancelling keeps what was stitched so far.</summary>
    public static Task<BitmapSource?> RunAsync(Int32Rect area, IProgress<string> progress, CancellationToken ct, int stepMs, int maxHeight) => Task.Run(async () =>
    {
        int w = area.Width, h = area.Height;
        if (w < 8 || h < 16) return null;
        GetCursorPos(out var home);
        SetCursorPos(area.X + w / 2, area.Y + h / 2);                        // the wheel goes to the window under the pointer
        var rows = new List<byte[]>();
        try
        {
            var prev = await SettledAsync(area, stepMs, ct);
            for (int y = 0; y < h; y++) rows.Add(prev.AsSpan(y * w * 4, w * 4).ToArray());
            var prevHash = RowHashes(prev, w, h);
            while (!ct.IsCancellationRequested && rows.Count < maxHeight)
            {
                Wheel(-120);
                var cur = await SettledAsync(area, stepMs, ct);
                var curHash = RowHashes(cur, w, h);
                if (curHash.AsSpan().SequenceEqual(prevHash)) break;             // the page stopped moving
                var dy = Offset(prevHash, curHash);
                if (dy <= 0) break;                                             // no overlap found: stitching would lie
                for (int y = h - dy; y < h && rows.Count < maxHeight; y++) rows.Add(cur.AsSpan(y * w * 4, w * 4).ToArray());
                prevHash = curHash;
                progress.Report($"Captured {rows.Count} px");
            }
        }
        catch (OperationCanceledException) { }
        finally { SetCursorPos(home.X, home.Y); }
        if (rows.Count == 0) return null;
        var px = new byte[rows.Count * w * 4];
        for (int y = 0; y < rows.Count; y++) Buffer.BlockCopy(rows[y], 0, px, y * w * 4, w * 4);
        return ScreenCapture.Bitmap(px, w, rows.Count);
    });

    /// <summary>Grabs until two grabs in a row agree (smooth scrolling has finished), at most ten times.</summary>
    static async Task<byte[]> SettledAsync(Int32Rect area, int stepMs, CancellationToken ct)
    {
        var a = ScreenCapture.Grab(area);
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(stepMs, ct);
            var b = ScreenCapture.Grab(area);
            if (a.AsSpan().SequenceEqual(b)) return b;
            a = b;
        }
        return a;
    }

    static ulong[] RowHashes(byte[] px, int w, int h)
    {
        int used = Math.Max(1, w - ScrollbarBand) * 4;
        var hashes = new ulong[h];
        for (int y = 0; y < h; y++)
        {
            ulong x = 14695981039346656037;
            foreach (var b in px.AsSpan(y * w * 4, used)) x = (x ^ b) * 1099511628211;
            hashes[y] = x;
        }
        return hashes;
    }

    /// <summary>How far the content moved up: the shift at which most rows of the new view equal rows of the
    /// old one. Rows that repeat (blank lines, fixed headers) don't count, so they can't fake a match.</summary>
    static int Offset(ulong[] prev, ulong[] cur)
    {
        int h = prev.Length, best = 0, bestScore = 0;
        var common = prev.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        var skip = cur.Select(common.Contains).ToArray();
        for (int dy = 1; dy < h - h / 8; dy++)
        {
            int score = 0, counted = 0;
            for (int y = 0; y + dy < h; y++)
            {
                if (skip[y]) continue;
                counted++;
                if (cur[y] == prev[y + dy]) score++;
            }
            if (counted > 0 && score > bestScore && score * 10 >= counted * 8) { best = dy; bestScore = score; }
        }
        return best;
    }

    static void Wheel(int delta)
    {
        var input = new INPUT { type = 0, mi = new MOUSEINPUT { mouseData = delta, dwFlags = 0x0800 } };   // INPUT_MOUSE, MOUSEEVENTF_WHEEL
        SendInput(1, [input], Marshal.SizeOf<INPUT>());
    }

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] struct INPUT { public uint type; public MOUSEINPUT mi; }
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);
}
